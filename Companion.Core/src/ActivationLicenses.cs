using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Companion.Core;

/// <summary>The licence terms that the activation server signs for one device.</summary>
public sealed record ActivationLicense(Guid DeviceId, DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Payload is the base64url of the licence's contract JSON; Signature is the base64url of the
/// P-256 ECDSA signature (SHA-256, r||s) over the Payload text's ASCII bytes.
/// </summary>
public sealed record SignedActivationLicense(string Payload, string Signature);

public static class ActivationLicenses
{
    /// <summary>How far the clock may stand behind the last seen time before the cache is distrusted.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Blanks and case are ignored; what remains is letters, digits and single hyphens, 8 to 64
    /// characters without the hyphens.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        var value = string.Concat((code ?? "").Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
        var letters = value.Replace("-", "");
        if (letters.Length is < 8 or > 64 || !value.All(c => c is '-' || char.IsAsciiLetterOrDigit(c)) || value.StartsWith('-') || value.EndsWith('-') || value.Contains("--"))
            throw new ArgumentException("激活码格式无效，请核对小程序生成的激活码。");
        return value;
    }

    /// <summary>An ISO 8601 instant in UTC, written with a trailing Z.</summary>
    public static DateTimeOffset UtcTimestamp(string? value)
    {
        if (value is null || !value.EndsWith('Z') || !DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            throw new InvalidDataException("服务器时间无效。");
        return parsed;
    }

    public static ActivationLicense Verify(SignedActivationLicense? signed, Guid deviceId, string publicKeySpkiBase64, DateTimeOffset now)
    {
        if (signed?.Payload is not { Length: > 0 and <= 8192 } payload || signed.Signature is not { Length: > 0 and <= 512 } signature)
            throw new InvalidDataException("许可证格式无效。");
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
        if (key.KeySize != 256 || !key.VerifyData(Encoding.ASCII.GetBytes(payload), Base64Url(signature), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException("许可证签名无效。");
        var license = ContractJson.Deserialize<ActivationLicense>(new UTF8Encoding(false, true).GetString(Base64Url(payload)), 4096);
        if (license.DeviceId == Guid.Empty || license.DeviceId != deviceId) throw new InvalidDataException("许可证不属于当前设备。");
        if (license.ExpiresAtUtc.Offset != TimeSpan.Zero || license.ExpiresAtUtc <= now) throw new InvalidDataException("使用许可已到期，请在小程序获取激活码。");
        return license;
    }

    private static byte[] Base64Url(string value)
    {
        if (!value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) throw new InvalidDataException("许可证编码无效。");
        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight(value.Length + (4 - value.Length % 4) % 4, '='));
    }
}
