/*
 * Declares immutable positional records for a combat encounter: its start and end, damage events
 * with their attribution, and per-hit details; being records, they compare by value.
 */
namespace Companion.Core;

/// <summary>
/// Pairs the end time with flags for whether the end, duration and result evidence were observed;
/// ObservedDurationMs defaults to null when not given.
/// </summary>
public sealed record CombatEncounterEnd(
    DateTimeOffset EndedAtUtc,
    bool EndObserved,
    bool DurationConfirmed,
    string Result,
    bool ResultEvidenceConfirmed,
    long? ObservedDurationMs = null);

public sealed record CombatAttribution(
    Guid EvidenceId,
    string ParticipantId,
    bool IsSelf,
    Guid? CharacterId,
    string DisplayLabel,
    string JobCode);

/// <summary>
/// Each event embeds its CombatAttribution, and IsCritical is nullable, so criticality can stay
/// unknown.
/// </summary>
public sealed record CombatDamageObservation(
    Guid EventId,
    long OffsetMs,
    string ActorId,
    string SkillId,
    string SkillGroupId,
    ulong Damage,
    bool CountsAsHit,
    bool? IsCritical,
    bool IsSummon,
    CombatAttribution Attribution);

/// <summary>
/// Damage is held as text here, unlike the ulong in CombatDamageObservation.
/// </summary>
public sealed record CombatHitDetail(
    Guid EventId,
    long OffsetMs,
    string ParticipantId,
    string SkillId,
    string SkillGroupId,
    string Damage,
    bool CountsAsHit,
    bool? IsCritical,
    bool IsSummon);

/// <summary>
/// How an encounter began: whether its start and context were observed, and whether duplicate
/// delivery could not be ruled out.
/// </summary>
public sealed record CombatEncounterStart(
    Guid EncounterId,
    DateTimeOffset StartedAtUtc,
    CombatContext Context,
    bool ContextConfirmed,
    bool StartObserved,
    bool DuplicateUncertain,
    string ParserVersion,
    string ProfileId,
    bool Synthetic);
