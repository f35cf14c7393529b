/*
 * Keeps this install's activation license. The constructor loads a locally encrypted cache holding
 * a signed license, the last-seen time and an invalidation flag. PrepareStartupAsync tries to
 * verify that cache offline against the embedded public key and the bound device token. If that is
 * declined or fails, it asks the server for the status. Redeem and status replies both go through
 * Accept, which verifies the signed license and saves the device token and cache together through
 * the save-token callback. Cache writes happen under _gate, and Changed is raised after the state
 * moves.
 */
using System.Security.Cryptography;
using System.Text;
using Companion.Agent;
using Companion.Core;

namespace WaffleMeter.Stats;

/// <summary>Serializes redeem, startup, status, expiry, and clock/reset recovery.</summary>
public sealed class ActivationService : IDisposable
{
    /// <summary>
    /// Base64 SPKI public key that the public constructor passes in for every license signature
    /// check.
    /// </summary>
    public const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErre9DAar3vFr+4Bu5rk65xNL0eE9r8PETVOCGda5hUyyOC4Jd/35zOtPrP3TjgHDxTQROdia9m0wj8GUbrAP0A==";

    private readonly ActivationClient _client;
    private readonly Func<DeviceToken?> _readToken;
    /// <summary>
    /// Takes the new token or null, the token the caller expected, and an action that writes the
    /// matching cache. Accept reads a false result as the binding having changed and throws.
    /// </summary>
    private readonly Func<DeviceToken?, DeviceToken, Action?, bool> _saveToken;
    private readonly Func<string> _installId;
    private readonly string _path;
    private readonly string _publicKey;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private readonly object _gate = new();
    /// <summary>
    /// In-memory copy of the cache. SaveState sets it only after the file has been replaced.
    /// </summary>
    private CachedActivation? _state;
    private ActivationLicense? _license;
    /// <summary>
    /// Lets RefreshStatusAsync query the server at most once until PrepareStartupAsync clears it
    /// while not started.
    /// </summary>
    private bool _statusChecked;

    public ActivationService(ProjectReportSync reports, string statePath) : this(
        new ActivationClient("https://activation.example/"),
        () => reports.ActivationToken,
        reports.TrySaveActivationToken,
        reports.GetInstallId,
        statePath,
        PublicKeySpkiBase64,
        () => DateTimeOffset.UtcNow,
        Protect,
        Unprotect)
    {
        // A rebinding to another device invalidates the cache for the next start; see
        // BindingChanged.
        reports.BindingCompleted += BindingChanged;
    }

    internal ActivationService(
        ActivationClient client,
        Func<DeviceToken?> readToken,
        Func<DeviceToken?, DeviceToken, Action?, bool> saveToken,
        Func<string> installId,
        string statePath,
        string publicKey,
        Func<DateTimeOffset> now,
        Func<byte[], byte[]> protect,
        Func<byte[], byte[]> unprotect)
    {
        _client = client; _readToken = readToken; _saveToken = saveToken; _installId = installId;
        _path = statePath; _publicKey = publicKey; _now = now; _protect = protect; _unprotect = unprotect;
        // ReadState gives null on any recognised failure and sets LastError, so construction does
        // not throw for those.
        _state = ReadState();
    }

    public bool Started { get; private set; }
    public string? LastError { get; private set; }
    public DateTimeOffset? ExpiresAtUtc => _license?.ExpiresAtUtc;
    public event Action? Changed;

    public string StatusText
    {
        get
        {
            // The invalidation flag wins even while a verified license is still loaded for this
            // session.
            if (_state?.NextStartInvalidated == true) return "设备许可已变更，下次启动需要重新激活";
            if (_license is null) return LastError ?? "尚未激活";
            return $"已激活 · 有效期至 {_license.ExpiresAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
        }
    }

    public string ReminderText
    {
        get
        {
            if (_state?.NextStartInvalidated == true) return "许可已变更，请在小程序领取新激活码";
            if (_license is null) return "";
            // With 2.3 days left, the ceiling gives 3 days. At 0.2 days it shows 1. Past 7 days
            // nothing is shown, and at zero or below the expired text is shown.
            var remaining = _license.ExpiresAtUtc - _now();
            if (remaining > TimeSpan.FromDays(7)) return "";
            return remaining > TimeSpan.Zero
                ? $"许可剩余 {Math.Max(1, (int)Math.Ceiling(remaining.TotalDays))} 天，请在小程序领取新激活码"
                : "许可已到期，请在小程序领取新激活码";
        }
    }

