namespace Companion.Agent;

/// <summary>The cloud's receipt for one registered artifact object.</summary>
public sealed record ArtifactReceipt(Guid ReceiptId, Guid ArtifactId, string Status, string Sha256Claimed, string? Sha256Verified, string? PinnedVersionId);
