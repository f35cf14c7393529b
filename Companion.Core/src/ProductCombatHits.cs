/*
 * Describes and validates the manifest for one report's combat hits, which are sent as chunks.
 * Validate checks the header fields and then walks the chunks in order, checking each one through
 * ProductCombatHitInit with the set's shared fields. It then checks the totals, the size caps and
 * the manifest hash against ManifestHash.
 */
using System.Globalization;
using System.Text;

namespace Companion.Core;

public sealed record ProductCombatHitSetInit(
  string SchemaVersion,
  Guid OperationId,
  Guid ReportOperationId,
  string Generation,
  Guid CaptureId,
  Guid LocalCharacterId,
  Guid EncounterId,
  int Revision,
  string ReportVersionId,
  string ReportSha256,
  int TotalCount,
  string ManifestSha256,
  ProductCombatHitManifestChunk[] Chunks)
{
    public const string Version = "a2.combat-hit-set/1";
    public const int MaximumManifestBytes = 512 * 1024;
    public const long MaximumSetBytes = 128L * 1024 * 1024;

    /// <summary>
    /// Writes one line per chunk, with its fields joined by "|" in invariant culture and ended by
    /// "\n", then hashes the joined lines, so reordering the chunks changes the hash.
    /// </summary>
    public static string ManifestHash(IEnumerable<ProductCombatHitManifestChunk> chunks) =>
        ContractJson.Hash(string.Concat(chunks.Select(x => string.Join("|", new[] { x.OperationId.ToString("D"), x.Offset.ToString(CultureInfo.InvariantCulture), x.Count.ToString(CultureInfo.InvariantCulture), x.CompressedSize.ToString(CultureInfo.InvariantCulture), x.UncompressedSize.ToString(CultureInfo.InvariantCulture), x.Sha256 }) + "\n")));

    public void Validate()
    {
        ProductCaptureAuthorization.ValidateGeneration(Generation);
        // The upper bound on the number of chunks is the ceiling of 200000 divided by
        // MaximumHitsPerChunk, which matches the TotalCount limit on the same line.
        ContractJson.Require(SchemaVersion == Version && OperationId == TaskEngine.StableId(ReportOperationId, "hits-manifest") && Chunks is { Length: > 0 and <= (200000 + ProductCombatHitPackage.MaximumHitsPerChunk - 1) / ProductCombatHitPackage.MaximumHitsPerChunk } && TotalCount is >= 0 and <= 200000, "PRODUCT_HIT_MANIFEST_SCOPE");
        ContractJson.Require(!string.IsNullOrWhiteSpace(ReportVersionId) && ReportVersionId.Length <= 512 && !string.Equals(ReportVersionId, "null", StringComparison.OrdinalIgnoreCase) && !ReportVersionId.Any(char.IsControl), "PRODUCT_HIT_MANIFEST_VERSION");
        var offset = 0;
        long compressedSize = 0, uncompressedSize = 0;
        foreach (var chunk in Chunks)
        {
            // Chunks must tile the hit range with no gap or overlap, each starting where the
            // previous one ended, beginning at 0.
            ContractJson.Require(chunk is not null && chunk.Offset == offset, "PRODUCT_HIT_MANIFEST_ORDER");
            new ProductCombatHitInit(chunk.OperationId, ReportOperationId, Generation, CaptureId, LocalCharacterId, EncounterId, Revision, ReportSha256, chunk.Offset, chunk.Count, TotalCount, chunk.CompressedSize, chunk.UncompressedSize, chunk.Sha256).Validate();
            offset += chunk.Count; compressedSize += chunk.CompressedSize; uncompressedSize += chunk.UncompressedSize;
        }
        // Math.Max(1, …) means an empty set, where TotalCount is 0, still needs exactly one chunk.
        // The byte-size check serializes the whole record, so it runs last, after the cheaper
        // checks.
        ContractJson.Require(offset == TotalCount && Chunks.Length == Math.Max(1, (TotalCount + ProductCombatHitPackage.MaximumHitsPerChunk - 1) / ProductCombatHitPackage.MaximumHitsPerChunk) && compressedSize <= MaximumSetBytes && uncompressedSize <= MaximumSetBytes && ManifestSha256 == ManifestHash(Chunks) && Encoding.UTF8.GetByteCount(ContractJson.Serialize(this)) <= MaximumManifestBytes, "PRODUCT_HIT_MANIFEST_CONTENT");
    }
}

public sealed record ProductCombatHitDeliveryItem(Guid CombatId, ProductCombatHitSetInit Request, string FixedRequestJson, string RequestHash);
public sealed record ProductCombatHitQueueItem(ProductCombatHitPackage Package, Guid CombatId, string ReportVersionId, ProductCombatQueueState State, string LastReason, int GrantAttempt, Guid? HitId, string? VersionId);

public sealed class ProductCombatSynchronizationStoppedException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so callers catching that base type also catch this
    /// stop.
    /// </summary>
    public ProductCombatSynchronizationStoppedException()
        : base("战报同步许可已停止、归属已失效或本机降级尚未保存，已停止该次同步。")
    {
    }
}