    public async Task<bool> PrepareStartupAsync(CancellationToken ct = default)
    {
        // A service not yet started must ask the server again on each startup attempt.
        if (!Started) _statusChecked = false;
        lock (_gate)
        {
            try
            {
                // Offline path: the cache is not invalidated, a token exists, and the clock has
                // not gone back past last-seen minus ClockTolerance. Recognised Verify failures
                // are recorded and fall through to the online check.
                if (_state is { NextStartInvalidated: false } && _readToken() is { } token && _now() >= _state.LastSeenUtc - ActivationLicenses.ClockTolerance)
                {
                    _license = ActivationLicenses.Verify(_state.License, token.DeviceId, _publicKey, _now());
                    // Later keeps last-seen from ever moving backwards.
                    SaveState(_state with { LastSeenUtc = Later(_state.LastSeenUtc, _now()) });
                    Started = true;
                    return true;
                }
            }
            catch (Exception ex) when (IsActivationFailure(ex))
            {
                LastError = SafeMessage(ex);
                _license = null;
            }
        }
        // Reached only when the offline path was declined or failed. A successful Accept inside
        // sets Started.
        await RefreshStatusAsync(ct).ConfigureAwait(false);
        return Started;
    }

    public async Task<bool> RedeemAsync(string code, CancellationToken ct = default)
    {
        // Captured before the network call so Accept can spot a binding change during the await.
        var expectedToken = _readToken();
        var response = await _client.RedeemAsync(code, _installId(), "永恒蜂窝 Windows", ct).ConfigureAwait(false);
        Accept(response, expectedToken, redeem: true);
        // Exceptions from the client or Accept are not caught here and reach the caller.
        _statusChecked = true;
        return Started;
    }

    public async Task RefreshStatusAsync(CancellationToken ct = default)
    {
        if (_statusChecked) return;
        _statusChecked = true;
        // The flag stays set even when there is no token to check.
        if (_readToken() is not { } token) return;
        try
        {
            var response = await _client.StatusAsync(token, ct).ConfigureAwait(false);
            Accept(response, token, redeem: false);
        }
        catch (Exception ex) when (IsActivationFailure(ex))
        {
            LastError = SafeMessage(ex);
            // Only these two codes clear the token and mark the cache invalidated, and only if the
            // token is still the one that was checked.
            if (ex is ActivationException { Code: "INVALID_DEVICE_TOKEN" or "LICENSE_REVOKED" })
                lock (_gate) { if (_state is { } old && _readToken() == token) try { _saveToken(null, token, () => SaveState(old with { NextStartInvalidated = true })); } catch (Exception sex) when (IsActivationFailure(sex)) { LastError = SafeMessage(sex); } }
            Changed?.Invoke();
        }
    }

    private void Accept(ActivationResponse response, DeviceToken? expectedToken, bool redeem)
    {
        DateTimeOffset serverTime;
        ActivationLicense verified;
        lock (_gate)
        {
            // Compared inside the lock so a concurrent rebinding cannot slip in between the check
            // and the save.
            if (_readToken() != expectedToken) throw new InvalidDataException("设备绑定已变更，请重新验证激活状态。");
            serverTime = ActivationLicenses.UtcTimestamp(response.ServerTime);
            if (response.Status != "ACTIVE")
            {
                // Any status that is not ACTIVE sets a user message. With no cache present,
                // nothing is saved and the token is left alone.
                LastError = response.Status switch { "EXPIRED" => "使用许可已到期，请在小程序获取激活码。", "TRANSFERRED" => "使用许可已转移到其他设备，请重新激活。", "REVOKED" => "使用许可已撤销，请在小程序查看。", _ => "当前设备尚未激活，请输入小程序生成的激活码。" };
                var old = _state;
                if (old is not null && !_saveToken(null, expectedToken!, () => SaveState(old with { NextStartInvalidated = true, LastSeenUtc = serverTime }))) throw new InvalidDataException("设备绑定已变更，请重新验证激活状态。");
                Changed?.Invoke(); return;
            }
            // A token in the response is preferred; otherwise the stored token is used.
            var token = response.DeviceToken ?? _readToken() ?? throw new InvalidDataException("激活回执缺少设备凭证。");
            // Status replies must keep the same device id, but a redeem may bind a new one.
            if (!redeem && expectedToken is not null && token.DeviceId != expectedToken.DeviceId) throw new InvalidDataException("激活回执设备与当前安装不符。");
            // Verified against server time, not the local clock.
            verified = ActivationLicenses.Verify(response.SignedLicense ?? throw new InvalidDataException("激活回执缺少许可证。"), token.DeviceId, _publicKey, serverTime);
            // The cache, license, Started and LastError are set inside the callback given to
            // _saveToken, not directly, so they travel with the token save.
            if (!_saveToken(response.DeviceToken, expectedToken!, () => { SaveState(new(response.SignedLicense, serverTime, false)); _license = verified; Started = true; LastError = null; }))
                throw new InvalidDataException("设备绑定已变更，请重新验证激活状态。");
        }
        // Raised outside the lock so handlers run without holding _gate.
        Changed?.Invoke();
    }

