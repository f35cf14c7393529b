/*
 * Immutable value records that pair a combat report with its hits and mark covered or missing
 * evidence spans.
 */
namespace Companion.Core;

public sealed record CombatHitSnapshot(
    CombatReport Report,
    CombatHitDetail[] Hits);

public sealed record CombatCoverageWindow(
    Guid EvidenceId,
    long StartOffsetMs,
    long EndOffsetMs);

/// <summary>
/// Unlike coverage windows, either offset here may be null.
/// </summary>
public sealed record CombatCaptureGap(
    Guid EvidenceId,
    long? StartOffsetMs,
    long? EndOffsetMs,
    string Reason);
