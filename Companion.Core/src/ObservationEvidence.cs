/*
 * Declares four immutable positional records holding observed facts about a character's identity,
 * a boss encounter, a dungeon session and one combat hit. They compare by value, and damage
 * amounts and sequence bounds are stored as strings, not numbers.
 */
namespace Companion.Core;

public sealed record IdentityEvidence(
    Guid CharacterId,
    string Region,
    string Server,
    string StableGameId,
    string DisplayName,
    string ActorId,
    bool IsCurrentPlayer,
    bool SessionEvidenceConfirmed,
    string ValidFromSequence,
    string ValidThroughSequence);

public sealed record EncounterEvidence(
    Guid EncounterId,
    string BossKey,
    string DungeonKey,
    bool StartedFromFirstDamage,
    string TotalDamage,
    bool TerminationObserved,
    string Result,
    bool CoverageComplete);

public sealed record DungeonEvidence(
    Guid DungeonSessionId,
    string DungeonKey,
    string DifficultyKey,
    bool Entered,
    bool PartyObserved,
    bool TerminationObserved,
    string TerminationReason);

/// <summary>
/// IsCritical is nullable, so a hit can carry no criticality value at all instead of true or false.
/// </summary>
public sealed record ProductCombatHit(
    long OffsetMs,
    string ParticipantId,
    string SkillId,
    string SkillGroupId,
    string Damage,
    bool CountsAsHit,
    bool? IsCritical,
    bool IsSummon);
