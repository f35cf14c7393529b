/*
 * Drives each queued raw upload through a fixed server sequence: create, append transitions, send
 * artifacts, seal, then read back status. RunCore takes the next available entry from the durable
 * queue and runs one Step on it. Step advances the entry's phase in the queue and returns, so the
 * next loop pass rereads progress from the queue. Before each remote call, Authorized re-checks
 * local and server authorization. Failures become queue states: retry, quarantine, needs attention
 * or a queue-wide authorization stop. RunAsync starts the loop once, and only one consumer may
 * hold the queue. DisposeAsync cancels the loop and waits for it.
 */
using Companion.Core;

namespace Companion.Agent;

/// <summary>
/// The durable raw-upload controller.
/// </summary>
public sealed partial class UploadRunner : IAsyncDisposable
{
    private readonly DurableUploadQueue _queue;
    private readonly AgentClient _agent;
    private readonly CosObjectTransfer _objects;
    /// <summary>
    /// Evaluated on every Authorized call, before and after the server bootstrap; false halts the
    /// whole queue.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _localAuthorization;
    private readonly IClock _clock;
    /// <summary>
    /// Cancelled by StopSynchronization and DisposeAsync and linked into the loop's token, so
    /// either one ends RunCore.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _running and _disposed so RunAsync and DisposeAsync cannot interleave.
    /// </summary>
    private readonly object _gate = new();
    private Task? _running;
    private bool _disposed;

    public UploadRunner(
        DurableUploadQueue queue, AgentClient agent, CosObjectTransfer objects,
        Func<CancellationToken, Task<bool>> currentLocalResearchAuthorization,
        IClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(agent);
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(currentLocalResearchAuthorization);
        // Agent and queue must target the same device and the same normalized API base, so queued
        // entries are never sent to a different server.
        Guard.Check(agent.DeviceId == queue.DeviceId
            && DurableUploadQueue.NormalizeApiBase(agent.ApiBase) == queue.ApiBase,
            "上传运行器的设备或服务器与队列不匹配");
        _queue = queue;
        _agent = agent;
        _objects = objects;
        _localAuthorization = currentLocalResearchAuthorization;
        _clock = clock ?? new SystemClock();
    }

    public Task RunAsync(CancellationToken ct = default)
    {
        lock (_gate) {
            if (_disposed) throw new ObjectDisposedException(nameof(UploadRunner), "上传运行器已关闭。");
            if (_running is not null) throw new InvalidOperationException("同一上传运行器只能启动一次。");
            // RunCore runs synchronously up to its first await while the lock is held, but a
            // failed AcquireConsumer still shows up as a faulted task, not a throw here. _running
            // is never cleared, so a finished runner cannot be restarted.
            return _running = RunCore(ct);
        }
    }

    /// <summary>Stops future and in-flight raw requests.</summary>
    public void StopSynchronization()
    {
        // The agent is stopped before the lifetime token fires, so the loop's cancellation handler
        // can see SynchronizationStopped and record an authorization stop rather than a plain
        // pause.
        _agent.StopSynchronization();
        _lifetime.Cancel();
    }

