/*
 * Builds HTTPS clients with redirects, cookies and decompression turned off, checks endpoint
 * addresses, reads response bodies under a byte ceiling and turns failed responses into
 * AgentTransportException values. Each error-code reader goes through ReadProtocolError, which
 * yields a receipt only when the status matches, the body is JSON of at most 16 KiB, the request
 * id is a valid GUID and retryable is false. Status takes such answers as flags and honours each
 * one only for its matching status code.
 */
using System.Net;

namespace Companion.Agent;

internal static class HttpTransport
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    internal const int MaxResponseBytes = 8 * 1024 * 1024;

    internal static HttpClient Create(TimeSpan timeout) => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        MaxResponseHeadersLength = 32,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    }) { Timeout = timeout };

    /// <summary>
    /// Returns the address only if every Guard.Check passes. A query string is accepted only when
    /// allowQuery is true. Explicit non-default ports, user info, fragments and IP-literal hosts
    /// all fail.
    /// </summary>
    internal static Uri Https(string value, bool allowQuery)
    {
        // Length, backslash and whitespace are checked before parsing, so the Uri constructor
        // below only ever sees text that TryCreate already accepted as absolute.
        Guard.Check(value?.Length is > 0 and <= 16_384 && !value.Contains('\\') && !value.Any(char.IsWhiteSpace) && Uri.TryCreate(value, UriKind.Absolute, out _),
            "地址格式无效");
        var uri = new Uri(value, UriKind.Absolute);
        Guard.Check(uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
            uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 && (allowQuery || uri.Query.Length == 0) &&
            uri.HostNameType == UriHostNameType.Dns, "仅允许明确配置的安全 HTTPS 地址");
        return uri;
    }

    internal static async Task<byte[]> ReadBounded(HttpContent content, int max, CancellationToken ct)
    {
        var length = content.Headers.ContentLength;
        // The declared Content-Length is checked first. The loop still counts the real bytes,
        // because the header can be missing or wrong.
        Guard.Check(length is null || (length >= 0 && length <= max), "响应超过大小限制");
        await using var input = await content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        for (int read; (read = await input.ReadAsync(buffer, ct)) != 0;)
        {
            // With max 16,384, a body of exactly 16,384 bytes passes, but a single byte more fails
            // here before it is written.
            Guard.Check(output.Length + read <= max, "响应超过大小限制");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    internal static Task<bool> IsResearchAuthorizationDenied(HttpResponseMessage response, CancellationToken ct) =>
        IsAuthorizationDenied(response, "RESEARCH_UPLOAD_NOT_AUTHORIZED", ct);

    internal static async Task<bool> IsAuthorizationDenied(HttpResponseMessage response, string code, CancellationToken ct) =>
        await IsProtocolError(response, HttpStatusCode.Forbidden, code, ct).ConfigureAwait(false);

    internal static async Task<bool> IsCaptureDeleted(HttpResponseMessage response, CancellationToken ct) =>
        await IsProtocolError(response, HttpStatusCode.Gone, "CAPTURE_DELETED", ct).ConfigureAwait(false);

    /// <summary>
    /// Returns the code only for a 410 receipt carrying one of the two combat codes, and null for
    /// anything else.
    /// </summary>
    internal static async Task<string?> ReadCombatTerminalError(HttpResponseMessage response, CancellationToken ct)
    {
        var error = await ReadProtocolError(response, HttpStatusCode.Gone, ct).ConfigureAwait(false);
        return error?.Code is "COMBAT_DELETED" or "COMBAT_IDENTITY_INVALIDATED" ? error.Code : null;
    }

    /// <summary>
    /// The code of a final, item-level reference DPS refusal: REFERENCE_DPS_ followed by capitals,
    /// digits or underscores, at most 100 characters in all.
    /// </summary>
    internal static async Task<string?> ReadReferenceDpsError(HttpResponseMessage response, CancellationToken ct)
    {
        // Passing the response's own status means any status code qualifies; only the shape of the
        // code decides.
        var error = await ReadProtocolError(response, response.StatusCode, ct).ConfigureAwait(false);
        return error?.Code is { Length: <= 100 } code && code.StartsWith("REFERENCE_DPS_", StringComparison.Ordinal)
            && code.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_') ? code : null;
    }

    private static async Task<bool> IsProtocolError(HttpResponseMessage response, HttpStatusCode status, string code, CancellationToken ct) =>
        (await ReadProtocolError(response, status, ct).ConfigureAwait(false))?.Code == code;

    private sealed record ProtocolError(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("message")] string Message,
        [property: System.Text.Json.Serialization.JsonPropertyName("request_id")] string RequestId,
        [property: System.Text.Json.Serialization.JsonPropertyName("retryable"), System.Text.Json.Serialization.JsonRequired] bool Retryable);

    private static async Task<ProtocolError?> ReadProtocolError(HttpResponseMessage response, HttpStatusCode status, CancellationToken ct)
    {
        if (response.StatusCode != status) return null;
        try
        {
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                return null;
            var (code, message, requestId, retryable) = Guard.Decode<ProtocolError>(await ReadBounded(response.Content, 16 * 1024, ct).ConfigureAwait(false), 16 * 1024);
            Guard.Text(message, 2048, "错误回执格式无效");
            Guard.Check(Guid.TryParseExact(requestId, "D", out var rid) && rid != Guid.Empty, "错误回执标识无效");
            // A retryable receipt counts as no final error, so the code-matching helpers answer
            // false or null for it.
            return retryable ? null : new(code, message, requestId, retryable);
        }
        catch (Exception ex) when (ex is AgentTransportException or IOException or HttpRequestException or OperationCanceledException or FormatException) { }
        return null;
    }

    internal static AgentTransportException Status(HttpResponseMessage response, DateTimeOffset now, bool mutation, bool replaySafe,
        bool researchAuthorizationDenied = false, bool statisticsAuthorizationDenied = false, bool captureDeleted = false,
        bool combatDeleted = false, bool combatIdentityInvalidated = false)
    {
        var code = (int)response.StatusCode;
        // Retry-After as a delta wins; failing that, a date minus now is used; failing both, the
        // delay is 5 seconds.
        var delay = response.Headers.RetryAfter?.Delta ??
            (response.Headers.RetryAfter?.Date is { } d ? d - now : TimeSpan.FromSeconds(5));
        var cap = delay > TimeSpan.FromMinutes(15);
        // The delay is clamped to between 1 second and 15 minutes. For a Retry-After of 3600
        // seconds, cap becomes true and the delay becomes 15 minutes.
        delay = delay < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : cap ? TimeSpan.FromMinutes(15) : delay;
        // Each caller flag counts only alongside its own status code, so a research denial flag on
        // a 500 response is ignored.
        var researchDenied = code == 403 && researchAuthorizationDenied;
        var statisticsDenied = code == 403 && statisticsAuthorizationDenied;
        var captureGone = code == 410 && captureDeleted;
        var combatGone = code == 410 && combatDeleted;
        var combatInvalidated = code == 410 && combatIdentityInvalidated;
        // A 401 is always an auth failure. A 403 is one unless it was a recognised research or
        // statistics denial.
        var authFailure = code is 401 || (code == 403 && !researchDenied && !statisticsDenied);
        var retryable = code is 408 or 429 || code >= 500;
        var message = captureGone ? "云端已删除该研究样本，禁止再次上传"
            : combatGone ? "云端已删除该战报，禁止再次上传"
            : combatInvalidated ? "该场次的本人归属已失效，原归属战报不能继续上传"
            : researchDenied ? "研究上传未授权或需要重新同意，上传已停止"
            : statisticsDenied ? "统计同步未授权或需要重新同意，统计同步已停止"
            : authFailure ? "授权失效，请停止同步并重新确认授权"
            : code is >= 300 and < 400 ? "服务器返回跳转，已停止该请求"
            : retryable ? "服务暂时不可用，请按等待时间处理" : "服务器拒绝该请求，请核对状态";
        // The argument after authFailure is true only for a mutation answered with 2xx, 3xx, 408
        // or 5xx. The delay is passed only when the status is retryable; otherwise it is zero.
        return new AgentTransportException(message, response.StatusCode, retryable, authFailure,
            mutation && ((code is >= 200 and < 400 or 408)
            || (code >= 500)), !replaySafe || cap, retryable ? delay : TimeSpan.Zero, cap, captureGone,
            combatDeleted: combatGone, combatIdentityInvalidated: combatInvalidated);
    }

    /// <summary>
    /// No status code is available here. The call is always marked retryable, credentialChange
    /// fills the auth-failure slot, and the delay is a fixed 5 seconds.
    /// </summary>
    internal static AgentTransportException Network(bool mutation, bool replaySafe, bool credentialChange = false) =>
        new("网络请求未取得确定结果", null, true, credentialChange, mutation, !replaySafe, TimeSpan.FromSeconds(5));
}
