/*
 * Drives one task run from assignment through preflight, arming, observation and post-roll to
 * sealing, sorting domain events into evidence against a verified template. Assign builds the run,
 * and Start must then be called while the run is ASSIGNED to arm it. After that, Observe feeds
 * events and calls Tick first, so expiry, restarts and timeouts seal the run before new evidence
 * is weighed. Every state change goes through Move, which stamps a sequence number, a derived id
 * and a snapshot of the evidence ids collected so far. The TaskRun is the only mutable state: the
 * handlers change its signals, baselines and flags in place and return the transitions they
 * produced.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Numerics;

namespace Companion.Core;

/// <summary>对已授权目标流的任务计时与证据分类</summary>
public sealed class TaskEngine(IClock clock, Func<ulong?>? observedThroughNs = null)
{
    readonly IClock clock = clock;
    /// <summary>
    /// Optional callback that reports how far the archive has observed, in monotonic nanoseconds.
    /// When it is supplied, Tick completes post-roll only once the archive covers the whole window.
    /// When it is null, elapsed time alone decides.
    /// </summary>
    readonly Func<ulong?>? observedThroughNs = observedThroughNs;

    /// <summary>
    /// Fails with TASK_ASSIGNMENT unless the grant is unexpired and both ids are non-empty. The
    /// template is round-tripped through serialization, so the run holds its own object. StartedNs
    /// set here is provisional, because Start resets it when the run is armed.
    /// </summary>
    public TaskRun Assign(VerifiedTaskTemplate verified, Guid captureId, Guid gameSessionId, string parserVersion, Guid? taskRunId = null)
    {
        ContractJson.Require(verified.ExpiresAtUtc > clock.UtcNow && captureId != Guid.Empty && gameSessionId != Guid.Empty, "TASK_ASSIGNMENT");
        ContractJson.Text(parserVersion, "PARSER_VERSION");
        return new TaskRun
        {
            TaskRunId = taskRunId ?? Guid.NewGuid(),
            CaptureId = captureId,
            GameSessionId = gameSessionId,
            BootId = clock.BootId,
            Template = ContractJson.Deserialize<TaskTemplate>(ContractJson.Serialize(verified.Template)),
            TemplateHash = verified.PayloadHash,
            ParserVersion = parserVersion,
            GrantExpiresAtUtc = verified.ExpiresAtUtc,
            Synthetic = verified.Synthetic,
            StartedNs = clock.MonotonicNs
        };
    }

    /// <summary>
    /// Does nothing unless the run is ASSIGNED. A missing authorization or target session returns
    /// no transitions and leaves the run ASSIGNED, so the call can be repeated. Otherwise PREFLIGHT
    /// is recorded first, and the same call then seals or arms the run, yielding two transitions.
    /// </summary>
    public IReadOnlyList<TaskTransition> Start(TaskRun run, bool collectionAuthorized, bool targetSessionPresent, bool environmentSupported)
    {
        if (run.State != TaskState.ASSIGNED) return [];
        var transitions = new List<TaskTransition>();
        if (!collectionAuthorized || !targetSessionPresent) return transitions;
        Move(run, TaskState.PREFLIGHT, "AUTHORIZED_TARGET_SESSION", null, transitions);
        if (!environmentSupported)
        {
            Move(run, TaskState.SEALED, "NO_OBSERVABLE_GAME_STREAM", TaskResult.UNSUPPORTED_ENVIRONMENT, transitions);
        }
        else if (clock.UtcNow >= run.GrantExpiresAtUtc)
        {
            Move(run, TaskState.SEALED, "TASK_GRANT_EXPIRED", TaskResult.INTERRUPTED, transitions);
        }
        else
        {
            // Resetting the start time makes MaxDurationMs count from arming rather than from
            // assignment.
            run.StartedNs = clock.MonotonicNs;
            Move(run, TaskState.ARMED, "PREFLIGHT_PASSED", null, transitions);
        }
        return transitions;
    }

    public IReadOnlyList<TaskTransition> Observe(TaskRun run, DomainEvent observation, Guid? resolvedFromEventId = null)
    {
        observation.Validate();
        // Stream closure bypasses the Tick call below, because ObserveStreamClosed chooses between
        // sealing and ticking on its own.
        if (observation.EventType == EventType.StreamClosed)
            return ObserveStreamClosed(run, observation);
        // A confirmed re-delivery of an earlier unowned event clears its pending id, so that id no
        // longer forces INCONCLUSIVE at sealing. This happens before filtering, so it applies even
        // when the event itself is then discarded.
        if (resolvedFromEventId != null && observation.Ownership.State == OwnershipState.CONFIRMED)
            run.PendingOwnershipEventIds.Remove(resolvedFromEventId.Value);
        // Ticking first means an expired, restarted or timed-out run is already SEALED, and the
        // state check below then drops the observation.
        var transitions = Tick(run).ToList();
        // Events from another capture, session, profile, parser version or synthetic mode are
        // ignored and are not recorded as evidence.
        if (run.State is TaskState.ASSIGNED or TaskState.PREFLIGHT or TaskState.SEALED ||
            observation.CaptureId != run.CaptureId || observation.GameSessionId != run.GameSessionId ||
            observation.ProfileId != run.Template.ProfileConstraints.ProfileId ||
            observation.ProfileVersion != run.Template.ProfileConstraints.ProfileVersion ||
            observation.ParserVersion != run.ParserVersion || observation.Synthetic != run.Synthetic) return transitions;
        // Gaps and diagnostics never add signals, but the incomplete flag they set later turns a
        // completed post-roll into INCONCLUSIVE.
        if (observation.EventType is EventType.CaptureGap or EventType.ParserDiagnostic) { run.EvidenceIncomplete = true; AddEvidence(run, observation.EventId); return transitions; }
        // Observations that are unowned or lack an epoch cannot produce signals. Only resource
        // observations are kept as pending, up to 1000 ids, after which the run is flagged
        // incomplete instead.
        if (observation.Ownership.State != OwnershipState.CONFIRMED || observation.ConnectionEpochId == null)
        {
            if (observation.Ownership.State == OwnershipState.CONFLICT) run.EvidenceIncomplete = true;
            if (observation.EventType == EventType.ResourceObserved)
            {
                if (run.PendingOwnershipEventIds.Count < 1000) run.PendingOwnershipEventIds.Add(observation.EventId);
                else run.EvidenceIncomplete = true;
                AddEvidence(run, observation.EventId);
            }
            return transitions;
        }
        // The first confirmed observation of any event type moves ARMED to OBSERVING.
        if (run.State == TaskState.ARMED) Move(run, TaskState.OBSERVING, "FIRST_OWNED_OBSERVATION", null, transitions);
        var characterId = observation.Ownership.CharacterId!.Value;
        var epochId = observation.ConnectionEpochId.Value;
        // Only identity evidence for the current player with confirmed session evidence binds the
        // run to a character and connection epoch.
        if (observation.EventType is EventType.IdentityObserved or EventType.IdentityBindingConfirmed)
        {
            var identity = JsonSerializer.Deserialize<IdentityEvidence>(observation.Payload, ContractJson.Options);
            if (identity == null || !identity.IsCurrentPlayer || !identity.SessionEvidenceConfirmed) return transitions;
            // A different character or epoch seals the run during post-roll. It also seals an
            // already-bound task that is not CHARACTER_SWITCH. Otherwise the run rebinds and
            // discards the baseline, signals and encounter or dungeon context from the previous
            // binding.
            if (run.CurrentCharacterId != characterId || run.CurrentEpochId != epochId)
            {
                if (run.State == TaskState.POST_ROLL) { Move(run, TaskState.SEALED, "IDENTITY_CHANGED_DURING_POST_ROLL", TaskResult.INCONCLUSIVE, transitions); return transitions; }
                if (run.CurrentCharacterId != null && run.Template.TaskType != TaskType.CHARACTER_SWITCH) { Move(run, TaskState.SEALED, "TARGET_CHARACTER_OR_EPOCH_CHANGED", TaskResult.INTERRUPTED, transitions); return transitions; }
                run.CurrentCharacterId = characterId; run.CurrentEpochId = epochId; run.BaselineResource = null; run.BaselineResourceSequence = null; run.Signals.Clear(); run.EncounterId = null; run.DungeonSessionId = null;
            }
            // Keeps the first bound character across rebinds; CHARACTER_SWITCH compares later
            // snapshots against it.
            run.BaselineCharacterId ??= characterId;
            run.Signals.Add(TaskSignal.IDENTITY); run.Signals.Add(TaskSignal.OWNERSHIP); AddEvidence(run, observation.EventId);
        }
        // Until an identity event binds the run, CurrentCharacterId is null, so every non-identity
        // event is dropped here. After binding, events for other characters or epochs are dropped.
        if (run.CurrentCharacterId != characterId || run.CurrentEpochId != epochId) return transitions;
        if (observation.QualityFlags.Any(x => x is "PARTIAL" or "CAPTURE_GAP" or "DUPLICATE_UNCERTAIN" or "STATE_SEEDED")) run.EvidenceIncomplete = true;
        switch (observation.EventType)
        {
            case EventType.ResourceObserved: ObserveResource(run, observation); break;
            case EventType.EncounterStarted or EventType.EncounterEnded: ObserveEncounter(run, observation); break;
            case EventType.DungeonContextObserved: ObserveDungeon(run, observation); break;
        }
        // WEEKLY_CHANGE additionally needs boss or dungeon context; for every other task type this
        // condition is true.
        var weeklyContextReady = run.Template.TaskType != TaskType.WEEKLY_CHANGE ||
            run.Signals.Contains(TaskSignal.BOSS_CONTEXT) || run.Signals.Contains(TaskSignal.DUNGEON_CONTEXT);
        // Post-roll needs a matched target plus every required signal. Tick runs at once, so a
        // zero-length post-roll can seal within this same call.
        if (run.State == TaskState.OBSERVING && run.MatchedTarget && weeklyContextReady && run.Template.Execution.RequiredSignals.All(run.Signals.Contains))
        {
            run.PostRollStartedNs = clock.MonotonicNs;
            Move(run, TaskState.POST_ROLL, "REQUIRED_EVIDENCE_OBSERVED", null, transitions);
            transitions.AddRange(Tick(run));
        }
        return transitions;
    }

    IReadOnlyList<TaskTransition> ObserveStreamClosed(TaskRun run, DomainEvent observation)
    {
        // Unlike Observe, this path also requires the closure to come from the bound epoch, and a
        // mismatch returns no transitions without ticking.
        if (run.State is TaskState.ASSIGNED or TaskState.PREFLIGHT or TaskState.SEALED ||
            observation.ConnectionEpochId != run.CurrentEpochId || observation.CaptureId != run.CaptureId ||
            observation.GameSessionId != run.GameSessionId || observation.ProfileId != run.Template.ProfileConstraints.ProfileId ||
            observation.ProfileVersion != run.Template.ProfileConstraints.ProfileVersion ||
            observation.ParserVersion != run.ParserVersion || observation.Synthetic != run.Synthetic)
            return [];
        run.Template.Validate();
        // After a restart or grant expiry, Tick supplies the matching sealing reason.
        if (run.BootId != clock.BootId || clock.UtcNow >= run.GrantExpiresAtUtc) return Tick(run);
        var transitions = new List<TaskTransition>();
        AddEvidence(run, observation.EventId);
        var closure = observation.StreamClosed();
        // The transport close time is preferred, and the observation time is used only when it is
        // absent.
        if ((closure.TransportClosedAtUtc ?? observation.ObservedAtUtc) >= run.GrantExpiresAtUtc)
        { Move(run, TaskState.SEALED, "TASK_GRANT_EXPIRED", TaskResult.INTERRUPTED, transitions); return transitions; }
        var closedNs = ContractJson.U64(closure.TransportClosedMonotonicNs ?? observation.MonotonicNs);
        // Inconsistent clocks seal the run INCONCLUSIVE. This covers a close before arming, a
        // close or observation after the current monotonic time, and a post-roll start before
        // arming.
        if (clock.MonotonicNs < run.StartedNs || closedNs < run.StartedNs || closedNs > clock.MonotonicNs ||
            ContractJson.U64(observation.MonotonicNs) > clock.MonotonicNs || run.PostRollStartedNs is { } uncertainPostRollNs && uncertainPostRollNs < run.StartedNs)
        { run.EvidenceIncomplete = true; Move(run, TaskState.SEALED, "STREAM_CLOSE_TIME_UNCERTAIN", TaskResult.INCONCLUSIVE, transitions); return transitions; }
        if (closure.IncompleteTail) run.EvidenceIncomplete = true;
        var postRollNs = (ulong)run.Template.Execution.PostRollMs * 1_000_000UL;
        var maxNs = (ulong)run.Template.Execution.MaxDurationMs * 1_000_000UL;
        // Defers to Tick when the full window elapsed before the close and post-roll began early
        // enough to fit within max duration. Example: PostRollMs 2000, MaxDurationMs 10000, armed
        // at 0, post-roll at 7e9, closed at 9.5e9. Here 2.5e9 ≥ 2e9 and 7e9 ≤ 8e9, so Tick
        // decides.
        if (run.State == TaskState.POST_ROLL && run.PostRollStartedNs is { } postRollStartedNs &&
            closedNs >= postRollStartedNs && closedNs - postRollStartedNs >= postRollNs &&
            postRollStartedNs - run.StartedNs <= maxNs - postRollNs) return Tick(run);
        // Any other close marks evidence incomplete: the result is INCONCLUSIVE if post-roll had
        // begun, INTERRUPTED otherwise.
        run.EvidenceIncomplete = true;
        Move(run, TaskState.SEALED, run.State == TaskState.POST_ROLL ? "STREAM_CLOSED_BEFORE_POST_ROLL" : "CURRENT_STREAM_CLOSED", run.State == TaskState.POST_ROLL ? TaskResult.INCONCLUSIVE : TaskResult.INTERRUPTED, transitions);
        return transitions;
    }

    static void ObserveResource(TaskRun run, DomainEvent ev)
    {
        var value = ev.Resource(); var sel = run.Template.Selector;
        if (value.ResourceKind == ResourceKind.UNKNOWN || sel.ResourceId != null && sel.ResourceId != value.ResourceId || sel.QuotaGroup != null && sel.QuotaGroup != value.SharedQuotaGroup) return;
        // Events at or below the last accepted sequence are ignored, so replays and reordered
        // events neither signal nor move the baseline.
        if (run.BaselineResourceSequence != null && ContractJson.U64(ev.SourceSequence) <= ContractJson.U64(run.BaselineResourceSequence)) return;
        // LOGIN_SNAPSHOT matches any aether snapshot. CHARACTER_SWITCH matches an aether snapshot
        // for a different character, but only after the baseline character's snapshot was seen. A
        // later non-aether snapshot resets that match to false.
        if (value.ObservationKind == ObservationKind.SNAPSHOT)
        {
            run.Signals.Add(TaskSignal.RESOURCE_SNAPSHOT);
            if (run.CurrentCharacterId == run.BaselineCharacterId) run.BaselineSnapshotSeen = true;
            if (run.Template.TaskType == TaskType.LOGIN_SNAPSHOT && value.ResourceKind == ResourceKind.AETHER) run.MatchedTarget = true;
            if (run.Template.TaskType == TaskType.CHARACTER_SWITCH && run.BaselineSnapshotSeen && run.CurrentCharacterId != run.BaselineCharacterId) run.MatchedTarget = value.ResourceKind == ResourceKind.AETHER;
        }
        // Changes are detected only against the previous accepted value for the same resource and
        // cycle. The baseline then advances regardless. Example: base 3 plus bonus 1 totals 4; a
        // following base 2 plus bonus 1 totals 3, which is lower, so a weekly decrease is
        // signalled.
        var prev = run.BaselineResource;
        if (prev != null && prev.ResourceId == value.ResourceId && prev.CycleId == value.CycleId)
        {
            if (run.Template.TaskType == TaskType.AETHER_CHANGE && value.ResourceKind == ResourceKind.AETHER && (prev.BaseValue != value.BaseValue || prev.BonusValue != value.BonusValue))
            {
                run.Signals.Add(TaskSignal.AETHER_CHANGE);
                run.MatchedTarget = true;
            }
            if (run.Template.TaskType == TaskType.WEEKLY_CHANGE && value.ResourceKind == ResourceKind.QUOTA && value.CycleId != null && value.SharedQuotaGroup == prev.SharedQuotaGroup && PoolTotal(value) < PoolTotal(prev))
            {
                run.Signals.Add(TaskSignal.QUOTA_DECREASE);
                run.MatchedTarget = true;
            }
        }
        run.BaselineResource = value; run.BaselineResourceSequence = ev.SourceSequence; AddEvidence(run, ev.EventId);
    }

    /// <summary>
    /// Summing as BigInteger keeps two values near ulong.MaxValue from overflowing and still
    /// comparing correctly.
    /// </summary>
    static BigInteger PoolTotal(ResourceObservation value) => new BigInteger(ContractJson.U64(value.BaseValue)) + ContractJson.U64(value.BonusValue);

    static void ObserveEncounter(TaskRun run, DomainEvent ev)
    {
        if (run.Template.TaskType is not (TaskType.BOSS_ENCOUNTER or TaskType.DUNGEON_SESSION or TaskType.WEEKLY_CHANGE)) return;
        // A missing payload throws. Encounters with an empty id, no boss key or a selector
        // mismatch are ignored, and DUNGEON_SESSION ignores them until dungeon context exists.
        var enc = JsonSerializer.Deserialize<EncounterEvidence>(ev.Payload, ContractJson.Options) ?? throw new InvalidDataException("缺少战斗上下文证据");
        var sel = run.Template.Selector;
        if (enc.EncounterId == Guid.Empty || enc.BossKey == null || sel.BossKey != null && sel.BossKey != enc.BossKey || sel.DungeonKey != null && sel.DungeonKey != enc.DungeonKey) return;
        if (run.Template.TaskType == TaskType.DUNGEON_SESSION && !run.Signals.Contains(TaskSignal.DUNGEON_CONTEXT)) return;
        if (ev.EventType == EventType.EncounterStarted)
        {
            // A start is adopted only if it began at first damage with full coverage, and a
            // rejected start only flags incompleteness. An adopted start falls through, so its
            // damage is counted immediately.
            if (!enc.StartedFromFirstDamage || !enc.CoverageComplete) { run.EvidenceIncomplete = true; return; }
            run.EncounterId = enc.EncounterId;
            run.Signals.Add(TaskSignal.BOSS_CONTEXT);
        }
        // Events for other encounters are ignored, including the end of an encounter whose start
        // was rejected.
        if (run.EncounterId != enc.EncounterId) return;
        if (ContractJson.U64(enc.TotalDamage) > 0) run.Signals.Add(TaskSignal.DAMAGE);
        if (!enc.CoverageComplete) run.EvidenceIncomplete = true;
        // Termination counts only when it was observed with one of the three listed results, and
        // only BOSS_ENCOUNTER treats it as the target.
        if (ev.EventType == EventType.EncounterEnded && enc.TerminationObserved && enc.Result is "KILL" or "WIPE" or "ABORTED")
        {
            run.Signals.Add(TaskSignal.ENCOUNTER_TERMINATION);
            if (run.Template.TaskType == TaskType.BOSS_ENCOUNTER) run.MatchedTarget = true;
        }
        AddEvidence(run, ev.EventId);
    }

    static void ObserveDungeon(TaskRun run, DomainEvent ev)
    {
        if (run.Template.TaskType is not (TaskType.WEEKLY_CHANGE or TaskType.DUNGEON_SESSION)) return;
        var dungeon = JsonSerializer.Deserialize<DungeonEvidence>(ev.Payload, ContractJson.Options) ?? throw new InvalidDataException("缺少副本上下文证据");
        if (dungeon.DungeonSessionId == Guid.Empty || string.IsNullOrWhiteSpace(dungeon.DungeonKey) || run.Template.Selector.DungeonKey != null && run.Template.Selector.DungeonKey != dungeon.DungeonKey) return;
        // A later entered-with-party event replaces the tracked session, so a termination for the
        // earlier session is then ignored.
        if (dungeon.Entered && dungeon.PartyObserved) { run.DungeonSessionId = dungeon.DungeonSessionId; run.Signals.Add(TaskSignal.DUNGEON_CONTEXT); }
        if (dungeon.DungeonSessionId != run.DungeonSessionId) return;
        if (dungeon.TerminationObserved && dungeon.TerminationReason is "EXIT" or "SETTLEMENT" or "WIPE" or "ABORTED")
        { run.Signals.Add(TaskSignal.DUNGEON_TERMINATION); if (run.Template.TaskType == TaskType.DUNGEON_SESSION) run.MatchedTarget = true; }
        AddEvidence(run, ev.EventId);
    }

    /// <summary>
    /// Sealing priority is restart, then grant expiry, then post-roll completion, then max-duration
    /// timeout. An ASSIGNED run seals only on restart or expiry. A monotonic time below StartedNs
    /// throws TASK_CLOCK_REGRESSION.
    /// </summary>
    public IReadOnlyList<TaskTransition> Tick(TaskRun run)
    {
        var transitions = new List<TaskTransition>();
        if (run.State == TaskState.SEALED) return transitions;
        if (run.BootId != clock.BootId) Move(run, TaskState.SEALED, "PROCESS_RESTART_INTERRUPTED_CAPTURE", TaskResult.INTERRUPTED, transitions);
        else if (clock.UtcNow >= run.GrantExpiresAtUtc) Move(run, TaskState.SEALED, "TASK_GRANT_EXPIRED", TaskResult.INTERRUPTED, transitions);
        else if (run.State != TaskState.ASSIGNED)
        {
            var now = clock.MonotonicNs;
            ContractJson.Require(now >= run.StartedNs, "TASK_CLOCK_REGRESSION");
            var postRollNs = (ulong)run.Template.Execution.PostRollMs * 1_000_000UL;
            var maxNs = (ulong)run.Template.Execution.MaxDurationMs * 1_000_000UL;
            var postRollSealed = false;
            // Completion requires the window to have elapsed and post-roll to have started no
            // later than max duration minus the window. A later post-roll can end only through the
            // timeout branch.
            if (run.PostRollStartedNs is { } started && now >= started && now - started >= postRollNs &&
                started >= run.StartedNs && maxNs >= postRollNs && started - run.StartedNs <= maxNs - postRollNs)
            {
                var archiveObservedNs = observedThroughNs?.Invoke();
                // With a callback, completion also waits for the archive to cover the window
                // without passing now, and a null report keeps waiting. Example: post-roll at 5e9,
                // window 1e9, now 6.5e9. An archive at 5.8e9 waits; at 6.1e9 the run seals.
                if (observedThroughNs == null || archiveObservedNs is { } archived && archived <= now && archived >= started && archived - started >= postRollNs)
                {
                    Move(run, TaskState.SEALED, run.EvidenceIncomplete || run.PendingOwnershipEventIds.Count > 0 ? "EVIDENCE_INCOMPLETE" : "POST_ROLL_COMPLETED", run.EvidenceIncomplete || run.PendingOwnershipEventIds.Count > 0 ? TaskResult.INCONCLUSIVE : TaskResult.AUTO_OBSERVED, transitions);
                    postRollSealed = true;
                }
            }
            // NO_MATCH needs no signals, no incomplete flag and no pending ownership; otherwise
            // the timeout is INCONCLUSIVE.
            if (!postRollSealed && now - run.StartedNs >= maxNs) Move(run, TaskState.SEALED, run.State == TaskState.POST_ROLL ? "POST_ROLL_TIMEOUT" : "TASK_TIMEOUT", run.Signals.Count == 0 && !run.EvidenceIncomplete && run.PendingOwnershipEventIds.Count == 0 ? TaskResult.NO_MATCH : TaskResult.INCONCLUSIVE, transitions);
        }
        return transitions;
    }

    /// <summary>
    /// Seals from any state except SEALED, so repeated calls yield no further transitions.
    /// </summary>
    public IReadOnlyList<TaskTransition> Interrupt(TaskRun run, string reason, bool unsupportedEnvironment = false)
    {
        var transitions = new List<TaskTransition>();
        if (run.State != TaskState.SEALED)
            Move(run, TaskState.SEALED, reason, unsupportedEnvironment ? TaskResult.UNSUPPORTED_ENVIRONMENT : TaskResult.INTERRUPTED, transitions);
        return transitions;
    }

    void Move(TaskRun run, TaskState next, string reason, TaskResult? result, List<TaskTransition> transitions)
    {
        // The checked increment throws on overflow. Validation happens before any field changes,
        // so a rejected transition leaves the run untouched. Each transition snapshots the
        // evidence ids present at that moment.
        var seq = checked(run.LastTransitionSequence + 1);
        var transition = new TaskTransition(StableId(run.TaskRunId, seq.ToString(System.Globalization.CultureInfo.InvariantCulture)), run.TaskRunId, seq,
            run.State, next, clock.UtcNow, clock.MonotonicNs.ToString(System.Globalization.CultureInfo.InvariantCulture), reason,
            [.. run.EvidenceEventIds], result);
        transition.Validate();
        run.State = next; run.Result = result; run.LastTransitionSequence = seq; transitions.Add(transition);
    }
    /// <summary>
    /// Duplicate ids are skipped. Once 1000 ids are held, further evidence only flags the run
    /// incomplete.
    /// </summary>
    static void AddEvidence(TaskRun run, Guid id) { if (run.EvidenceEventIds.Contains(id)) return; if (run.EvidenceEventIds.Count == 1000) { run.EvidenceIncomplete = true; return; } run.EvidenceEventIds.Add(id); }
    /// <summary>
    /// Deterministic: the same source and scope always give the same Guid, taken from the first 16
    /// bytes of SHA-256 over "source:scope".
    /// </summary>
    public static Guid StableId(Guid source, string scope) => new(SHA256.HashData(Encoding.UTF8.GetBytes(source.ToString("D") + ":" + scope))[..16]);
}
