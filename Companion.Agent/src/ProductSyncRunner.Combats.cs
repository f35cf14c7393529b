using Companion.Core;

namespace Companion.Agent;

public sealed partial class ProductSyncRunner
{
    /// <summary>
    /// Sends one combat report: inline when the cloud offers the inline schema, otherwise under a
    /// grant to the object store, then confirmed by the version it created. The cloud's answer is
    /// written back; an expected answer leaves the report pending.
    /// </summary>
    private async Task SyncCombat(ProductCombatQueueItem combat, bool inlineAvailable, CancellationToken ct)
    {
        ProductCombatInit request = combat.Package.Request;
        if (!await CombatAuthorized(request.OperationId, ct).ConfigureAwait(false)) return;
        ProductCombatUploadState state;
        if (inlineAvailable)
            state = await _agent.SyncProductCombatInlineAsync(combat.Package, ct).ConfigureAwait(false);
        else
        {
            UploadAuthorization grant = await _agent.AuthorizeProductCombatAsync(request, combat.GrantAttempt, ct).ConfigureAwait(false);
            // A grant about to expire is not used; the next attempt number asks for a fresh one.
            if (grant.ExpiresAtUtc <= _clock.UtcNow.AddSeconds(30))
            {
                _store.AdvanceProductCombatGrant(request.OperationId, request.Sha256, combat.GrantAttempt);
                return;
            }
            if (!await CombatAuthorized(request.OperationId, ct).ConfigureAwait(false)) return;
            ObjectPutReceipt receipt = await _objects.PutCombatAsync(grant, grant.UploadJobId, combat.Package, _agent.SynchronizationStoppedToken, ct).ConfigureAwait(false);
            Guard.Text(receipt.VersionId, 512, "对象存储未返回战报版本");
            if (!await CombatAuthorized(request.OperationId, ct).ConfigureAwait(false)) return;
            state = await _agent.ConfirmProductCombatAsync(request, grant.UploadJobId, receipt.VersionId, ct).ConfigureAwait(false);
        }
        if (!await CombatAuthorized(request.OperationId, ct).ConfigureAwait(false)) return;
        _message = SaveCombatReceipt(request, state) ? "战报已取得云端核对结论。" : "战报已发送，等待云端核对。";
    }

    /// <summary>
    /// Sends a confirmed report's hit set: the manifest is declared, then at most eight pending
    /// chunks go inline or through the object store, each written back by its own receipt. Once
    /// none is pending the whole set is confirmed on its own.
    /// </summary>
    private async Task SyncCombatHits(ProductCombatHitDeliveryItem set, bool inlineAvailable, CancellationToken ct)
    {
        Guid report = set.Request.ReportOperationId;
        if (!await CombatAuthorized(report, ct).ConfigureAwait(false)) return;
        if (RejectHitSet(set, await _agent.SyncProductCombatHitSetAsync(set, ct).ConfigureAwait(false))) return;
        foreach (ProductCombatHitQueueItem item in _store.ReadPendingProductCombatHits(8, report))
        {
            if (!await CombatAuthorized(report, ct).ConfigureAwait(false)) return;
            ProductCombatHitInit request = item.Package.Request;
            ProductCombatHitUploadState state;
            if (inlineAvailable)
                state = await _agent.SyncProductCombatHitInlineAsync(item.CombatId, item.Package, ct).ConfigureAwait(false);
            else
            {
                // A receipt locked before a crash is confirmed again without a second PUT.
                if (item.HitId is not { } hitId || item.VersionId is not { } versionId)
                {
                    UploadAuthorization grant = await _agent.AuthorizeProductCombatHitAsync(item.CombatId, request, item.GrantAttempt, ct).ConfigureAwait(false);
                    if (grant.ExpiresAtUtc <= _clock.UtcNow.AddSeconds(30))
                    {
                        _store.AdvanceProductCombatHitGrant(request.OperationId, request.Sha256, item.GrantAttempt);
                        return;
                    }
                    if (!await CombatAuthorized(report, ct).ConfigureAwait(false)) return;
                    ObjectPutReceipt receipt = await _objects.PutCombatHitAsync(grant, item.CombatId, grant.ArtifactId, item.Package,
                        _agent.SynchronizationStoppedToken, ct).ConfigureAwait(false);
                    Guard.Text(receipt.VersionId, 512, "对象存储未返回命中块版本");
                    _store.LockProductCombatHitReceipt(request.OperationId, request.Sha256, grant.ArtifactId, receipt.VersionId);
                    (hitId, versionId) = (grant.ArtifactId, receipt.VersionId);
                }
                if (!await CombatAuthorized(report, ct).ConfigureAwait(false)) return;
                state = await _agent.ConfirmProductCombatHitAsync(item.CombatId, request, hitId, versionId, ct).ConfigureAwait(false);
            }
            if (!await CombatAuthorized(report, ct).ConfigureAwait(false)) return;
            // A rejected chunk quarantines the whole set, so the rest of this round is not sent.
            if (SaveCombatHitReceipt(item, state) && state.State != "VERIFIED") return;
        }
        if (_store.ReadPendingProductCombatHits(1, report).Count > 0) return;
        if (!await CombatAuthorized(report, ct).ConfigureAwait(false)) return;
        ProductCombatHitSetState confirmed = await _agent.SyncProductCombatHitSetAsync(set, ct).ConfigureAwait(false);
        if (RejectHitSet(set, confirmed) || confirmed.State != "VERIFIED") return;
        _store.SetProductCombatHitDeliveryState(report, set.Request.ManifestSha256, ProductCombatQueueState.COMMITTED);
        _message = "命中明细整组已取得云端核对回执。";
    }
}
