// Stand-in: product statistics as the cloud keeps them, in memory: observations by item, combat
// reports and hit chunks with their verified digests, hit sets, and ownership invalidations.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Companion.Agent;
using Companion.Core;
using Microsoft.AspNetCore.Http;

namespace CompanionCloud;

public sealed partial class CloudState
{
    private readonly Dictionary<Guid, ProductSyncItem> _items = [];
    private readonly Dictionary<Guid, ProductCombatInvalidation> _invalidations = [];
    private readonly Dictionary<Guid, Combat> _combats = [];
    private readonly Dictionary<Guid, Hit> _hits = [];
    private readonly Dictionary<Guid, ProductCombatHitSetInit> _hitSets = [];

    public int ProductItemCount { get { lock (_gate) return _items.Count; } }
    public int VerifiedCombatCount { get { lock (_gate) return _combats.Values.Count(x => x.State?.State == "VERIFIED"); } }
    public int VerifiedHitCount { get { lock (_gate) return _hits.Values.Count(x => x.State?.State == "VERIFIED"); } }
    public int InvalidationCount { get { lock (_gate) return _invalidations.Count; } }

    /// <summary>
    /// A receipt per item: a repeat of the same payload is a duplicate, another payload under a
    /// known id is quarantined, and a payload that fails the contract or names another generation
    /// is finally rejected.
    /// </summary>
    internal IResult ProductEvents(byte[] body)
    {
        if (Statistics() is { } denied) return denied;
        if (Read<ProductSyncBatch>(body) is not { SchemaVersion: "a2.product-sync/1", Items.Length: > 0 and <= 200 } batch) return Invalid();
        return CloudStub.Json(new ProductSyncReceipts("a2.product-sync/1", [.. batch.Items.Select(item =>
        {
            if (_items.TryGetValue(item.ItemId, out var held))
                return held.PayloadHash == item.PayloadHash ? new SyncReceipt(item.ItemId, item.PayloadHash, SyncOutcome.DUPLICATE)
                    : new SyncReceipt(item.ItemId, item.PayloadHash, SyncOutcome.QUARANTINED, "PRODUCT_ITEM_CONFLICT");
            ProductObservationPayload? payload = null;
            try { payload = ContractJson.Deserialize<ProductObservationPayload>(item.PayloadJson, 524_288); payload.Validate(); }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or ArgumentException) { payload = null; }
            if (ContractJson.Hash(item.PayloadJson) != item.PayloadHash || payload is null || payload.Observation.EventId != item.ItemId)
                return new SyncReceipt(item.ItemId, item.PayloadHash, SyncOutcome.FINAL_REJECTED, "PRODUCT_ITEM_INVALID");
            if (payload.Generation != Generation) return new SyncReceipt(item.ItemId, item.PayloadHash, SyncOutcome.FINAL_REJECTED, "PRODUCT_GENERATION_CHANGED");
            _items[item.ItemId] = item;
            return new SyncReceipt(item.ItemId, item.PayloadHash, SyncOutcome.APPLIED);
        })]));
    }

    internal IResult InvalidateCombat(byte[] body)
    {
        if (Statistics() is { } denied) return denied;
        if (Read<ProductCombatInvalidation>(body) is not { } invalidation || !Valid(invalidation.Validate)) return Invalid();
        if (invalidation.Generation != Generation) return CloudStub.Error(StatusCodes.Status409Conflict, "PRODUCT_GENERATION_CHANGED", "产品统计版本已更新。");
        if (_invalidations.TryGetValue(invalidation.OperationId, out var held) && held != invalidation)
            return CloudStub.Error(StatusCodes.Status409Conflict, "INVALIDATION_CONFLICT", "同一声明对应不同内容。");
        _invalidations[invalidation.OperationId] = invalidation;
        foreach (var combat in _combats.Values.Where(x => x.Request.CaptureId == invalidation.CaptureId && x.Request.EncounterId == invalidation.EncounterId
            && x.Request.Generation == invalidation.Generation && x.Request.Revision <= invalidation.ThroughRevision))
            combat.Withdrawn = true;
        return CloudStub.Json(new ProductCombatInvalidationReceipt(invalidation.OperationId, invalidation.Generation, invalidation.CaptureId,
            invalidation.EncounterId, invalidation.ThroughRevision, invalidation.Reason, "APPLIED"));
    }

    internal IResult CombatInline(byte[] body)
    {
        if (Statistics() is { } denied) return denied;
        if (!InlineCombats) return CloudStub.Error(StatusCodes.Status404NotFound, "INLINE_SCHEMA_UNAVAILABLE", "未开放内嵌战报。");
        if (Read<ProductInlineObject<ProductCombatInit>>(body) is not { } inline || CombatOf(inline.Request) is not { } combat) return Invalid();
        return CloudStub.Json(combat.Verify(Decode(inline.Compressed), "sha256:" + inline.Request.Sha256, "INLINE", Generation));
    }

    internal IResult CombatGrant(byte[] body, string host)
    {
        if (Statistics() is { } denied) return denied;
        if (Read<ProductObjectGrantRequest<ProductCombatInit>>(body) is not { } grant || CombatOf(grant.Request) is not { } combat) return Invalid();
        return Grant(host, combat.Id, combat.Id, $"aion2-companion/reports/{combat.Id:D}/report", grant.Request.CompressedSize, grant.Request.Sha256);
    }

    internal IResult CombatConfirm(Guid combatId, byte[] body)
    {
        if (Statistics() is { } denied) return denied;
        if (Read<ProductObjectConfirmation>(body) is not { } confirmation || !_combats.TryGetValue(confirmation.OperationId, out var combat) || combat.Id != combatId
            || confirmation.Sha256 != combat.Request.Sha256) return Invalid();
        var stored = Version($"aion2-companion/reports/{combat.Id:D}/report", confirmation.VersionId);
        return CloudStub.Json(stored is null ? combat.Expected() : combat.Verify(stored, confirmation.VersionId, "COS", Generation));
    }

    /// <summary>
    /// Keeps the first manifest of a verified report; the set is VERIFIED once every chunk it lists
    /// is verified, EXPECTED before.
    /// </summary>
    internal IResult HitSet(Guid combatId, byte[] body)
    {
        if (Statistics() is { } denied) return denied;
        if (Read<ProductCombatHitSetInit>(body) is not { } set || !Valid(set.Validate)) return Invalid();
        var combat = _combats.Values.SingleOrDefault(x => x.Id == combatId);
        string? reason = combat?.State is not { State: "VERIFIED" } parent || combat.Withdrawn ? "PRODUCT_COMBAT_NOT_VERIFIED"
            : parent.VersionId != set.ReportVersionId || parent.Sha256 != set.ReportSha256 || combat.Request.OperationId != set.ReportOperationId ? "PRODUCT_HIT_REPORT_MISMATCH"
            : _hitSets.TryGetValue(combatId, out var held) && ContractJson.Serialize(held) != ContractJson.Serialize(set) ? "PRODUCT_HIT_SET_CONFLICT" : null;
        if (reason is null) _hitSets[combatId] = set;
        var verified = reason is null && set.Chunks.All(chunk => _hits.TryGetValue(chunk.OperationId, out var hit) && hit.State?.State == "VERIFIED" && hit.Request.Sha256 == chunk.Sha256);
        return CloudStub.Json(new ProductCombatHitSetState(combatId, reason is not null ? "REJECTED" : verified ? "VERIFIED" : "EXPECTED", set.Generation, set.EncounterId,
            set.Revision, set.ReportVersionId, set.ReportSha256, set.TotalCount, set.Chunks.Length, set.ManifestSha256, reason, verified ? DateTimeOffset.UtcNow : null));
    }

    internal IResult HitInline(Guid combatId, byte[] body)
    {
        if (Statistics() is { } denied) return denied;
        if (!InlineCombats) return CloudStub.Error(StatusCodes.Status404NotFound, "INLINE_SCHEMA_UNAVAILABLE", "未开放内嵌战报。");
        if (Read<ProductInlineObject<ProductCombatHitInit>>(body) is not { } inline || HitOf(combatId, inline.Request) is not { } hit) return Invalid();
        return CloudStub.Json(hit.Verify(Decode(inline.Compressed), "sha256:" + inline.Request.Sha256, "INLINE"));
    }

    internal IResult HitGrant(Guid combatId, byte[] body, string host)
    {
        if (Statistics() is { } denied) return denied;
        if (Read<ProductObjectGrantRequest<ProductCombatHitInit>>(body) is not { } grant || HitOf(combatId, grant.Request) is not { } hit) return Invalid();
        return Grant(host, combatId, hit.Id, hit.ObjectKey, grant.Request.CompressedSize, grant.Request.Sha256);
    }

    internal IResult HitConfirm(Guid combatId, Guid hitId, byte[] body)
    {
        if (Statistics() is { } denied) return denied;
        if (Read<ProductObjectConfirmation>(body) is not { } confirmation || !_hits.TryGetValue(confirmation.OperationId, out var hit) || hit.Id != hitId
            || hit.Combat.Id != combatId || confirmation.Sha256 != hit.Request.Sha256) return Invalid();
        var stored = Version(hit.ObjectKey, confirmation.VersionId);
        return CloudStub.Json(stored is null ? hit.Expected() : hit.Verify(stored, confirmation.VersionId, "COS"));
    }

    /// <summary>One combat id per report operation; a report of another generation is not taken.</summary>
    private Combat? CombatOf(ProductCombatInit request)
    {
        if (!Valid(request.Validate) || request.Generation != Generation) return null;
        if (_combats.TryGetValue(request.OperationId, out var held)) return held.Request == request ? held : null;
        return _combats[request.OperationId] = new Combat(Guid.NewGuid(), request);
    }

    /// <summary>A chunk belongs to a verified report of the same identity; one hit id per chunk operation.</summary>
    private Hit? HitOf(Guid combatId, ProductCombatHitInit request)
    {
        var combat = _combats.Values.SingleOrDefault(x => x.Id == combatId);
        if (!Valid(request.Validate) || combat?.State is not { State: "VERIFIED" } || combat.Withdrawn || request.ReportOperationId != combat.Request.OperationId
            || request.ReportSha256 != combat.Request.Sha256 || request.LocalCharacterId != combat.Request.LocalCharacterId) return null;
        if (_hits.TryGetValue(request.OperationId, out var held)) return held.Request == request ? held : null;
        var id = Guid.NewGuid();
        return _hits[request.OperationId] = new Hit(id, combat, request, $"aion2-companion/reports/{combatId:D}/hits/{id:D}");
    }

    /// <summary>
    /// A grant to PUT one object under the object store on this host, for fifteen minutes; the
    /// store holds a PUT of that object to the headers the grant signs.
    /// </summary>
    private IResult Grant(string host, Guid job, Guid artifact, string key, long size, string sha256) => CloudStub.Json(new UploadAuthorization(job, artifact, key,
        $"https://{host}/{key}", "PUT", _signed[key] = new Dictionary<string, string>
        {
            ["Content-Length"] = size.ToString(CultureInfo.InvariantCulture), ["Content-Type"] = "application/octet-stream",
            ["x-amz-content-sha256"] = sha256, ["x-amz-checksum-sha256"] = Convert.ToBase64String(Convert.FromHexString(sha256)),
        }, DateTimeOffset.UtcNow.AddMinutes(15), "VERSIONED"));

    private byte[]? Version(string key, string versionId) =>
        _objects.TryGetValue(key, out var versions) ? versions.SingleOrDefault(x => x.VersionId == versionId)?.Bytes : null;

    private IResult? Statistics() => StatisticsAuthorized ? null : CloudStub.Error(StatusCodes.Status403Forbidden, "STATISTICS_SYNC_NOT_AUTHORIZED", "统计同步未授权。");

    private static bool Valid(Action validate)
    {
        try { validate(); return true; }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or ArgumentException) { return false; }
    }

    private static byte[]? Decode(string? base64)
    {
        try { return base64 is null ? null : Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
    }

    private sealed class Combat(Guid id, ProductCombatInit request)
    {
        public Guid Id { get; } = id;
        public ProductCombatInit Request { get; } = request;
        public ProductCombatUploadState? State { get; private set; }
        public bool Withdrawn { get; set; }

        public ProductCombatUploadState Expected() => State ?? Answer("EXPECTED", null, null, null);

        /// <summary>The report must decode from the bytes exactly as its request describes it.</summary>
        public ProductCombatUploadState Verify(byte[]? bytes, string version, string storage, string generation)
        {
            if (State is { State: "VERIFIED" or "REJECTED" } kept) return kept;
            var valid = bytes is not null && Valid(() => ProductCombatPackage.Restore(Request, bytes));
            return State = Withdrawn ? Answer("REJECTED", null, "PRODUCT_COMBAT_IDENTITY_INVALIDATED", storage)
                : Request.Generation != generation ? Answer("REJECTED", null, "PRODUCT_GENERATION_CHANGED", storage)
                : valid ? Answer("VERIFIED", version, null, storage) : Answer("REJECTED", null, "PRODUCT_COMBAT_DIGEST_MISMATCH", storage);
        }

        private ProductCombatUploadState Answer(string state, string? version, string? reason, string? storage) => new(Id, state, Request.Generation, Request.EncounterId,
            Request.Revision, Request.SupersedesRevision, Request.Sha256, version, reason, state == "VERIFIED" ? DateTimeOffset.UtcNow : null, storage);
    }

    private sealed class Hit(Guid id, Combat combat, ProductCombatHitInit request, string objectKey)
    {
        public Guid Id { get; } = id;
        public Combat Combat { get; } = combat;
        public ProductCombatHitInit Request { get; } = request;
        public string ObjectKey { get; } = objectKey;
        public ProductCombatHitUploadState? State { get; private set; }

        public ProductCombatHitUploadState Expected() => State ?? Answer("EXPECTED", null!, null!, null);

        public ProductCombatHitUploadState Verify(byte[]? bytes, string version, string storage)
        {
            if (State is { State: "VERIFIED" or "REJECTED" } kept) return kept;
            var valid = bytes is not null && Valid(() => ProductCombatHitPackage.Restore(Request, bytes));
            return State = valid ? Answer("VERIFIED", version, null!, storage) : Answer("REJECTED", null!, "PRODUCT_HIT_DIGEST_MISMATCH", storage);
        }

        private ProductCombatHitUploadState Answer(string state, string version, string reason, string? storage) => new(Id, Combat.Id, state, Request.Generation,
            Request.EncounterId, Request.Revision, Combat.State?.VersionId ?? "", Request.ReportSha256, "", Request.Offset, Request.Count, Request.TotalCount,
            Request.Sha256, version, reason, state == "VERIFIED" ? DateTimeOffset.UtcNow : null, storage);
    }
}