    private void BindingChanged()
    {
        // Marks only when a license is loaded and the newly bound device id differs from the
        // licensed one.
        lock (_gate) if (_license is { } license && _readToken()?.DeviceId != license.DeviceId && _state is { } state) SaveState(state with { NextStartInvalidated = true });
        Changed?.Invoke();
    }

    public void RecordLastSeen()
    {
        lock (_gate)
        {
            if (_state is not { } old) return;
            var now = _now();
            // If now is earlier than last-seen minus ClockTolerance, the flag is set and last-seen
            // is kept. Once set, the flag is never cleared here.
            SaveState(old with { LastSeenUtc = Later(old.LastSeenUtc, now), NextStartInvalidated = old.NextStartInvalidated || now < old.LastSeenUtc - ActivationLicenses.ClockTolerance });
        }
    }

    private CachedActivation? ReadState()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // The size is checked before reading and decrypting.
            if (new FileInfo(_path).Length > 32768) throw new InvalidDataException("本机许可证文件过大。");
            var bytes = _unprotect(File.ReadAllBytes(_path));
            // The strict UTF-8 decoder throws on invalid bytes, which is caught as an
            // ArgumentException. The plaintext is zeroed afterwards either way.
            try { return ContractJson.Deserialize<CachedActivation>(new UTF8Encoding(false, true).GetString(bytes), 16384); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception ex) when (IsActivationFailure(ex)) { LastError = "本机许可证需要联网重新验证。"; return null; }
    }

    private void SaveState(CachedActivation state)
    {
        var bytes = Encoding.UTF8.GetBytes(ContractJson.Serialize(state));
        try
        {
            var encrypted = _protect(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a temp file and then moving it over the target leaves the old file in place
            // if the write fails.
            var tmp = _path + ".tmp"; File.WriteAllBytes(tmp, encrypted); File.Move(tmp, _path, overwrite: true); _state = state;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// DPAPI with CurrentUser scope ties the file to this Windows user. On other systems it throws,
    /// which IsActivationFailure treats as recoverable.
    /// </summary>
    private static byte[] Protect(byte[] bytes) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)
        : throw new PlatformNotSupportedException("许可证需要 Windows 本机保护存储。");
    private static byte[] Unprotect(byte[] bytes) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)
        : throw new PlatformNotSupportedException("许可证需要 Windows 本机保护存储。");
    private static DateTimeOffset Later(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
    /// <summary>
    /// Exceptions of other types are not caught by the handlers that use this and propagate.
    /// </summary>
    private static bool IsActivationFailure(Exception error) => error is IOException or UnauthorizedAccessException or CryptographicException
        or InvalidDataException or PlatformNotSupportedException or System.Text.Json.JsonException or AgentTransportException or ActivationException or FormatException or ArgumentException;
    /// <summary>
    /// Only messages from these three types reach the user; anything else becomes a generic
    /// local-storage message.
    /// </summary>
    private static string SafeMessage(Exception error) => error is ActivationException or AgentTransportException or InvalidDataException
        ? error.Message : "无法安全保存激活信息，请检查本机目录权限后重试。";
    private sealed record CachedActivation(SignedActivationLicense License, DateTimeOffset LastSeenUtc, bool NextStartInvalidated);
    /// <summary>
    /// Disposes only the client.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
