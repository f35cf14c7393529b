/*
 * Drives one background loop that uploads pending damage-summary deliveries from a local journal
 * through the agent client, but only while the locally read consent callback and the agent's two
 * stop flags all allow it. OpenJournal builds the per-service, per-device journal, the constructor
 * checks that the journal matches the agent, RunAsync starts the loop once, and DisposeAsync
 * cancels it and waits for it to end. Each pass releases ended candidates, reads a pending
 * delivery, bootstraps, applies the current product generation, rereads, sends, and acknowledges
 * the receipt. Consent is checked again after every network await. The user-facing status is kept
 * in a volatile string that the loop overwrites.
 */
namespace Companion.Agent;

/// <summary>按需发送器本机同意允许部分的伤害摘要；停用、断开、授权读取失败或硬安全条件会立即停止。</summary>
public sealed class ReferenceDpsSyncRunner : IAsyncDisposable
{
    private readonly Companion.Core.ReferenceDpsJournal _journal;
    private readonly AgentClient _agent;
    private readonly Func<CancellationToken, Task<bool>> _authorized;
    /// <summary>
    /// Cancelled only by DisposeAsync; linked into the loop's token so disposal stops any pending
    /// delay or request.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly object _gate = new();
    private Task? _running;
    private bool _disposed;
    /// <summary>
    /// Written by the loop and read through Message from other threads, hence volatile.
    /// </summary>
    private volatile string _message = "伤害摘要等待同步。";

    public string Message => _message;

    public ReferenceDpsSyncRunner(
        Companion.Core.ReferenceDpsJournal journal,
        AgentClient agent,
        Func<CancellationToken, Task<bool>> currentLocalStatisticsAuthorization)
        : this(journal, agent, currentLocalStatisticsAuthorization, Task.Delay)
    {
    }

    /// <summary>
    /// The delay function is injectable so the waits can be replaced without real time passing; the
    /// public constructor passes Task.Delay.
    /// </summary>
    internal ReferenceDpsSyncRunner(
        Companion.Core.ReferenceDpsJournal journal,
        AgentClient agent,
        Func<CancellationToken, Task<bool>> currentLocalStatisticsAuthorization,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(agent);
        ArgumentNullException.ThrowIfNull(currentLocalStatisticsAuthorization);
        ArgumentNullException.ThrowIfNull(delay);
        // The journal must belong to the agent's current device and to the same normalized API
        // base, so summaries are never sent to another device's or service's account.
        Guard.Check(agent.DeviceId is { } deviceId && journal.Scope.DeviceId == deviceId
                                                   && journal.Scope.ApiBase == DurableUploadQueue.NormalizeApiBase(agent.ApiBase),
            "伤害摘要库与当前设备或服务不匹配");
        _journal = journal;
        _agent = agent;
        _authorized = currentLocalStatisticsAuthorization;
        _delay = delay;
    }

