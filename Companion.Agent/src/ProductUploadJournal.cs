/*
 * Holds two immutable upload-state records serialized with System.Text.Json. Both leave
 * StorageKind out of written JSON when it is null, and JSON without that field reads back as null
 * through the parameter default.
 */
using System.Text.Json.Serialization;

namespace Companion.Agent;

/// <summary>
/// Offset, Count and TotalCount place this item within a larger sequence. Unlike the combat record,
/// its hash, version and reason fields are non-nullable.
/// </summary>
public sealed record ProductCombatHitUploadState(
    Guid HitId,
    Guid CombatId,
    string State,
    string Generation,
    Guid EncounterId,
    int Revision,
    string ReportVersionId,
    string ReportSha256,
    string ManifestSha256,
    int Offset,
    int Count,
    int TotalCount,
    string Sha256,
    string VersionId,
    string Reason,
    DateTimeOffset? VerifiedAtUtc,
    // Mirrors ProductCombatUploadState.StorageKind.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? StorageKind = null);

/// <summary>
/// SupersedesRevision, Sha256, VersionId and Reason are nullable here, so they may be absent.
/// </summary>
public sealed record ProductCombatUploadState(
    Guid CombatId,
    string State,
    string Generation,
    Guid EncounterId,
    int Revision,
    int? SupersedesRevision,
    string? Sha256,
    string? VersionId,
    string? Reason,
    DateTimeOffset? VerifiedAtUtc,
    // Optional on the wire; omitted when null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? StorageKind = null);
