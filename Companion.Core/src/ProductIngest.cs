/*
 * Describes the metadata that opens a combat package upload, whose Validate checks generation,
 * identifiers, revision chain, sizes and hash, plus a record for a batch outcome.
 */
namespace Companion.Core;
public sealed record ProductCombatInit(
    Guid OperationId,
    string Generation,
    Guid CaptureId,
    Guid LocalCharacterId,
    Guid EncounterId,
    int Revision,
    int? SupersedesRevision,
    long CompressedSize,
    long UncompressedSize,
    string Sha256
 )
 {
    /// <summary>
    /// Checks run in a fixed order, generation first, each passing a condition and an error code to
    /// ContractJson.Require.
    /// </summary>
    public void Validate() {
        ProductCaptureAuthorization.ValidateGeneration(
            Generation);
        // SupersedesRevision may be null, or positive and below Revision: with Revision 3, values
        // 1 and 2 pass but 0 and 3 fail.
        ContractJson.Require(
            OperationId != Guid.Empty
            && CaptureId != Guid.Empty
            && LocalCharacterId != Guid.Empty
            && EncounterId != Guid.Empty
            && Revision > 0
            && (SupersedesRevision is null
            || SupersedesRevision is > 0
            && SupersedesRevision < Revision),
            "PRODUCT_COMBAT_SCOPE");
        // Compressed limit is 2 MiB plus 64 KiB, above the 2 MiB uncompressed limit.
        ContractJson.Require(
            CompressedSize > 0
            && CompressedSize <= ProductCombatPackage.MaximumCompressedBytes
            && UncompressedSize > 0
            && UncompressedSize <= ProductCombatPackage.MaximumUncompressedBytes,
            "PRODUCT_COMBAT_SIZE");
        // Only exactly 64 lowercase hex characters pass, so an uppercase digest fails.
        ContractJson.Require(
            Sha256 is not null
            && Sha256.Length == 64
            && Sha256.All(
                static c => c is >= '0' and <= '9'
                    or >= 'a' and <= 'f'),
            "PRODUCT_COMBAT_HASH");
    }
}
public sealed record ProductCombatBatchResult(
    int AcceptedCount,
    int UnconfirmedCount,
    bool AlreadyReleased);
