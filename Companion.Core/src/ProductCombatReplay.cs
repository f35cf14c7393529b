/*
 * Records describe one chunk of a combat report's hit list and the report bundled with its chunks.
 * Validate on the init record checks the chunk's scope, range, sizes and hashes through
 * ContractJson.Require, and each check fails with its own error code.
 */
using System.Globalization;

namespace Companion.Core;

public sealed record ProductCombatHitInit(Guid OperationId, Guid ReportOperationId, string Generation, Guid CaptureId,
    Guid LocalCharacterId, Guid EncounterId, int Revision, string ReportSha256, int Offset, int Count, int TotalCount,
    long CompressedSize, long UncompressedSize, string Sha256)
{
    public void Validate()
    {
        ProductCaptureAuthorization.ValidateGeneration(Generation);
        // Both operation ids must equal the ids derived from the capture, encounter, revision and
        // offset, so an init whose ids disagree with its own fields fails.
        ContractJson.Require(CaptureId != Guid.Empty && LocalCharacterId != Guid.Empty && EncounterId != Guid.Empty
            && Revision > 0
            && ReportOperationId == TaskEngine.StableId(CaptureId, "combat:" + EncounterId.ToString("D") + ":" + Revision.ToString(CultureInfo.InvariantCulture))
            && OperationId == TaskEngine.StableId(ReportOperationId, "hits:" + Offset.ToString(CultureInfo.InvariantCulture)),
            "PRODUCT_HIT_SCOPE");
        // Chunks start on chunk boundaries and only the last may be short; with a chunk size of
        // 500 and 1200 hits, offset 1000 needs count 200.
        ContractJson.Require(TotalCount is >= 0 and <= 200000
            && Offset >= 0 && Offset % ProductCombatHitPackage.MaximumHitsPerChunk == 0
            && (TotalCount == 0 ? Offset == 0 && Count == 0 : Offset < TotalCount && Count == Math.Min(ProductCombatHitPackage.MaximumHitsPerChunk, TotalCount - Offset)),
            "PRODUCT_HIT_RANGE");
        ContractJson.Require(CompressedSize is > 0 and <= 2162688L
            && UncompressedSize is > 0 and <= 2097152L, "PRODUCT_HIT_SIZE");
        // Null fails the Length pattern; uppercase hex fails too.
        foreach (var hash in new[] { ReportSha256, Sha256 })
            ContractJson.Require(hash is { Length: 64 } && hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'),
                "PRODUCT_HIT_HASH");
    }
}

public sealed record ProductCombatHitBody(string SchemaVersion, Guid ReportOperationId, string Generation, Guid CaptureId,
    Guid LocalCharacterId, Guid EncounterId, int Revision, string ReportSha256, int TotalCount,
    int Offset, ProductCombatHit[] Hits);

public sealed record ProductCombatBundle(ProductCombatPackage Report, IReadOnlyList<ProductCombatHitPackage> HitChunks);
