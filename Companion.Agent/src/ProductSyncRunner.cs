/*
 * Runs one long-lived loop that sends locally stored product records to the server: ownership
 * invalidations, leased resource outbox items, combat reports and combat hit sets. OpenStore gives
 * each normalized API base and device its own database, and the constructor rejects a store whose
 * scope does not match the agent. Each pass re-reads authorization, bootstrap and sync state,
 * applies the server generation, then takes work from at most one of four queues in rotation.
 * Transport failures are handled one of four ways: the failing item is isolated, a deleted combat
 * is marked terminal, the error is rethrown, or the request is retried with backoff. RunAsync may
 * start the loop only once, and DisposeAsync cancels it and waits for it to finish.
 */
using System.Net;
using System.Security.Cryptography;
using Companion.Core;

namespace Companion.Agent;

/// <summary>
/// 产品同步通道，使用按 API 与设备隔离的独立数据库。
/// </summary>
public sealed partial class ProductSyncRunner : IAsyncDisposable
{
    /// <summary>
    /// Outbox kind used both to lease resource items and to release those leases when the loop
    /// exits.
    /// </summary>
    private const string Kind = "PRODUCT_RESOURCE";
    /// <summary>
    /// Reason code compared with a combat's LastReason so that reports waiting for the inline
    /// schema are skipped when that schema is unavailable.
    /// </summary>
    private const string InlineSchemaWaiting = "INLINE_SCHEMA_WAITING";
    private readonly CompanionStore _store;
    private readonly AgentClient _agent;
    private readonly CosObjectTransfer _objects;
    private readonly IClock _clock;
    /// <summary>
    /// Asked before and after each server call; a false answer also stops statistics sync
    /// authorization on the agent.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _localAuthorization;
    /// <summary>
    /// The public constructor passes Task.Delay, and the internal constructor lets callers
    /// substitute any wait.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Cancelled by DisposeAsync and linked into the loop's token, so disposing stops a running
    /// loop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _running and _disposed so that RunAsync and DisposeAsync cannot interleave.
    /// </summary>
    private readonly object _gate = new();
    private Task? _running;
    private bool _disposed;
    /// <summary>
    /// Written by the loop and read through Message from other threads, hence volatile.
    /// </summary>
    private volatile string _message = "等待同步已形成批次的产品记录。";

    public string Message => _message;

    public ProductSyncRunner(
        CompanionStore store,
        AgentClient agent,
        Func<CancellationToken, Task<bool>> currentLocalStatisticsAuthorization,
        CosObjectTransfer? objects = null,
        IClock? clock = null)
        : this(store, agent, currentLocalStatisticsAuthorization, objects, clock, Task.Delay) { }

    internal ProductSyncRunner(
        CompanionStore store,
        AgentClient agent,
        Func<CancellationToken, Task<bool>> currentLocalStatisticsAuthorization,
        CosObjectTransfer? objects,
        IClock? clock,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(agent);
        ArgumentNullException.ThrowIfNull(currentLocalStatisticsAuthorization);
        ArgumentNullException.ThrowIfNull(delay);
        ProductStorageScope? scope = store.ProductScope;
        // The store must carry a product scope for this agent's device and normalized API base, as
        // a store from OpenStore for the same values does; a store opened for another device or
        // server fails here.
        Guard.Check(scope is not null && scope.DeviceId == agent.DeviceId
            && scope.ApiBase == DurableUploadQueue.NormalizeApiBase(agent.ApiBase),
            "产品队列与当前设备或服务器不匹配");
        _store = store;
        _agent = agent;
        _localAuthorization = currentLocalStatisticsAuthorization;
        _objects = objects;
        _clock = clock ?? new SystemClock();
        _delay = delay;
    }

