/*
 * Uploads a local archive, a sealed file or an in-memory combat package to object storage with a
 * pre-signed HTTPS PUT. Before sending, it checks the grant against the configured bucket hosts,
 * the object key, the expiry and the required headers. Archive uploads use their own grant type
 * and an exact set of four headers. The other three entry points all pass through PutStreamAsync,
 * which validates the authorization first, then verifies the content's SHA-256, rewinds the
 * stream, rechecks expiry, applies the signed headers and builds a receipt from the response. Each
 * send runs under a linked cancellation capped at five minutes, and all calls share one host set,
 * clock and HttpClient.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Companion.Core;

namespace Companion.Agent;
public sealed class CosObjectTransfer : IDisposable
{
    /// <summary>
    /// Host names are compared case-insensitively and filled once by the constructor, which keeps
    /// between 1 and 16 distinct entries.
    /// </summary>
    private readonly HashSet<string> _hosts;
    /// <summary>
    /// This instance owns the client and releases it in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IClock _clock;
    public async Task PutArchiveAsync(ArchiveUploadAuthorization grant, ArchiveUploadRequest value, Guid device, string path,
        CancellationToken authorizationStopped, CancellationToken ct = default)
    {
        // The size returned here becomes the request's Content-Length.
        var size = value.Validate();
        AgentClient.ValidateArchiveKey(grant.ObjectKey, device, value);
        // The expiry must carry a zero UTC offset and lie in the future, and the pattern binds
        // both values inside one condition.
        Guard.Check(grant.State == "UPLOAD_REQUIRED" && grant.Method == "PUT" && grant.UploadUrl is not null &&
            grant.ExpiresAtUtc is { Offset: var offset } expires && offset == TimeSpan.Zero && expires > _clock.UtcNow, "归档上传授权无效或已过期");
        var url = HttpTransport.Https(grant.UploadUrl!, false);
        // The path is compared after unescaping, so key "a/b.zip" requires the path "/a/b.zip".
        Guard.Check(_hosts.Contains(url.IdnHost) && Uri.UnescapeDataString(url.AbsolutePath) == "/" + grant.ObjectKey, "归档上传地址不属于当前可信对象位置");
        // Content-Length is compared as the ByteSize text rather than as a number.
        var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Content-Length"] = value.ByteSize,
            ["Content-Type"] = "application/zip", ["Content-MD5"] = value.Md5, ["x-cos-meta-sha256"] = value.Sha256 };
        // Exactly four distinct names, each with a value equal to the expected one, means the
        // signed set is exactly these four headers and nothing else.
        Guard.Check(grant.RequiredHeaders is not null && grant.RequiredHeaders.Count == 4 && grant.RequiredHeaders.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 4 &&
            grant.RequiredHeaders.All(pair => expected.TryGetValue(pair.Key, out var value) && value == pair.Value), "归档签名请求头与本地内容不匹配");
        // The upload stops when the caller cancels, when the authorization is stopped, or after
        // five minutes, whichever comes first.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, authorizationStopped);
        cancellation.CancelAfter(TimeSpan.FromMinutes(5));
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Re-describing the opened file catches content that changed between asking for the grant
        // and uploading it.
        Guard.Check(await ArchiveUploadRequest.DescribeAsync(value.CaptureId, file, cancellation.Token).ConfigureAwait(false) == value, "归档在申请上传后发生变化");
        // Describing the file read it forward, so it is rewound before it is streamed as the body.
        file.Position = 0;
        // Hashing can take long enough for the grant to lapse, so expiry is checked again right
        // before sending.
        Guard.Check(grant.ExpiresAtUtc is { } current && current > _clock.UtcNow, "归档上传授权已过期，请再次点击上传核对");
        using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new StreamContent(file, 64 * 1024) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        request.Content.Headers.ContentLength = size;
        request.Content.Headers.ContentMD5 = Convert.FromBase64String(value.Md5);
        request.Headers.Add("x-cos-meta-sha256", value.Sha256);
        // Only the status is used, so the body is not buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token).ConfigureAwait(false);
        // Only 200 counts as success, so any other status, including other 2xx codes, throws.
        if (response.StatusCode != HttpStatusCode.OK)
            throw new AgentTransportException("归档对象未取得成功回执，请再次点击上传核对", response.StatusCode, false, false, true);
    }

    public CosObjectTransfer(IEnumerable<string> trustedBucketHosts, IClock? clock = null)
        : this(trustedBucketHosts, clock ?? new SystemClock(), HttpTransport.Create(TimeSpan.FromMinutes(5))) { }
    /// <summary>
    /// Wraps the supplied handler in an HttpClient with a five-minute timeout.
    /// </summary>
    internal CosObjectTransfer(IEnumerable<string> trustedBucketHosts, IClock clock, HttpMessageHandler handler)
        : this(trustedBucketHosts, clock, new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) }) { }
    private CosObjectTransfer(IEnumerable<string> trustedBucketHosts, IClock clock, HttpClient http)
    {
        _hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in trustedBucketHosts)
        {
            // Null, empty, over 253 characters, non-ASCII or non-DNS names, and names with a
            // trailing dot are rejected; "A.example.com" and "a.example.com" collapse into one
            // entry.
            Guard.Check(value is not null && value.Length > 0 && value.Length <= 253 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.') &&
                Uri.CheckHostName(value) == UriHostNameType.Dns && !value.EndsWith('.'), "可信对象桶主机名无效");
            _hosts.Add(value);
        }
        // This count is taken after duplicates collapse, so an empty list fails here.
        Guard.Check(_hosts.Count is > 0 and <= 16, "必须明确配置可信对象桶主机名");
        _clock = clock;
        _http = http;
    }

    /// <summary>
    /// The file is opened through a factory, so it is only touched after the authorization has been
    /// validated.
    /// </summary>
    public Task<ObjectPutReceipt> PutAsync(UploadAuthorization authorization, Guid artifactId, string sealedFile, long expectedSize,
        string expectedSha256, CancellationToken synchronizationStopped, CancellationToken ct = default) =>
        PutStreamAsync(authorization, artifactId, () => new FileStream(sealedFile, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan),
            expectedSize, expectedSha256, synchronizationStopped, ct);
    public Task<ObjectPutReceipt> PutCombatAsync(UploadAuthorization authorization, Guid combatId, ProductCombatPackage package,
        CancellationToken synchronizationStopped, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        Guard.Text(authorization.ObjectKey, 2048, "战报对象位置无效");
        // The key must start with the report prefix and the job id must be this combat.
        Guard.Check(authorization.UploadJobId == combatId &&
            authorization.ObjectKey.StartsWith("aion2-companion/reports/", StringComparison.Ordinal),
            "战报上传授权不匹配");
        // Each call gets a fresh read-only stream over a copy of the compressed bytes.
        return PutStreamAsync(authorization, combatId, () => new MemoryStream(package.CopyCompressedBytes(), false),
            package.Request.CompressedSize, package.Request.Sha256, synchronizationStopped, ct);
    }

    public Task<ObjectPutReceipt> PutCombatHitAsync(UploadAuthorization authorization, Guid combatId, Guid hitId,
        ProductCombatHitPackage package, CancellationToken synchronizationStopped, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        Guard.Id(combatId);
        Guard.Id(hitId);
        Guard.Check(authorization.UploadJobId == combatId && authorization.ArtifactId == hitId, "命中块上传授权不匹配");
        AgentClient.ValidateCombatHitObjectKey(authorization.ObjectKey, hitId);
        return PutStreamAsync(authorization, hitId, () => new MemoryStream(package.CopyCompressedBytes(), false),
            package.Request.CompressedSize, package.Request.Sha256, synchronizationStopped, ct);
    }

    private async Task<ObjectPutReceipt> PutStreamAsync(UploadAuthorization authorization, Guid artifactId,
        Func<Stream> open, long expectedSize, string expectedSha256, CancellationToken synchronizationStopped, CancellationToken ct)
    {
        // The authorization is validated before the stream is opened.
        var url = ValidateAuthorization(authorization, artifactId);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, synchronizationStopped);
        cancellation.CancelAfter(TimeSpan.FromMinutes(5));
        await using var stream = open();
        // The returned raw digest feeds the x-amz-checksum-sha256 check in ApplyHeaders.
        var digest = await SourceAuthenticity.VerifySha256Async(stream, expectedSize, expectedSha256, cancellation.Token).ConfigureAwait(false);
        // Hashing consumed the stream, so it is rewound before upload.
        stream.Position = 0;
        // Expiry is rechecked after hashing, just before sending.
        Guard.Check(authorization.ExpiresAtUtc > _clock.UtcNow, "上传授权已过期，请重新同步");
        using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new StreamContent(stream, 64 * 1024) };
        ApplyHeaders(request, authorization.RequiredHeaders, expectedSize, expectedSha256, digest);
        HttpResponseMessage sent;
        // A transfer cut off after sending may have stored the object, so it is reported as a
        // mutation that may have succeeded, for the caller to reconcile.
        try { sent = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token).ConfigureAwait(false); }
        catch (HttpRequestException) { throw HttpTransport.Network(true, false); }
        using var response = sent;
        if (response.StatusCode != HttpStatusCode.OK)
            throw new AgentTransportException("对象上传未取得成功回执", response.StatusCode, false, false, true);
        // Each identifier prefers the COS header and falls back to the S3-style one; it is null
        // when both are absent.
        return new(expectedSize, expectedSha256,
            Header(response, "x-cos-request-id") ?? Header(response, "x-amz-request-id"),
            Header(response, "x-cos-version-id") ?? Header(response, "x-amz-version-id"), _clock.UtcNow);
    }
    private Uri ValidateAuthorization(UploadAuthorization value, Guid artifact)
    {
        Guard.Id(value.UploadJobId);
        // A null RequiredHeaders makes the lifted comparison false, so it is rejected here, which
        // is why ApplyHeaders can dereference it.
        Guard.Check(value.ArtifactId == artifact && value.Method == "PUT" && value.ImmutabilityStrategy == "VERSIONED" &&
            value.ExpiresAtUtc.Offset == TimeSpan.Zero && value.ExpiresAtUtc > _clock.UtcNow && value.RequiredHeaders?.Count <= 8,
            "上传授权无效或已到期");
        var url = HttpTransport.Https(value.UploadUrl, false);
        Guard.Check(_hosts.Contains(url.IdnHost), "上传地址不属于明确配置的可信对象桶");
        Guard.Text(value.ObjectKey, 2048, "上传对象位置无效");
        // The key must be relative, free of backslashes and free of empty, "." or ".." segments,
        // so "a//b" and "a/" both fail.
        Guard.Check(!value.ObjectKey.StartsWith('/') && !value.ObjectKey.Contains('\\') &&
            value.ObjectKey.Split('/').All(part => part is not ("" or "." or "..")) &&
            Uri.UnescapeDataString(url.AbsolutePath) == "/" + value.ObjectKey, "上传地址与指定对象不一致");
        return url;
    }
    private static void ApplyHeaders(HttpRequestMessage request, Dictionary<string, string>? headers,
        long size, string sha256, byte[] digest)
    {
        // Names are tracked case-insensitively, so "Content-Type" and "content-type" count as
        // duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in headers!)
        {
            Guard.Check(seen.Add(name), "上传授权包含重复请求头");
            Guard.Text(value, 512, "上传请求头内容无效");
            // Values are limited to printable ASCII, space through tilde.
            Guard.Check(value.All(c => c is >= ' ' and <= '~'), "上传请求头内容无效");
            // Any header name outside these cases is rejected, and content-length is only
            // compared, never added to the request.
            switch (name.ToLowerInvariant())
            {
                case "content-length": Guard.Check(value == size.ToString(CultureInfo.InvariantCulture), "上传授权大小与本地文件不一致"); break;
                case "content-type":
                    Guard.Check(value == "application/octet-stream", "上传内容类型不受支持");
                    request.Content!.Headers.ContentType = new MediaTypeHeaderValue(value); break;
                case "x-amz-content-sha256":
                    // The value is either the literal unsigned marker or exactly the
                    // expectedSha256 string.
                    Guard.Check(value is "UNSIGNED-PAYLOAD" || value == sha256, "上传签名摘要不一致");
                    request.Headers.Add(name, value); break;
                case "x-amz-checksum-sha256":
                    // This header must be the Base64 form of the raw digest computed from the
                    // content.
                    Guard.Check(value == Convert.ToBase64String(digest), "上传校验摘要不一致");
                    request.Headers.Add(name, value); break;
                default: throw new AgentTransportException("上传授权包含不允许的请求头");
            }
        }
    }
    private static string? Header(HttpResponseMessage response, string name)
    {
        if (!response.Headers.TryGetValues(name, out var values)) return null;
        // Taking two values is enough to detect a repeat without enumerating them all.
        var bounded = values.Take(2).ToArray();
        Guard.Check(bounded.Length == 1, "对象响应包含重复标识");
        Guard.Text(bounded[0], 512, "对象响应标识无效");
        return bounded[0];
    }
    public void Dispose() => _http.Dispose();
}
