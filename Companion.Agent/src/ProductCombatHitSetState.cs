/*
 * Immutable record holding a combat hit set's state, identifiers, report and manifest hashes,
 * counts and verification time for JSON serialization.
 */
using System.Text.Json.Serialization;

namespace Companion.Agent;

/// <summary>
/// StorageKind defaults to null and is omitted from serialized JSON when null.
/// </summary>
public sealed record ProductCombatHitSetState(
    Guid CombatId,
    string State,
    string Generation,
    Guid EncounterId,
    int Revision,
    string? ReportVersionId,
    string? ReportSha256,
    int TotalCount,
    int ChunkCount,
    string? ManifestSha256,
    string? Reason,
    DateTimeOffset? VerifiedAtUtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? StorageKind = null);