    /// <summary>把产品数据限定到本机 API 与设备。</summary>
    public static CompanionStore OpenStore(string stateRoot, string apiBase, Guid deviceId, IClock? clock = null)
    {
        Guard.Id(deviceId);
        string normalized = DurableUploadQueue.NormalizeApiBase(apiBase);
        Guard.Check(Path.IsPathFullyQualified(stateRoot), "产品数据目录必须是本地绝对路径");
        // 64 hex 覆盖完整 SHA-256。
        string apiKey = Convert.ToHexStringLower(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized)));
        // The folder name is the 64-character lowercase hash, a dash, then the device id as 32 hex
        // digits without hyphens, so each server and device pair gets a separate folder.
        string directory = Path.Combine(
            Path.GetFullPath(stateRoot), $"{apiKey}-{deviceId:N}");
        DurableUploadQueue.CheckLocalPath(directory);
        Directory.CreateDirectory(directory);
        string database = Path.Combine(directory, "product.db");
        // The empty suffix checks the database file itself; the others cover its writer lock, WAL
        // and shared-memory companions.
        foreach (string suffix in new[] { "", ".writer.lock", "-wal", "-shm" })
            DurableUploadQueue.CheckLocalPath(database + suffix);
        return new CompanionStore(database, clock ?? new SystemClock(),
            productScope: new ProductStorageScope(normalized, deviceId));
    }

    public Task RunAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_running is not null) throw new InvalidOperationException("同一产品同步运行器只能启动一次。");
            // The task is stored inside the lock, so any later call throws even after the loop has
            // ended.
            return _running = RunCore(ct);
        }
    }

    private async Task RunCore(CancellationToken cancellation)
    {
        CancellationToken deviceStopped = _agent.SynchronizationStoppedToken;
        CancellationToken statisticsStopped = _agent.StatisticsSyncAuthorizationStoppedToken;
        // Any of four sources ends the loop: caller cancellation, disposal, a device
        // synchronization stop, or a stop to statistics authorization.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation, _lifetime.Token, deviceStopped, statisticsStopped);
        CancellationToken ct = linked.Token;
        // Counts consecutive unconfirmed transport failures, capped at 12, to lengthen the
        // backoff; every successful step resets it to zero.
        int unavailable = 0;
        // 按轮次在四类队列间轮换，每类最多读一批，避免某一类积压压住其他类。
        int nextKind = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Declared per pass so that the catch blocks only act on the item taken in this
                // pass.
                IReadOnlyList<OutboxItem> items = [];
                ProductCombatInvalidation? invalidation = null;
                ProductCombatQueueItem? combat = null;
                ProductCombatHitDeliveryItem? hitSet = null;
                try
            {
                // Returning here still runs the finally block, which releases leases.
                if (!await Authorized(ct).ConfigureAwait(false)) return;
                AgentBootstrap bootstrap = await _agent.BootstrapAsync(ct).ConfigureAwait(false);
                if (!bootstrap.StatisticsSyncAuthorized || !await Authorized(ct).ConfigureAwait(false)) return;
                // 缺少内嵌战报方案时保留原战报和 COS 直传。
                bool inlineAvailable = bootstrap.SupportedSchemaVersions
                    .Contains(AgentBootstrap.InlineCombatSchemaVersion, StringComparer.Ordinal);
                ProductSyncState state = await _agent.ProductSyncStateAsync(ct).ConfigureAwait(false);
                if (!await Authorized(ct).ConfigureAwait(false)) return;
                // 先让新代次失效本机旧数据。
                _store.InvalidateProductGeneration(state.Generation);
                // 先把已完成战斗变成不可变的服务端请求。
                _store.PromoteNextProductCombatCandidate(ct);
                // Worked example: with nextKind at 2, the kinds tried are 2, 3, 0 and then 1; if
                // kind 3 yields a hit set, nextKind becomes 0. When every queue is empty, nextKind
                // stays unchanged.
                for (int turn = 0; turn < 4; turn++)
                {
                    int kind = (nextKind + turn) % 4;
                    if (kind == 0)
                        invalidation = _store.ReadPendingProductCombatInvalidations(1).SingleOrDefault();
                    else if (kind == 1)
                        items = _store.LeaseOutbox(Kind, authorizationActive: true, state.MaxItems, state.MaxBatchBytes);
                    else if (kind == 2)
                    {
                        if (inlineAvailable || _objects is not null)
                        {
                            // The second argument tells the store that only the non-inline path is
                            // usable.
                            combat = _store.ReadPendingProductCombats(1, !inlineAvailable).SingleOrDefault();
                            // 降级时跳过等待内嵌方案的战报，绝不隔离此权威本地记录。
                            if (!inlineAvailable && combat?.LastReason == InlineSchemaWaiting) combat = null;
                        }
                    }
                    else if (inlineAvailable || _objects is not null)
                    {
                        hitSet = _store.PrepareNextProductCombatHitDelivery(!inlineAvailable);
                        // 降级时跳过报告版本仅由哈希派生的明细包。
                        if (!inlineAvailable && hitSet is not null
                            && hitSet.Request.ReportVersionId == "sha256:" + hitSet.Request.ReportSha256)
                            hitSet = null;
                    }
                    // The loop breaks at the first kind that yields work, so each pass handles at
                    // most one category.
                    if (invalidation is not null || items.Count > 0 || combat is not null || hitSet is not null)
                    {
                        nextKind = (kind + 1) % 4;
                        break;
                    }
                }
                if (invalidation is not null)
                {
                    // 失效声明自带原代次且不可改写；原代次高于当前代次时暂缓该声明，绝不用当前代次重写。
                    if (ContractJson.U64(invalidation.Generation) > ContractJson.U64(state.Generation))
                    {
                        _message = "归属失效声明的原代次高于当前服务状态，保留原请求等待核对，不改换代次。";
                        await _delay(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                        continue;
                    }
                    if (!await Authorized(ct).ConfigureAwait(false)) return;
                    _message = "正在核对一条归属失效声明；资源和其他战报按轮次继续处理。";
                    ProductCombatInvalidationReceipt receipt = await _agent.InvalidateProductCombatAsync(
                        invalidation, true, ct).ConfigureAwait(false);
                    if (!await Authorized(ct).ConfigureAwait(false)) return;
                    // The receipt is stored only after authorization is confirmed again following
                    // the call.
                    _store.AcknowledgeProductCombatInvalidation(receipt);
                    unavailable = 0;
                    _message = "归属失效声明已取得云端回执，本机失效范围继续保留。";
                    continue;
                }
                if (combat is not null)
                {
                    _message = "正在核对一份战报；资源和命中明细按轮次继续处理。";
                    // A report built under an earlier generation is refused here rather than
                    // re-stamped with the current one.
                    Guard.Check(combat.Package.Request.Generation == state.Generation,
                        "旧代次战报不能改换代次重传");
                    await SyncCombat(combat, inlineAvailable, ct).ConfigureAwait(false);
                    unavailable = 0;
                    continue;
                }
                if (hitSet is not null)
                {
                    _message = "正在核对已确认战报的命中明细，每轮最多八块，整组结果单独确认。";
                    Guard.Check(hitSet.Request.Generation == state.Generation,
                        "旧代次命中明细不能改换代次重传");
                    await SyncCombatHits(hitSet, inlineAvailable, ct).ConfigureAwait(false);
                    unavailable = 0;
                    continue;
                }
                // Reached only when no queue produced work in this pass.
                if (items.Count == 0)
                {
                    unavailable = 0;
                    _message = _objects is null && !inlineAvailable
                        ? "当前没有到期资源请求；战报及命中明细保留在本机，等待服务端开放战报直传。"
                        : "当前没有可发送的到期项目；原请求保留，尚在退避的项目到期后继续核对。";
                    await _delay(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                    continue;
                }
                _message = $"正在核对 {items.Count} 条资源观测；本轮之后继续处理战报和明细。";

                // Items keep their lease order in the batch, so the same lease produces the same
                // serialized content.
                var batch = new ProductSyncBatch("a2.product-sync/1",
                    items.Select(item => new ProductSyncItem(item.ItemId, item.PayloadHash, item.Payload)).ToArray());
                // 把批次标识绑定到规范内容，重启后重发同一批次可取得同一回执。
                string batchId = "product-" + ContractJson.Hash(ContractJson.Serialize(batch));
                var mutation = JsonMutation.Create(batchId, batch);
                // Measures the exact JSON that will be sent against the server's current byte
                // limit.
                Guard.Check(mutation.CopyExactJson().Length <= state.MaxBatchBytes, "产品批次超过服务器当前限制");
                if (!await Authorized(ct).ConfigureAwait(false)) return;
                ProductSyncReceipts response = await _agent.SyncProductEventsAsync(mutation, true, ct).ConfigureAwait(false);
                if (!await Authorized(ct).ConfigureAwait(false)) return;
                // The response needs one receipt per item id: a duplicate id throws in
                // ToDictionary, and a leased item with no receipt throws on lookup.
                var receipts = response.Receipts.ToDictionary(value => value.ItemId);
                foreach (OutboxItem item in items) _store.Acknowledge(item, receipts[item.ItemId]);
                unavailable = 0;
            }
            catch (AgentTransportException ex)
            {
                // When a stop or cancellation is already in effect, the error is dropped and the
                // loop exits quietly.
                if (ct.IsCancellationRequested || _agent.SynchronizationStopped
                    || statisticsStopped.IsCancellationRequested)
                    return;
                if (ex.StopSynchronization)
                {
                    _agent.StopSynchronization();
                    return;
                }
                // 失效声明的终态拒绝只隔离该声明，绝不顺带隔离正常资源。
                bool invalidationOnly = invalidation is not null && !ex.Retryable && !ex.MayHaveSucceeded
                    && !ex.RequiresExplicitDecision && !ex.RetryDelayExceedsLimit
                    && ex.StatusCode is { } status and >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError;
                if (invalidationOnly)
                {
                    _store.QuarantineProductCombatInvalidation(invalidation!.OperationId,
                        "SERVER_REJECTED_" + (int)ex.StatusCode!.Value);
                    unavailable = 0;
                    _message = "一条归属失效声明被服务端拒绝，原请求已隔离；本机失效限制保留，其他合法项目继续同步。";
                    continue;
                }
                bool terminalDeletion = ex.CombatDeleted || ex.CombatIdentityInvalidated;
                string identityReason = ex.CombatIdentityInvalidated
                    ? "PRODUCT_COMBAT_IDENTITY_INVALIDATED" : "PRODUCT_SCOPE_CHANGED";
                // Applies only when the current pass holds a combat report or a hit set; a
                // deletion error during a resource batch falls through to the generic handling.
                if (terminalDeletion && (combat is not null || hitSet is not null))
                {
                    // 已删除或身份已失效的战斗只把该战报或明细标为终态，绝不扩大到同账户资源。
                    try
                    {
                        // The hit set is checked first, and each write first asks whether that
                        // combat may still be synchronized, so a locally stopped combat keeps its
                        // state.
                        if (hitSet is not null && _store.CanSynchronizeProductCombat(hitSet.Request.ReportOperationId))
                            _store.SetProductCombatHitDeliveryState(hitSet.Request.ReportOperationId,
                                hitSet.Request.ManifestSha256, ProductCombatQueueState.QUARANTINED, identityReason);
                        else if (combat is not null && _store.CanSynchronizeProductCombat(combat.Package.Request.OperationId))
                            _store.SetProductCombatState(combat.Package.Request.OperationId, combat.Package.Request.Sha256,
                                ProductCombatQueueState.QUARANTINED, identityReason);
                    }
                    catch (ProductCombatSynchronizationStoppedException)
                    {
                        _message = "该战报在核对期间已被本机停止同步，原文保留；继续处理其他合法项目。";
                    }
                    unavailable = 0;
                    continue;
                }
                // Rethrows, ending the loop through finally, in these cases: a definite failure,
                // one that needs an explicit decision, a delay over the limit, or a server
                // Retry-After beyond 15 minutes.
                if (!ex.Retryable && !ex.MayHaveSucceeded || ex.RequiresExplicitDecision
                    || ex.RetryDelayExceedsLimit || ex.RetryAfter > TimeSpan.FromMinutes(15))
                    throw;
                unavailable = Math.Min(unavailable + 1, 12);
                // Rounds up and never goes below 5 seconds; for example, a Retry-After of 7.2
                // seconds gives 8.
                int retrySeconds = (int)Math.Ceiling(Math.Max(5, ex.RetryAfter.TotalSeconds));
                // Only leased resource items are rescheduled; an invalidation, report or hit set
                // stays pending and is read again on a later pass.
                foreach (OutboxItem item in items)
                    _store.Retry(item, "TRANSPORT_UNCONFIRMED", retrySeconds);
                _message = "网络或回执尚未确认，原请求与数据保留并自动退避重试；本机采集和伤害统计继续。";
                // 503 维护等已知时长的结果不能被本机上限覆盖；瞬时无响应只在此退避。
                await _delay(TimeSpan.FromSeconds(Math.Max(retrySeconds, 5 * unavailable)), ct).ConfigureAwait(false);
            }
            // 状态写回被本机停止时保留该战报原文，继续处理其他项目。
            catch (ProductCombatSynchronizationStoppedException)
                when (combat is not null || hitSet is not null)
            {
                // The filter on this catch lets a stop exception from resource handling propagate
                // instead.
                unavailable = 0;
                _message = "该战报在写回前已被本机停止同步，未确认旧回执；继续处理其他合法项目。";
            }
            invalidation = null;
            combat = null;
            hitSet = null;
        }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            try
            {
                // Caller cancellation or disposal alone leaves candidates and captures in place;
                // only a device or statistics stop revokes them.
                if (deviceStopped.IsCancellationRequested || statisticsStopped.IsCancellationRequested)
                {
                    // Captures are stopped even if revoking candidates throws.
                    try { _store.RevokeProductCombatCandidates(); }
                    finally { _store.StopProductCaptures(); }
                }
            }
            finally
            {
                // Runs on every exit path, including exceptions, so leased resource items become
                // available again.
                _store.ReleaseLeasesAfterAuthorizationRevoked(Kind);
            }
        }
    }

    // EXPECTED 仍在等待服务端结论，不写回。
    private bool SaveCombatReceipt(ProductCombatInit request, ProductCombatUploadState state)
    {
        if (state.State == "EXPECTED") return false;
        // A verified report is committed with the server's combat and version ids; the method
        // returns true whenever it wrote a state.
        if (state.State == "VERIFIED")
            _store.SetProductCombatState(
                request.OperationId,
                request.Sha256,
                ProductCombatQueueState.COMMITTED,
                null,
                state.CombatId,
                state.VersionId);
        // 其余状态都是不可再验证的终态。
        else _store.SetProductCombatState(request.OperationId, request.Sha256,
            ProductCombatQueueState.QUARANTINED, state.Reason);
        return true;
    }

    /// <summary>
    /// Only REJECTED is terminal for a whole hit set; any other state returns false and the
    /// delivery stays pending.
    /// </summary>
    private bool RejectHitSet(ProductCombatHitDeliveryItem set, ProductCombatHitSetState state)
    {
        if (state.State != "REJECTED") return false;
        _store.SetProductCombatHitDeliveryState(set.Request.ReportOperationId, set.Request.ManifestSha256,
            ProductCombatQueueState.QUARANTINED, state.Reason);
        return true;
    }

    /// <summary>
    /// Same pattern as SaveCombatReceipt, but for one hit block: VERIFIED commits with hit and
    /// version ids, and any other state except EXPECTED is quarantined with the server's reason.
    /// </summary>
    private bool SaveCombatHitReceipt(
        ProductCombatHitQueueItem item, ProductCombatHitUploadState state)
    {
        if (state.State == "EXPECTED") return false;
        ProductCombatHitInit request = item.Package.Request;
        if (state.State == "VERIFIED")
            _store.SetProductCombatHitState(request.OperationId, request.Sha256,
                ProductCombatQueueState.COMMITTED, hitId: state.HitId, versionId: state.VersionId);
        else _store.SetProductCombatHitState(request.OperationId, request.Sha256,
            ProductCombatQueueState.QUARANTINED, state.Reason);
        return true;
    }

    /// <summary>
    /// Adds a per-report check on top of general authorization, and updates the status message when
    /// this combat's synchronization was stopped locally.
    /// </summary>
    private async Task<bool> CombatAuthorized(Guid reportOperationId, CancellationToken ct)
    {
        if (!await Authorized(ct).ConfigureAwait(false)) return false;
        if (_store.CanSynchronizeProductCombat(reportOperationId)) return true;
        _message = "该战报已停止同步，本机固定数据与失效范围保留；其他合法项目继续处理。";
        return false;
    }

    /// <summary>
    /// Cancellation is checked on both sides of the delegate because it awaits. The result is also
    /// false once the agent's synchronization or statistics authorization has been stopped.
    /// </summary>
    private async Task<bool> Authorized(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        bool current = await _localAuthorization(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (!current) _agent.StopStatisticsSyncAuthorization();
        return current && !_agent.SynchronizationStopped && !_agent.StatisticsSyncAuthorizationStopped;
    }

    /// <summary>
    /// Repeated calls return at once; cancellation happens under the lock, but the wait happens
    /// outside it so that the loop's finally block can run. An exception from the loop surfaces
    /// from this await.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task? running;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _lifetime.Cancel();
            running = _running;
        }
        try
        {
            if (running is not null) await running.ConfigureAwait(false);
        }
        finally
        {
            // Disposed only after the loop has finished, so the linked token source never observes
            // a disposed source.
            _lifetime.Dispose();
        }
    }
}
