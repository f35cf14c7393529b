/*
 * Immutable records describe a combat encounter: its context, capture quality, per-participant
 * damage with skill breakdowns, and time buckets tied to participants through ParticipantId.
 */
namespace Companion.Core;

public sealed record CombatContext(
    string DungeonKey,
    string BossKey,
    string DifficultyKey,
    Guid SceneEpochId);

public sealed record CombatQuality(
    string Coverage,
    int CaptureGaps,
    bool DuplicateUncertain,
    string[] Flags);

public sealed record CombatSkill(
    string SkillId,
    string GroupId,
    string TotalDamage,
    string HitCount,
    string CriticalCount,
    string CriticalDenominator);

/// <summary>
/// Record equality compares the Skills array by reference, so two participants whose skills match
/// but sit in separate arrays are unequal.
/// </summary>
public sealed record CombatParticipant(
    string ParticipantId,
    bool IsSelf,
    Guid? CharacterId,
    string DisplayLabel,
    string JobCode,
    string TotalDamage,
    long ObservedDurationMs,
    CombatSkill[] Skills);

public sealed record CombatBucket(
    string ParticipantId,
    long OffsetMs,
    long WidthMs,
    string Damage,
    long CoveredMs);
