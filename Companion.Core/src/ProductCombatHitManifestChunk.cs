/*
 * Immutable value record locating one chunk by operation, offset and count, with compressed and
 * uncompressed sizes and a Sha256 string.
 */
namespace Companion.Core;

public sealed record class ProductCombatHitManifestChunk(Guid OperationId, int Offset, int Count, long CompressedSize, long UncompressedSize, string Sha256);
