/*
 * Talks to the activation service over HTTP: redeeming a code binds this installation, and a
 * status call re-checks an existing device token. Both public calls check their inputs first and
 * then go through SendAsync, which builds the request, reads a bounded reply and turns an error
 * reply or a network failure into an ActivationException. A successful reply is accepted only when
 * its status, licence, device token and device identity agree with each other.
 */
using System.Net;
using System.Text;

namespace Companion.Agent;

public sealed class ActivationException : Exception
{
    /// <summary>
    /// Code and message come from the server's error reply, or from the client itself for
    /// connection failures and timeouts, which are always marked retryable.
    /// </summary>
    public ActivationException(string code, string message, bool retryable = false, int? retryAfterSeconds = null) : base(message) { Code = code; Retryable = retryable; RetryAfterSeconds = retryAfterSeconds; }
    public string Code { get; } public bool Retryable { get; } public int? RetryAfterSeconds { get; }
}

public sealed class ActivationClient : IDisposable
{
    private readonly Uri _base;
    private readonly HttpClient _http;
    public ActivationClient(string apiBase) : this(apiBase, HttpTransport.Create(TimeSpan.FromSeconds(20))) { }
    /// <summary>
    /// The handler overload keeps the same 20-second timeout as the public constructor.
    /// </summary>
    internal ActivationClient(string apiBase, HttpMessageHandler handler) : this(apiBase, new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) }) { }
    private ActivationClient(string apiBase, HttpClient http) { _base = HttpTransport.Https(apiBase, false); _http = http; }
    /// <summary>
    /// The install identifier must be exactly 64 hex characters, and the label is limited to 80;
    /// the code is normalised before it is sent as a POST body.
    /// </summary>
    public Task<ActivationResponse> RedeemAsync(string code, string installId, string deviceLabel, CancellationToken ct = default)
    { Guard.Check(installId is not null && installId.Length == 64 && installId.All(Uri.IsHexDigit), "安装标识无效"); Guard.Text(deviceLabel, 80, "设备名称无效"); return SendAsync("redeem", null, new { code = Companion.Core.ActivationLicenses.NormalizeCode(code), installId, deviceLabel }, ct); }
    /// <summary>
    /// The token must be a Bearer token of exactly 43 characters drawn from letters, digits, '-'
    /// and '_'. Status sends no body, so it goes out as a GET.
    /// </summary>
    public Task<ActivationResponse> StatusAsync(DeviceToken token, CancellationToken ct = default)
    { Guard.Id(token.DeviceId); Guard.Check(token.TokenType == "Bearer" && token.AccessToken?.Length == 43 && token.AccessToken.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'), "设备凭证格式无效"); return SendAsync("status", token, null, ct); }
    private async Task<ActivationResponse> SendAsync(string action, DeviceToken? token, object? body, CancellationToken ct)
    {
        // A null body selects GET; any body selects POST.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(_base, "/api/a2/v1/activation/" + action));
        if (token is not null) request.Headers.Authorization = new("Bearer", token.AccessToken);
        if (body is not null) request.Content = new StringContent(Companion.Core.ContractJson.Serialize(body), Encoding.UTF8, "application/json");
        // Headers are read first so the body can be capped at 16,384 bytes before it is decoded.
        try { using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); var bytes = await HttpTransport.ReadBounded(response.Content, 16_384, ct).ConfigureAwait(false);
            // Any status other than 200 is read as an error receipt, and its fields are checked
            // before being thrown.
            if (response.StatusCode != HttpStatusCode.OK) { var e = Guard.Decode<ActivationError>(bytes, 16_384); Guard.Text(e.Code, 80, "激活错误回执无效"); Guard.Text(e.Message, 2048, "激活错误回执无效"); Guard.Text(e.RequestId, 80, "激活错误回执无效"); throw new ActivationException(e.Code, e.Message, e.Retryable, e.RetryAfterSeconds); }
            var result = Guard.Decode<ActivationResponse>(bytes, 16_384);
            Guard.Check(result.Status is "ACTIVE" or "EXPIRED" or "TRANSFERRED" or "REVOKED" or "UNLICENSED", "激活状态无效");
            // The device token is checked against the server's clock rather than the local one.
            var serverTime = Companion.Core.ActivationLicenses.UtcTimestamp(result.ServerTime); result.DeviceToken?.Validate(serverTime);
            Guard.Check(result.Status != "ACTIVE" || result.SignedLicense is not null, "服务器未返回有效许可证");
            Guard.Check(action != "redeem" || result.Status != "ACTIVE" || result.DeviceToken is not null, "激活兑换回执缺少设备凭证，请重新验证。");
            // Any status other than ACTIVE must come without a licence or device token.
            Guard.Check(result.Status is "ACTIVE" || (result.SignedLicense is null && result.DeviceToken is null), "无效激活状态不得携带许可或设备凭证");
            // On a status call, a returned token must keep the caller's device ID.
            Guard.Check(token is null || result.DeviceToken is null || result.DeviceToken.DeviceId == token.DeviceId, "状态回执不能更换设备身份"); return result; }
        catch (HttpRequestException) { throw new ActivationException("NETWORK_ERROR", "无法连接激活服务，请检查网络后重试。", true); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new ActivationException("NETWORK_TIMEOUT", "激活服务响应超时，请稍后重试。", true); }
    }
    public void Dispose() => _http.Dispose();
    private sealed record ActivationError(string Code, string Message, string RequestId, bool Retryable, int? RetryAfterSeconds = null);
}

/// <summary>
/// ServerTime is the server's clock as an ISO 8601 UTC instant. Only ACTIVE carries a licence and,
/// on redeem, the device token that binds this installation.
/// </summary>
public sealed record ActivationResponse(string Status, string ServerTime, Companion.Core.SignedActivationLicense? SignedLicense = null, DeviceToken? DeviceToken = null);