    private async Task RunCore(CancellationToken cancellation)
    {
        // Thrown before the try block, so ReleaseConsumer is skipped for a consumer slot that was
        // never acquired.
        if (!_queue.AcquireConsumer()) throw new InvalidOperationException("此队列已经有一个上传消费者。");
        // Captured once so that the linked source and every later check observe the same token.
        var rawAuthorizationStop = _agent.RawUploadAuthorizationStoppedToken;
        using var ct = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation, _lifetime.Token, _agent.SynchronizationStoppedToken, rawAuthorizationStop);
        try {
            // Each pass performs at most one step. Progress lives in the queue, not in local
            // variables.
            while (!ct.IsCancellationRequested) {
                PendingUpload? upload = _queue.Next(_clock.UtcNow);
                if (upload is null) {
                    // With no entry available, the loop polls once per second. Cancellation here
                    // surfaces through the outer catch.
                    await Task.Delay(TimeSpan.FromSeconds(1), ct.Token).ConfigureAwait(false);
                    continue;
                }
                try {
                    _queue.State(upload.Id, UploadQueueState.Uploading,
                        "正在核验授权并推进已固定的上传步骤。");
                    await Step(upload, ct.Token).ConfigureAwait(false);
                } catch (AuthorizationUnavailable) {
                    _queue.AuthorizationStopped();
                    return;
                } catch (StorageUnavailable) {
                    // Storage outages retry after 15 seconds through a call that leaves the fourth
                    // argument at its default, unlike the backoff path.
                    _queue.State(upload.Id, UploadQueueState.WaitingRetry,
                        "研究存储服务暂未就绪，授权与原上传进度已保留，恢复后自动重试。",
                        _clock.UtcNow.AddSeconds(15));
                } catch (LocalEvidenceChanged) {
                    // Quarantine affects only this entry. The loop continues with the next one.
                    _queue.State(upload.Id, UploadQueueState.Quarantined,
                        "本地封存文件缺失、损坏或路径改变，已隔离；原文件未删除。");
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                    // An authorization or synchronization stop halts the queue. Any other
                    // cancellation (caller or dispose) is a pause that makes the entry due
                    // immediately on the next run.
                    if (rawAuthorizationStop.IsCancellationRequested || _agent.SynchronizationStopped) {
                        _queue.AuthorizationStopped();
                        return;
                    }
                    _queue.State(upload.Id, UploadQueueState.WaitingRetry,
                        "上传已暂停，原步骤与对象仍保留。", _clock.UtcNow);
                    return;
                } catch (AgentTransportException ex) {
                    // A deleted capture is checked before any stop handling and only retires this
                    // entry.
                    if (ex.CaptureDeleted) {
                        _queue.State(upload.Id, UploadQueueState.Quarantined,
                            "云端已删除该研究样本，已永久停止此样本上传；本机文件保留。");
                        continue;
                    }
                    // Raw-authorization loss without a synchronization stop halts the queue but
                    // leaves the agent's synchronization running.
                    if (rawAuthorizationStop.IsCancellationRequested && !_agent.SynchronizationStopped) {
                        _queue.AuthorizationStopped();
                        return;
                    }
                    // A server-requested stop is propagated to the agent as well, so its other raw
                    // requests end too.
                    if (ex.StopSynchronization || _agent.SynchronizationStopped) {
                        _agent.StopSynchronization();
                        _queue.AuthorizationStopped();
                        return;
                    }
                    if (ct.IsCancellationRequested) {
                        _queue.State(upload.Id, UploadQueueState.WaitingRetry,
                            "上传已暂停；下次将核对原步骤结果。", _clock.UtcNow);
                        return;
                    }
                    // Reconcile mode means the current artifact already awaits result checking. It
                    // widens retries to outcomes that may have succeeded, even when an explicit
                    // decision is requested.
                    var reconcile = upload.Phase == "ARTIFACTS" && _queue.Artifact(upload.Id)?.Stage == "RECONCILE";
                    // Example: Retryable, Attempts 3, RetryAfter zero retries after Backoff(3, 0)
                    // = 16 s plus jitter. Attempts 7 or a RetryAfter above 15 minutes goes to
                    // NeedsAttention instead.
                    if ((ex.Retryable || (reconcile && ex.MayHaveSucceeded))
                        && !ex.RetryDelayExceedsLimit && upload.Attempts < 7
                        && (!ex.RequiresExplicitDecision || reconcile)
                        && ex.RetryAfter <= TimeSpan.FromMinutes(15)) {
                        _queue.State(upload.Id, UploadQueueState.WaitingRetry,
                            reconcile ? "传输结果待核对，将先登记或查询原上传任务。" : "服务暂不可用，稍后重试同一请求。",
                            _clock.UtcNow + Backoff(upload.Attempts, ex.RetryAfter), true);
                    } else {
                        _queue.State(upload.Id, UploadQueueState.NeedsAttention,
                            "上传步骤需要人工核对；已保留原请求、对象及进度。");
                    }
                }
            }
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            // Normal process shutdown.
        } finally {
            // The nested finally releases the consumer slot even if recording the stop throws.
            try {
                if (_agent.SynchronizationStopped || rawAuthorizationStop.IsCancellationRequested)
                    _queue.AuthorizationStopped();
            } finally {
                _queue.ReleaseConsumer();
            }
        }
    }

    private async Task Step(PendingUpload upload, CancellationToken ct)
    {
        // Each case persists its outcome through Advance or State before returning. A crash
        // therefore repeats only the unfinished step.
        switch (upload.Phase) {
            case "CREATE": {
                await Authorized(upload, ct).ConfigureAwait(false);
                CaptureStatus status = await _agent.CreateCaptureAsync(upload.Create, ct).ConfigureAwait(false);
                // The capture must still be OPEN on the server before transitions are appended.
                Guard.Check(status.State == "OPEN", "服务器采集已封存，需要人工核对原队列");
                _queue.Advance(upload.Id, "TRANSITIONS", 0);
                return;
            }
            case "TRANSITIONS": {
                // A null batch at the stored index means every batch was appended. The index moves
                // by one only after an append succeeds, so a retry resends the same batch.
                JsonMutation? batch = _queue.Transition(upload.Id, upload.TransitionIndex);
                if (batch is null) {
                    _queue.Advance(upload.Id, "ARTIFACTS", 0);
                    return;
                }
                AgentBootstrap bootstrap = await Authorized(upload, ct).ConfigureAwait(false);
                // The exact JSON that will be sent is measured against the limit from the current
                // bootstrap.
                Guard.Check(batch.CopyExactJson().Length <= bootstrap.MaxBatchBytes, "固定转换批次超过服务器当前限制");
                await _agent.AppendTransitionsAsync(upload.Id, batch, ct).ConfigureAwait(false);
                _queue.Advance(upload.Id, "TRANSITIONS", upload.TransitionIndex + 1);
                return;
            }
            case "ARTIFACTS": {
                // A null artifact means none remain, so the capture moves on to sealing.
                PendingArtifact? artifact = _queue.Artifact(upload.Id);
                if (artifact is null) {
                    _queue.Advance(upload.Id, "SEAL", 0);
                    return;
                }
                if (artifact.Stage == "QUARANTINED") {
                    _queue.State(upload.Id, UploadQueueState.Quarantined,
                        "服务器已隔离该对象，禁止自动继续或更换对象标识。");
                    return;
                }
                try {
                    // Size and SHA-256 are re-verified inside the capture directory before every
                    // attempt. The listed failures become quarantine, while any other exception
                    // propagates.
                    DurableUploadQueue.VerifyFile(artifact.Path, _queue.CaptureDirectory(upload.Id),
                        artifact.Request.CompressedSize, artifact.Request.Sha256, ct);
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or AgentTransportException) {
                    throw new LocalEvidenceChanged();
                }
                if (artifact.Stage == "RECONCILE") await Reconcile(upload, artifact, ct).ConfigureAwait(false);
                else await Put(upload, artifact, ct).ConfigureAwait(false);
                return;
            }
            case "SEAL": {
                await Authorized(upload, ct).ConfigureAwait(false);
                CaptureStatus status = await _agent.SealCaptureAsync(upload.Id, upload.Seal, ct).ConfigureAwait(false);
                // The seal response is stored before the phase moves on, and STATUS then re-reads
                // the capture from the server.
                _queue.UpdateStatus(upload.Id, status);
                _queue.Advance(upload.Id, "STATUS", 0);
                return;
            }
            case "STATUS": {
                await Authorized(upload, ct).ConfigureAwait(false);
                CaptureStatus status = await _agent.CaptureStatusAsync(upload.Id, ct).ConfigureAwait(false);
                _queue.UpdateStatus(upload.Id, status);
                // Only SEALED or PARTIAL pass this check. A single quarantined server artifact
                // quarantines the entry.
                Guard.Check(status.State is "SEALED" or "PARTIAL", "服务器尚未确认采集封存");
                if (status.Artifacts.Any(a => a.Status == "QUARANTINED")) {
                    _queue.State(upload.Id, UploadQueueState.Quarantined,
                        "服务器已隔离样本对象，禁止自动继续或恢复上传。");
                    return;
                }
                // Single throws unless the snapshot holds exactly one row for this capture.
                UploadProgress progress = _queue.ReadSnapshot().Single(x => x.CaptureId == upload.Id);
                Guard.Check(progress.RegisteredObjects == progress.TotalObjects,
                    "服务器封存结果仍存在未登记或隔离对象");
                // Example: 4 total, 4 registered, 3 digest-verified ends as Registered. 4 verified
                // would give DigestsVerified.
                var state = progress.DigestVerifiedObjects == progress.TotalObjects
                    ? UploadQueueState.DigestsVerified
                    : UploadQueueState.Registered;
                _queue.State(upload.Id, state, state == UploadQueueState.DigestsVerified
                    ? "对象摘要已核验；研究内容与台服规则仍未校验。"
                    : "上传与封存登记已完成；部分对象摘要及研究内容仍未校验。");
                return;
            }
            default:
                // No catch in RunCore handles this exception, so the runner task faults after
                // releasing the consumer.
                throw new InvalidDataException("上传队列步骤无效，已停止运行器。");
        }
    }

    private async Task Put(PendingUpload upload, PendingArtifact artifact, CancellationToken ct)
    {
        AgentBootstrap bootstrap = await Authorized(upload, ct).ConfigureAwait(false);
        Guard.Check(artifact.Request.CompressedSize <= bootstrap.MaxArtifactBytes, "封存对象超过服务器当前限制");
        UploadAuthorization grant = await _agent.AuthorizeUploadAsync(
            upload.Id, artifact.Grant, ct).ConfigureAwait(false);
        // The grant is saved first, then the artifact is reread so GrantGeneration and PutAttempts
        // reflect the stored record.
        _queue.SaveGrant(upload.Id, artifact, grant);
        artifact = _queue.Artifact(upload.Id)!;
        // A grant with 30 seconds or less left is not used. At generation 0 or 1 a renewal is
        // pinned and retried in 5 s; at 2 or more a person must check.
        if (grant.ExpiresAtUtc <= _clock.UtcNow.AddSeconds(30)) {
            if (artifact.GrantGeneration >= 2) {
                _queue.State(upload.Id, UploadQueueState.NeedsAttention,
                    "本对象授权刷新已达本次上限，请人工核对预算与系统时间。");
                return;
            }
            _queue.Reput(upload.Id, artifact, renew: true);
            _queue.State(upload.Id, UploadQueueState.WaitingRetry,
                "原上传授权已到期，已固定下一次有限授权申请。",
                _clock.UtcNow.AddSeconds(5));
            return;
        }
        Guard.Check(artifact.PutAttempts < 3, "本对象传输次数达到上限，请人工核对");
        // Authorization is re-checked immediately before the transfer, because the grant request
        // itself took a round trip.
        await Authorized(upload, ct).ConfigureAwait(false);
        // The queue records the put before any bytes move. Registration is ensured only after a
        // receipt returns.
        _queue.BeginPut(upload.Id, artifact);
        ObjectPutReceipt receipt = await _objects.PutAsync(
            grant, artifact.Id, artifact.Path, artifact.Request.CompressedSize, artifact.Request.Sha256,
            _agent.SynchronizationStoppedToken, ct).ConfigureAwait(false);
        _queue.EnsureRegistration(upload.Id, artifact, receipt);
        // Queued makes the entry available again, so the next pass continues from the artifact's
        // new stage.
        _queue.State(upload.Id, UploadQueueState.Queued, "对象已发送，正在等待版本锁定登记。");
    }

    /// <summary>
    /// Local authorization is checked both before and after the bootstrap call, because consent can
    /// change during the round trip. Any refusal ends the queue through AuthorizationUnavailable.
    /// The returned bootstrap supplies the size limits that callers enforce.
    /// </summary>
    private async Task<AgentBootstrap> Authorized(PendingUpload upload, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_agent.RawUploadAuthorizationStopped
            || !await _localAuthorization(ct).ConfigureAwait(false)) throw new AuthorizationUnavailable();
        AgentBootstrap bootstrap = await _agent.BootstrapAsync(ct).ConfigureAwait(false);
        if (_agent.RawUploadAuthorizationStopped || !bootstrap.ResearchConsentAuthorized
            || !await _localAuthorization(ct).ConfigureAwait(false)) throw new AuthorizationUnavailable();
        if (bootstrap.ResearchStorageUnavailable) throw new StorageUnavailable();
        Guard.Check(bootstrap.SupportedSchemaVersions.Contains("a2cap/1", StringComparer.Ordinal),
            "服务器尚不支持当前采集清单格式");
        // Example: a local clock 180 s away from the server's time fails this check; 120 s passes.
        Guard.Check(Math.Abs((bootstrap.ServerTimeUtc - _clock.UtcNow).TotalSeconds) <= 120,
            "系统时间与服务器偏差过大，请校准后继续上传");
        // Version.Parse throws on a malformed version string from either side.
        Guard.Check(Version.Parse(upload.Create.Read<CaptureCreate>().CollectorVersion)
            >= Version.Parse(bootstrap.MinimumCollectorVersion),
            "当前采集器版本低于服务器要求");
        return bootstrap;
    }

    internal static TimeSpan Backoff(int attempt, TimeSpan serverDelay)
    {
        // The attempt is clamped to 0..8, giving 2·2^attempt seconds capped at 300. Attempt 0
        // gives 2 s, 7 gives 256 s, and 8 gives 512 s, which becomes 300 s.
        var schedule = TimeSpan.FromSeconds(Math.Min(300, 2 * Math.Pow(2, Math.Clamp(attempt, 0, 8))));
        // The server's delay wins when longer. For example, with attempt 5 and a 30 s server
        // delay, 64 s is used.
        var floor = serverDelay > schedule ? serverDelay : schedule;
        // Next's upper bound is exclusive, so the jitter is 250 to 1250 ms.
        return floor + TimeSpan.FromMilliseconds(Random.Shared.Next(250, 1251));
    }

    public async ValueTask DisposeAsync()
    {
        Task? running;
        // Repeat calls return at once. The lifetime is cancelled under the lock, and the wait
        // happens outside it.
        lock (_gate) {
            if (_disposed) return;
            _disposed = true;
            _lifetime.Cancel();
            running = _running;
        }
        // A fault from the run loop is rethrown here. The lifetime source is disposed either way.
        try { if (running is not null) await running.ConfigureAwait(false); }
        finally { _lifetime.Dispose(); }
    }

    /// <summary>
    /// These private signals pass from Step and Authorized to RunCore, which maps them to queue
    /// states.
    /// </summary>
    private sealed class AuthorizationUnavailable : Exception;
    private sealed class StorageUnavailable : Exception;
    private sealed class LocalEvidenceChanged : Exception;
}
