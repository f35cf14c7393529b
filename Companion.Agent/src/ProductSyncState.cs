/*
 * Immutable record of a schema version, generation, and item and batch-byte limits.
 */
namespace Companion.Agent;

public sealed record ProductSyncState(
    string SchemaVersion,
    string Generation,
    int MaxItems,
    int MaxBatchBytes);
