/*
 * Verifies a compact JWS task grant signed with RS256 by a trusted key, checks its audience,
 * device, validity window, region and collector version, and wraps the granted template with the
 * lowercase hex SHA-256 of the payload bytes and the grant expiry. CreateSynthetic builds an
 * unsigned holder for example-only templates that have no automatic upload. TaskRun holds the
 * mutable state of one run of a template.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Companion.Core;

public sealed class VerifiedTaskTemplate
{
    public TaskTemplate Template { get; }
    public string PayloadHash { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public Guid DeviceId { get; }
    public bool Synthetic { get; }

    VerifiedTaskTemplate(TaskTemplate template, string hash, DateTimeOffset expiry, Guid deviceId, bool synthetic)
    {
        // The template is rebuilt through a serialize and deserialize round trip under a 512 KiB
        // limit, then validated again.
        Template = ContractJson.Deserialize<TaskTemplate>(ContractJson.Serialize(template), 512 * 1024);
        Template.Validate(); PayloadHash = hash; ExpiresAtUtc = expiry; DeviceId = deviceId; Synthetic = synthetic;
    }

    public static VerifiedTaskTemplate VerifyJws(string compact, IReadOnlyDictionary<string, RSA> trustedKeys,
        Guid deviceId, string collectorVersion, string region, IClock clock)
    {
        ContractJson.Require(compact.Length <= 64 * 1024, "TASK_JWS_SIZE");
        var parts = compact.Split('.'); ContractJson.Require(parts.Length == 3, "TASK_JWS_SHAPE");
        var header = ContractJson.Deserialize<JwsHeader>(Encoding.UTF8.GetString(Decode(parts[0])), 4096);
        // Because of short-circuiting, the kid is looked up only after alg is RS256 and typ is
        // JWT, so an unknown kid leaves key null.
        RSA? key = null; ContractJson.Require(header.Alg == "RS256" && header.Typ == "JWT" && trustedKeys.TryGetValue(header.Kid, out key), "TASK_JWS_KEY");
        // The signature covers the header and payload segments exactly as received, joined by a
        // dot, not re-encoded JSON; keys under 2048 bits are refused.
        ContractJson.Require(key.KeySize >= 2048 && key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
            Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), "TASK_SIGNATURE");
        var payloadBytes = Decode(parts[1]); var payload = ContractJson.Deserialize<TaskGrantPayload>(Encoding.UTF8.GetString(payloadBytes), 32 * 1024);
        var now = clock.UtcNow.ToUnixTimeSeconds();
        // The window is half-open: with Nbf 100 and Exp 200, now 199 passes and now 200 fails; an
        // empty device id never matches.
        ContractJson.Require(payload.Aud == "aion2-companion" && payload.DeviceId == deviceId && deviceId != Guid.Empty &&
            payload.Nbf <= now && now < payload.Exp && payload.Exp > payload.Nbf, "TASK_GRANT_SCOPE_EXPIRY");
        payload.Template.Validate();
        // Version compares numerically, so collector 1.10 satisfies a minimum of 1.9.
        ContractJson.Require(!payload.Template.ExampleOnly && payload.Template.ProfileConstraints.AllowedRegions.Contains(region) &&
            Version.TryParse(collectorVersion, out var v) && v >= Version.Parse(payload.Template.ProfileConstraints.MinimumCollectorVersion),
            "TASK_COLLECTOR_PROFILE");
        // Hashing the decoded payload bytes ties PayloadHash to the signed content rather than to
        // a reserialized form.
        return new(payload.Template, Convert.ToHexStringLower(SHA256.HashData(payloadBytes)),
            DateTimeOffset.FromUnixTimeSeconds(payload.Exp), deviceId, false);
    }

    static byte[] Decode(string value)
    {
        ContractJson.Require(Regex.IsMatch(value, "^[A-Za-z0-9_-]+$"), "JWS_BASE64URL");
        // The padding restores base64 length: a 6-character segment gets (4 - 2) % 4 = 2 '=' and
        // an 8-character one gets none.
        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
    }

    public static VerifiedTaskTemplate CreateSynthetic(TaskTemplate template, IClock clock)
    {
        // Only example-only templates without auto upload qualify; the result has an empty device
        // id and a one-day expiry from the clock.
        ContractJson.Require(template.ExampleOnly && !template.AutoUploadAfterSeal, "SYNTHETIC_TASK_NO_UPLOAD");
        return new(template, ContractJson.Hash(ContractJson.Serialize(template)), clock.UtcNow.AddDays(1), Guid.Empty, true);
    }
}

public sealed class TaskRun
{
    public Guid TaskRunId { get; set; }
    public Guid CaptureId { get; set; }
    public Guid GameSessionId { get; set; }
    public Guid BootId { get; set; }
    public required TaskTemplate Template { get; set; }
    public required string TemplateHash { get; set; }
    public required string ParserVersion { get; set; }
    public DateTimeOffset GrantExpiresAtUtc { get; set; }
    public bool Synthetic { get; set; }
    public TaskState State { get; set; }
    public TaskResult? Result { get; set; }
    public int LastTransitionSequence { get; set; }
    public ulong StartedNs { get; set; }
    public ulong? PostRollStartedNs { get; set; }
    public Guid? BaselineCharacterId { get; set; }
    public Guid? CurrentCharacterId { get; set; }
    public Guid? CurrentEpochId { get; set; }
    public bool BaselineSnapshotSeen { get; set; }
    public ResourceObservation? BaselineResource { get; set; }
    public string? BaselineResourceSequence { get; set; }
    public HashSet<TaskSignal> Signals { get; set; } = [];
    public HashSet<Guid> PendingOwnershipEventIds { get; set; } = [];
    public Guid? EncounterId { get; set; }
    public Guid? DungeonSessionId { get; set; }
    public List<Guid> EvidenceEventIds { get; set; } = [];
    public bool EvidenceIncomplete { get; set; }
    public bool MatchedTarget { get; set; }
}
