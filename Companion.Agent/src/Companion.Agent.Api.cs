/*
 * These records carry the data for artifact registration, capture sealing, device binding and
 * archive uploads. ArchiveUploadRequest describes an archive by reading it once to compute a
 * lowercase hex SHA-256, a Base64 MD5 and a decimal byte count. Validate rechecks those fields and
 * returns the parsed size.
 */
using System.Globalization;
using System.Security.Cryptography;
using Companion.Core;

namespace Companion.Agent;

public sealed record ArtifactRegistration(Guid UploadJobId, Guid ArtifactId, string ProviderEtag, string ProviderVersionId);
public sealed record CaptureSeal(System.Text.Json.JsonElement Manifest, string ManifestSha256, TaskResult ClientResult);
public sealed record BindingExchange(string BindingCode, string DeviceLabel)
{
    /// <summary>
    /// Returns fixed text instead of the generated record output, so printing or logging the record
    /// leaves out BindingCode.
    /// </summary>
    public override string ToString() => "设备绑定请求（邀请码已隐藏）";
}
public sealed record ArchiveUploadRequest(Guid CaptureId, string Sha256, string Md5, string ByteSize)
{
    /// <summary>
    /// 512 shifted left by 20 is 536,870,912 bytes, which is 512 MiB.
    /// </summary>
    public const long MaximumBytes = 512L << 20;

    public long Validate()
    {
        Guard.Id(CaptureId);
        Guard.Sha(Sha256);
        // NumberStyles.None rejects signs and spaces. The round-trip comparison rejects leading
        // zeros, so "0100" fails even though it parses to 100.
        Guard.Check(long.TryParse(ByteSize, NumberStyles.None, CultureInfo.InvariantCulture, out var size)
                    && size > 0 && size <= MaximumBytes && ByteSize == size.ToString(CultureInfo.InvariantCulture), "归档大小必须在五百一十二兆字节以内");
        // A 16-byte digest encodes to exactly 24 Base64 characters. Decoding into a 16-byte buffer
        // fails for any longer value.
        Guard.Check(Md5 is { Length: 24 } && Convert.TryFromBase64String(Md5, stackalloc byte[16], out var md5Length) && md5Length == 16, "归档校验值无效");
        return size;
    }

    public static async Task<ArchiveUploadRequest> FromFileAsync(Guid captureId, string path, CancellationToken ct = default)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return await DescribeAsync(captureId, file, ct).ConfigureAwait(false);
    }

    internal static async Task<ArchiveUploadRequest> DescribeAsync(Guid captureId, Stream file, CancellationToken ct)
    {
        Guard.Id(captureId);
        var initialLength = file.Length;
        // Oversized or empty streams fail here, before any hashing starts.
        Guard.Check(initialLength is > 0 and <= MaximumBytes, "归档超过上传大小限制");
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[1 << 16];
        long total = 0;
        int read;
        while ((read = await file.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            // Checking inside the loop stops reading a stream that grows past the limit.
            Guard.Check(total <= MaximumBytes, "归档超过上传大小限制");
            sha.AppendData(buffer, 0, read);
            md5.AppendData(buffer, 0, read);
        }
        // A length that differs after reading shows the file changed while it was being hashed.
        Guard.Check(total == file.Length, "归档在校验期间发生变化");
        return new ArchiveUploadRequest(captureId, Convert.ToHexStringLower(sha.GetHashAndReset()),
            Convert.ToBase64String(md5.GetHashAndReset()), total.ToString(CultureInfo.InvariantCulture));
    }
}
public sealed record ArchiveUploadAuthorization(string State, string ObjectKey, string? UploadUrl = null,
    string? Method = null, Dictionary<string, string>? RequiredHeaders = null, DateTimeOffset? ExpiresAtUtc = null);
