/*
 * Defines immutable records for device binding and agent startup, each checking its own shape
 * before use. The QR challenge validates its tokens before building a scan payload, device tokens
 * check format and expiry against a supplied time, and the bootstrap record derives
 * research-upload flags from optional server fields. The ToString overrides return fixed text
 * instead of token values.
 */
using System.Text.Json.Serialization;

namespace Companion.Agent;

/// <summary>
/// Client-owned binding ceremony. The agent displays scan data and independently polls the poll
/// capability; operator-provided identifiers must never be able to bind another Windows host.
/// </summary>
public sealed record QrBindingChallenge(
    Guid BindingId,
    string ScanToken,
    string PollToken,
    DateTimeOffset ExpiresAtUtc,
    int PollIntervalSeconds)
{
    [JsonIgnore]
    public string QrPayload
    {
        get
        {
            // Validation runs before the payload is built, and only ScanToken is embedded, so
            // PollToken never appears in the URI.
            Validate();
            return $"aion2-companion://bind?binding_id={BindingId:D}&scan_token={ScanToken}";
        }
    }

    public override string ToString() => "设备绑定二维码（秘密已隐藏）";

    internal void Validate()
    {
        Guard.Id(BindingId);
        ValidateToken(ScanToken);
        ValidateToken(PollToken);
        // For example, a PollIntervalSeconds of 5 passes, while 0 or 31 fails, as does a challenge
        // whose two tokens are equal.
        Guard.Check(
            ScanToken != PollToken &&
            ExpiresAtUtc.Offset == TimeSpan.Zero && ExpiresAtUtc != default &&
            PollIntervalSeconds is >= 1 and <= 30,
            "绑定二维码参数无效");
    }

    /// <summary>
    /// Requires exactly 43 characters, each an ASCII letter, a digit, '-' or '_'; null fails the
    /// pattern.
    /// </summary>
    private static void ValidateToken(string? value) =>
        Guard.Check(
            value is { Length: 43 } && value.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'),
            "绑定二维码凭证无效");
}

public sealed record QrBindingStatus(
    Guid BindingId,
    string State,
    DateTimeOffset ExpiresAtUtc,
    DeviceToken? DeviceToken = null)
{
    public override string ToString() => "设备绑定状态（凭证已隐藏）";
}

/// <summary>An agent-owned capability. The token itself is intentionally redacted from ToString.</summary>
public sealed record DeviceToken(Guid DeviceId, string AccessToken, string TokenType, DateTimeOffset ExpiresAtUtc)
{
    public override string ToString() => "设备凭证（已隐藏）";

    internal void Validate(DateTimeOffset now)
    {
        Guard.Id(DeviceId);
        Guard.Check(
            TokenType == "Bearer" && AccessToken is { Length: 43 } &&
            AccessToken.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'),
            "设备凭证格式无效");
        // Expiry must be strictly after now, so a token expiring exactly at now is rejected.
        Guard.Check(ExpiresAtUtc.Offset == TimeSpan.Zero && ExpiresAtUtc > now, "设备凭证已过期");
    }
}

public sealed record AgentBootstrap(
    DateTimeOffset ServerTimeUtc,
    string MinimumCollectorVersion,
    string[] SupportedSchemaVersions,
    int MaxBatchBytes,
    long MaxArtifactBytes,
    bool RawUploadAuthorized,
    bool StatisticsSyncAuthorized = false,
    string? StatisticsConsentVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? RawUploadConsentAuthorized = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? RawUploadStorageReady = null)
{
    public const string SupportedStatisticsConsentVersion = "product-statistics-v1";
    public const string InlineCombatSchemaVersion = "a2.combat-inline/1";

    [JsonIgnore]
    public bool ResearchConsentAuthorized => RawUploadConsentAuthorized ?? RawUploadAuthorized;

    [JsonIgnore]
    public bool ResearchStorageUnavailable =>
        RawUploadConsentAuthorized == true && RawUploadStorageReady == false;
}