    public static Companion.Core.ReferenceDpsJournal OpenJournal(string root, string apiBase, Guid deviceId)
    {
        Guard.Id(deviceId);
        var normalized = DurableUploadQueue.NormalizeApiBase(apiBase);
        Guard.Check(Path.IsPathFullyQualified(root), "伤害摘要目录必须是明确的本地绝对路径");
        // The folder name uses the lowercase hex SHA-256 of the normalized API base plus the
        // device id in "N" format, so each service and device pair gets its own database without
        // putting the URL in a path.
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized)));
        var directory = Path.Combine(Path.GetFullPath(root), hash + "-" + deviceId.ToString("N"));
        DurableUploadQueue.CheckLocalPath(directory);
        Directory.CreateDirectory(directory);
        var database = Path.Combine(directory, "reference-dps.db");
        // Checks the database and each sidecar file (writer lock, WAL, shared memory), not only
        // the directory.
        foreach (var suffix in new[] { string.Empty, ".writer.lock", "-wal", "-shm" })
            DurableUploadQueue.CheckLocalPath(database + suffix);
        return new Companion.Core.ReferenceDpsJournal(database, new Companion.Core.ProductStorageScope(normalized, deviceId));
    }

    public Task RunAsync(CancellationToken ct = default)
    {
        // The lock makes the start-once check and the disposed check atomic with respect to
        // DisposeAsync.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_running is not null) throw new InvalidOperationException("同一伤害摘要同步器只能启动一次。");
            return _running = RunCore(ct);
        }
    }

    private async Task RunCore(CancellationToken cancellation)
    {
        var deviceStopped = _agent.SynchronizationStoppedToken;
        var statisticsStopped = _agent.StatisticsSyncAuthorizationStoppedToken;
        // Any of the caller's token, disposal, a device stop or a statistics-authorization stop
        // ends the loop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation, _lifetime.Token, deviceStopped, statisticsStopped);
        var ct = linked.Token;
        var failures = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                Companion.Core.ReferenceDpsDelivery? delivery = null;
                try
                {
                    if (!await Authorized(ct).ConfigureAwait(false)) return;
                    _journal.ReleaseEndedCandidates(ct);
                    // With nothing pending, the failure count resets and the loop polls again
                    // every two seconds.
                    if ((delivery = _journal.ReadPending()) is null)
                    {
                        failures = 0;
                        _message = "伤害摘要已保存到本机，等待采集结束或上传批次；当前没有已放行请求。";
                        await _delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                        continue;
                    }

                    var bootstrap = await _agent.BootstrapAsync(ct).ConfigureAwait(false);
                    // A bootstrap that no longer grants statistics sync ends the loop; the
                    // deliveries stay in the journal.
                    if (!bootstrap.StatisticsSyncAuthorized || !await Authorized(ct).ConfigureAwait(false))
                        return;
                    // Re-read the product generation; a stale batch is invalidated before any request can send it.
                    var productState = await _agent.ProductSyncStateAsync(ct).ConfigureAwait(false);
                    if (!await Authorized(ct).ConfigureAwait(false))
                        return;
                    // Applying the server generation can drop the batch just read, so pending work
                    // is read again before anything is sent.
                    _journal.InvalidateGeneration(productState.Generation);
                    if ((delivery = _journal.ReadPending()) is null)
                    {
                        failures = 0;
                        _message = "当前批次已无可发送项目；本机记录保留，等待下次批量放行。";
                        await _delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                        continue;
                    }
                    if (!await Authorized(ct).ConfigureAwait(false)) return;
                    var receipt = await _agent.SyncReferenceDpsAsync(delivery, certificateMayUploadWhileDisabled: true, ct).ConfigureAwait(false);
                    // Cancellation after the send leaves the delivery unacknowledged, so it stays
                    // pending and is sent again on the next run.
                    ct.ThrowIfCancellationRequested();
                    if (!await Authorized(ct).ConfigureAwait(false))
                        return;
                    ct.ThrowIfCancellationRequested();
                    _journal.Acknowledge(delivery, receipt);
                    failures = 0;
                    _message = "伤害摘要已取得云端核对回执。";
                }
                catch (AgentTransportException reason)
                {
                    // A transport failure caused by shutting down or stopping is not counted as a
                    // failure.
                    if (ct.IsCancellationRequested || _agent.SynchronizationStopped
                                                   || _agent.StatisticsSyncAuthorizationStopped)
                        return;
                    if (reason.StopSynchronization)
                    {
                        _agent.StopSynchronization();
                        return;
                    }
                    // Cases that need a person's decision, or waits over 15 minutes, end the loop
                    // instead of sleeping that long.
                    if (reason.RequiresExplicitDecision || reason.RetryDelayExceedsLimit
                                                        || reason.RetryAfter > TimeSpan.FromMinutes(15))
                    {
                        _message = "伤害摘要请求需要核对或等待时间超出自动处理范围；原请求仍保留，本机保存继续。";
                        return;
                    }
                    if (delivery is not null && reason.ReferenceDpsErrorCode is { } terminalCode)
                    {
                        // A malformed or changed item cannot be repaired by pacing the same request.
                        _journal.Quarantine(delivery, terminalCode, stopWindow: true);
                        // Quarantine removes the item from the pending work, so the loop continues
                        // at once with no backoff.
                        failures = 0;
                        _message = terminalCode == "REFERENCE_DPS_DELETED"
                            ? "该云端参考窗口已删除，电脑本机记录保留；此窗口不再上传，其他窗口继续同步。"
                            : "一项伤害摘要需要核对，已停止重传原请求；其余窗口继续同步。";
                        continue;
                    }
                    failures = Math.Min(failures + 1, 6);
                    // The backoff doubles per failure up to 60 seconds (2, 4, 8, 16, 32, then 60),
                    // but a server Retry-After clamped to 0–900 seconds wins when it is longer.
                    // For example, a third failure with no Retry-After waits 8 s, and a first
                    // failure with Retry-After of 30 s waits 30 s.
                    var wait = TimeSpan.FromSeconds(Math.Max(Math.Clamp(reason.RetryAfter.TotalSeconds, 0d, 900d), Math.Min(60, 1 << failures)));
                    _message = !reason.Retryable && !reason.MayHaveSucceeded
                        ? "服务拒绝伤害摘要但回执原因尚未核实；本机保存继续，原请求保留并自动重新核对。"
                        : "伤害摘要仍保存在本机，网络或回执尚未确认，正在自动重试。";
                    await _delay(wait, ct).ConfigureAwait(false);
                }
                delivery = null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Only a device or authorization stop persists the stop state; a caller cancel or
            // disposal leaves the journal as it is.
            if (deviceStopped.IsCancellationRequested || statisticsStopped.IsCancellationRequested)
            {
                _message = "伤害摘要同步授权已停止，正在保存旧请求的停止状态。";
                try
                {
                    _journal.StopSynchronization("STATISTICS_AUTHORIZATION_STOPPED");
                }
                catch
                {
                    _message = "旧伤害摘要的停止状态未能保存，请先核对本机存储；同步已暂停。";
                    // The exception is rethrown so a failed stop write surfaces through RunAsync
                    // and DisposeAsync instead of being lost.
                    throw;
                }
                _message = "伤害摘要同步授权已停止；旧候选与未确认请求已隔离，本机记录保留。";
            }
            else if (ct.IsCancellationRequested)
                _message = "伤害摘要同步已停止，本机记录与未确认请求仍保留。";
        }
    }

    private async Task<bool> Authorized(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        bool allowed;
        try
        {
            allowed = await _authorized(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            _message = "本机同步同意状态暂时无法读取，伤害摘要同步已暂停；本机记录与未确认请求保留。";
            return false;
        }
        ct.ThrowIfCancellationRequested();
        if (!allowed)
        {
            // An explicit refusal is passed on to the agent, which may end other loops linked to
            // its stop token as well.
            _agent.StopStatisticsSyncAuthorization();
        }
        // True consent still yields false if the agent stopped synchronization or authorization by
        // some other path.
        return allowed
               && !_agent.SynchronizationStopped
               && !_agent.StatisticsSyncAuthorizationStopped;
    }

    public async ValueTask DisposeAsync()
    {
        Task? running;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Cancelling inside the lock means a later RunAsync sees _disposed, and a running loop
            // sees the cancellation.
            _lifetime.Cancel();
            running = _running;
        }
        // The wait happens outside the lock; an exception from the loop propagates to the caller,
        // and the token source is disposed either way.
        try { if (running is not null) await running.ConfigureAwait(false); }
        finally { _lifetime.Dispose(); }
    }
}
