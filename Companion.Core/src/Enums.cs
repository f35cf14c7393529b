/*
 * Declares the shared vocabularies for event types, ingest and sync outcomes, ownership,
 * resources, and the task lifecycle. It also declares the clock abstraction that TaskEngine reads
 * for wall time, monotonic time and process identity.
 */
namespace Companion.Core;

public enum EventType { IdentityObserved, IdentityBindingConfirmed, ResourceObserved, DungeonContextObserved, EncounterStarted, EncounterEnded, CaptureGap, ParserDiagnostic, StreamClosed, BindingOpened, BindingAborted }
public enum IngestOutcome { APPLIED, DUPLICATE, PENDING, CONFLICT, STALE, RECORDED }
public enum ObservationKind { SNAPSHOT, CHANGE_NOTICE }
public enum OwnershipState { PENDING, CONFIRMED, CONFLICT, NOT_APPLICABLE }
public enum ProductCombatQueueState { PENDING, COMMITTED, QUARANTINED }
public enum QuotaKind { ENTRY, FINAL_BOSS_CLEAR, REWARD_CLAIM, TIME_BUDGET }
public enum ResourceKind { AETHER, QUOTA, TIME_BUDGET, UNKNOWN, SHUGO_KEY }
public enum SyncOutcome { APPLIED, DUPLICATE, QUARANTINED, RETRYABLE_REJECTED, FINAL_REJECTED }
public enum TaskResult { AUTO_OBSERVED, NO_MATCH, INCONCLUSIVE, INTERRUPTED, UNSUPPORTED_ENVIRONMENT }
public enum TaskSignal { IDENTITY, RESOURCE_SNAPSHOT, OWNERSHIP, AETHER_CHANGE, QUOTA_DECREASE, BOSS_CONTEXT, DAMAGE, ENCOUNTER_TERMINATION, DUNGEON_CONTEXT, DUNGEON_TERMINATION, QuotaExhausted, QuotaNonZero }
/// <summary>
/// TaskEngine moves a run forward through these states in declaration order. Any state can jump
/// straight to SEALED, and SEALED is final.
/// </summary>
public enum TaskState { ASSIGNED, PREFLIGHT, ARMED, OBSERVING, POST_ROLL, SEALED }
public enum TaskType { LOGIN_SNAPSHOT, CHARACTER_SWITCH, AETHER_CHANGE, WEEKLY_CHANGE, BOSS_ENCOUNTER, DUNGEON_SESSION, ManualDailyRaid, ManualMediaSync, ManualMasteryFarm, ManualCustomFarm }
public interface IClock
{
    /// <summary>
    /// TaskEngine compares BootId with the value stored on a run to detect a process restart. It
    /// measures all durations with MonotonicNs, in nanoseconds, and never with UtcNow.
    /// </summary>
    DateTimeOffset UtcNow { get; } ulong MonotonicNs { get; } Guid BootId { get; }
}
