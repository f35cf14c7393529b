/*
 * Keeps epoch bindings, epoch successions and per-character resource state consistent, with each
 * change made inside one SQLite transaction. A stream closure ends an open binding just before the
 * closing sequence when its scope holds confirmed identity and no conflicting mapping. RetireEpoch
 * ends a binding explicitly. ConfirmEpochSuccession links a retired epoch to a next one for the
 * same character, forming chains with no cycles, branches or merges. UpdateResource walks those
 * chains to decide whether a resource observation from another epoch is stale, newer or
 * conflicting. Every public method here holds _gate, while the helpers that take a transaction run
 * inside the caller's.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Companion.Core;

public sealed partial class CompanionStore : IDisposable
{
    /// <summary>
    /// Returns the lowest-sequence StreamClosed observation, other than exceptEvent, that shares
    /// the event's observation scope and single flow and has a known direction, or null if there is
    /// none; the stored body is deserialized and validated before it is returned.
    /// </summary>
    private DomainEvent? FindStreamClosure(SqliteTransaction tx, DomainEvent ev, Guid? exceptEvent = null)
    {
        // Without a connection epoch the event has no epoch scope, so no lookup runs and the
        // result is null.
        if (ev.ConnectionEpochId is not Guid epoch) return null;
        // Ordering by LENGTH and then by text gives numeric order for digit strings without
        // leading zeros, for example "9" before "10", so LIMIT 1 picks the lowest sequence.
        var body = Scalar(tx, $"""
            SELECT o.effective_json FROM observations o WHERE {ObservationScopeSql}
            AND o.event_type='StreamClosed' AND ($except IS NULL OR o.event_id<>$except)
            AND json_extract(o.effective_json,'$.payload.direction') IN ('CLIENT_TO_SERVER','SERVER_TO_CLIENT')
            AND {SingleFlowSql}
            ORDER BY LENGTH(o.source_sequence),o.source_sequence LIMIT 1
            """, [..ObservationScope(ev), ("$except", exceptEvent?.ToString())]) as string;
        if (body is null) return null;
        var closure = ContractJson.Deserialize<DomainEvent>(body);
        closure.Validate(); return closure;
    }

    /// <summary>
    /// Checks whether the event's scope holds a CONFIRMED IdentityObserved or
    /// IdentityBindingConfirmed observation for the character. A synthetic event with no raw refs
    /// only matches scope observations that also have no raw refs. Any other event must resolve to
    /// one raw flow and is matched on that flow, otherwise the answer is false.
    /// </summary>
    private bool HasScopedIdentity(SqliteTransaction tx, DomainEvent ev, Guid character)
    {
        var unavailable = ev.Synthetic && ev.RawRefs.Length == 0;
        // A real event spread over several flows, or with none, cannot be tied to one flow's
        // identity.
        if (!unavailable && SingleRawFlow(ev) is null) return false;
        var flow = unavailable
            ? "json_array_length(o.effective_json,'$.raw_refs')=0 AND $flow IS NULL" : SingleFlowSql;
        return Scalar(tx, $"""
            SELECT 1 FROM observations o WHERE {ObservationScopeSql} AND {flow}
            AND o.event_type IN ('IdentityObserved','IdentityBindingConfirmed')
            AND json_extract(o.effective_json,'$.ownership.state')='CONFIRMED'
            AND json_extract(o.effective_json,'$.ownership.character_id')=$character LIMIT 1
            """, [..ObservationScope(ev), ("$character", character.ToString())]) is not null;
    }

    /// <summary>
    /// Ends the open epoch binding at the sequence before a directional stream closure. Missing
    /// preconditions make it return without a write, while range or conflict violations go to
    /// ContractJson.Require.
    /// </summary>
    private void ApplyStreamClosure(SqliteTransaction tx, DomainEvent closed)
    {
        if (closed.StreamClosed().Direction == "UNKNOWN"
            || SingleRawFlow(closed) is null) return;
        // Only one closure may exist per scope and flow; passing the closure's own EventId keeps
        // it from counting against itself if it is already stored.
        ContractJson.Require(FindStreamClosure(tx, closed, closed.EventId) is null, "EPOCH_CLOSE_CONFLICT");
        var closeSequence = ContractJson.U64(closed.SourceSequence);
        // Finds the highest ordinary observation sequence in the scope, leaving out closures, gaps
        // and diagnostics, so that no regular observation can sit at or after the close.
        var priorBody = Scalar(tx, $"""
            SELECT o.source_sequence FROM observations o WHERE {ObservationScopeSql}
            AND o.event_type NOT IN ('StreamClosed','CaptureGap','ParserDiagnostic')
            AND {SingleFlowSql}
            ORDER BY LENGTH(o.source_sequence) DESC,o.source_sequence DESC LIMIT 1
            """, ObservationScope(closed)) as string;
        // For example, with the last observation at 40 a close at 41 passes, while a close at 40
        // fails with EPOCH_CLOSE_OBSERVATION_RANGE.
        ContractJson.Require(priorBody is null || ContractJson.U64(priorBody) < closeSequence, "EPOCH_CLOSE_OBSERVATION_RANGE");
        var bindingBody = Scalar(tx, """
            SELECT body FROM epoch_bindings WHERE game_session_id=$session AND epoch=$epoch
            """, [("$session", closed.GameSessionId.ToString()),
                ("$epoch", closed.ConnectionEpochId!.Value.ToString())]) as string;
        // An epoch with no binding has nothing to end.
        if (bindingBody is null) return;
        var binding = ContractJson.Deserialize<IdentityEvidence>(bindingBody);
        // The binding's character must be confirmed inside this exact scope and flow before the
        // closure may end its binding.
        if (!HasScopedIdentity(tx, closed, binding.CharacterId)) return;
        // Do not close a mixed mapping.
        var contradictory = Scalar(tx, """
            SELECT 1 FROM observations o WHERE o.game_session_id=$session AND o.epoch=$epoch
            AND json_extract(o.effective_json,'$.ownership.state')='CONFIRMED'
            AND json_extract(o.effective_json,'$.ownership.character_id')=$character
            AND NOT (o.capture_id=$capture AND o.game_session_id=$session AND o.epoch=$epoch
            AND json_extract(o.effective_json,'$.parser_version')=$parser
            AND json_extract(o.effective_json,'$.profile_id')=$profile
            AND json_extract(o.effective_json,'$.profile_version')=$version
            AND json_extract(o.effective_json,'$.synthetic')=$synthetic
            AND json_extract(o.effective_json,'$.upstream_commit')=$upstream
            AND json_array_length(o.effective_json,'$.raw_refs')>0
            AND ($flow IS NULL OR json_extract(o.effective_json,'$.raw_refs[0].flow_id')=$flow)
            AND NOT EXISTS(SELECT 1 FROM json_each(o.effective_json,'$.raw_refs') r
                WHERE json_extract(r.value,'$.flow_id')<>json_extract(o.effective_json,'$.raw_refs[0].flow_id'))) LIMIT 1
            """, [..ObservationScope(closed), ("$character", binding.CharacterId.ToString())]);
        // The query matches confirmed ownership of the character in this session and epoch coming
        // from another capture, parser, profile, synthetic flag, upstream commit or flow, or with
        // no or mixed raw refs; any such row leaves the binding open.
        if (contradictory is not null) return;
        // The closeSequence > 0 test is evaluated first, so closeSequence - 1 is only computed for
        // a positive close. For example, a close at 50 with ValidFromSequence 10 passes, while a
        // close at 10 fails.
        ContractJson.Require(closeSequence > 0 && closeSequence - 1 >= ContractJson.U64(binding.ValidFromSequence),
            "EPOCH_CLOSE_BINDING_RANGE");
        var through = closeSequence - 1;
        // An existing end is never pushed later. A close at 50 ends an open binding at 49, but a
        // binding already ending at 30 keeps 30.
        if (binding.ValidThroughSequence is not null) through = Math.Min(through, ContractJson.U64(binding.ValidThroughSequence));
        // Only the body changes; the end sequence is written as an invariant-culture decimal
        // string.
        Execute(tx, "UPDATE epoch_bindings SET body=$body WHERE game_session_id=$session AND epoch=$epoch",
            [("$body", ContractJson.Serialize(binding with { ValidThroughSequence = through.ToString(CultureInfo.InvariantCulture) })),
             ("$session", closed.GameSessionId.ToString()), ("$epoch", closed.ConnectionEpochId!.Value.ToString())]);
    }

    /// <summary>
    /// Supplies the parameters read by ObservationScopeSql and SingleFlowSql. $epoch and $flow are
    /// null when the event has no epoch or no single raw flow.
    /// </summary>
    private static (string, object?)[] ObservationScope(DomainEvent ev) =>
        [("$capture", ev.CaptureId.ToString()), ("$session", ev.GameSessionId.ToString()),
         ("$epoch", ev.ConnectionEpochId?.ToString()), ("$parser", ev.ParserVersion),
         ("$profile", ev.ProfileId), ("$version", ev.ProfileVersion), ("$synthetic", ev.Synthetic),
         ("$upstream", ev.UpstreamCommit), ("$flow", SingleRawFlow(ev))];

    /// <summary>
    /// Looks up a character by region, server and stable game id under the lock, with no
    /// transaction, and returns its parsed id or null when no row matches.
    /// </summary>
    public Guid? FindStableCharacter(string region, string server, string stableGameId)
    {
        lock (_gate)
            return Scalar(null, "SELECT character_id FROM characters WHERE region=$region AND server=$server AND stable_game_id=$id",
                [("$region", region), ("$server", server), ("$id", stableGameId)]) is string value ? Guid.Parse(value) : null;
    }

    // Ends an epoch binding at the given final sequence.
    public void RetireEpoch(Guid gameSessionId, Guid epochId, string finalSequence)
    {
        RequireResearchStore();
        // The sequence is parsed and the ids checked before the lock is taken, so malformed input
        // fails without opening a transaction.
        var end = ContractJson.U64(finalSequence);
        ContractJson.Require(gameSessionId != Guid.Empty && epochId != Guid.Empty, "EPOCH_RETIRE_SCOPE");
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            var raw = Scalar(tx, "SELECT body FROM epoch_bindings WHERE game_session_id=$session AND epoch=$epoch",
                [("$session", gameSessionId.ToString()), ("$epoch", epochId.ToString())]) as string;
            ContractJson.Require(raw is not null, "EPOCH_RETIRE_BINDING_MISSING");
            var binding = ContractJson.Deserialize<IdentityEvidence>(raw);
            // The end must not precede the binding's start. A binding that is already closed is
            // accepted only when its stored end text equals finalSequence exactly.
            ContractJson.Require(end >= ContractJson.U64(binding.ValidFromSequence)
                && (binding.ValidThroughSequence is null || binding.ValidThroughSequence == finalSequence),
                "EPOCH_RETIRE_RANGE");
            // A binding that already ends at finalSequence gets no write, and the empty
            // transaction is committed, so repeating the call with the same end succeeds.
            if (binding.ValidThroughSequence is null)
            {
                // This check spans every observation in the session and epoch, from any capture or
                // flow. A latest observation at 120 makes a final sequence of 119 fail.
                var latest = Scalar(tx, """
                    SELECT source_sequence FROM observations WHERE game_session_id=$session AND epoch=$epoch
                    ORDER BY LENGTH(source_sequence) DESC,source_sequence DESC LIMIT 1
                    """, [("$session", gameSessionId.ToString()), ("$epoch", epochId.ToString())]) as string;
                ContractJson.Require(latest is null || end >= ContractJson.U64(latest),
                    "EPOCH_RETIRE_OBSERVATION_RANGE");
                // finalSequence is stored exactly as the caller supplied it, not re-formatted.
                Execute(tx, "UPDATE epoch_bindings SET body=$body WHERE game_session_id=$session AND epoch=$epoch",
                    [("$body", ContractJson.Serialize(binding with { ValidThroughSequence = finalSequence })),
                     ("$session", gameSessionId.ToString()), ("$epoch", epochId.ToString())]);
            }
            // The commit is reached only after all checks pass; an exception before it leaves the
            // transaction to roll back on dispose.
            tx.Commit();
        }
    }

    /// <summary>
    /// Records that nextEpoch continues priorEpoch for one character. Both bindings must be
    /// CONFIRMED, the prior one must already be ended, and the evidence event must be a confirmed
    /// identity observation from the next epoch.
    /// </summary>
    public void ConfirmEpochSuccession(Guid priorSession, Guid priorEpoch, Guid nextSession, Guid nextEpoch, Guid evidenceEventId)
    {
        RequireResearchStore();
        ContractJson.Require(priorSession != nextSession || priorEpoch != nextEpoch, "EPOCH_SUCCESSION_SELF");
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            var prior = Scalar(tx, "SELECT body FROM epoch_bindings WHERE game_session_id=$session AND epoch=$epoch AND state='CONFIRMED'",
                [("$session", priorSession.ToString()), ("$epoch", priorEpoch.ToString())]) as string;
            var next = Scalar(tx, "SELECT body FROM epoch_bindings WHERE game_session_id=$session AND epoch=$epoch AND state='CONFIRMED'",
                [("$session", nextSession.ToString()), ("$epoch", nextEpoch.ToString())]) as string;
            // Bindings that exist but are not in state CONFIRMED count as missing.
            ContractJson.Require(prior is not null && next is not null, "EPOCH_SUCCESSION_BINDINGS");
            var priorBinding = ContractJson.Deserialize<IdentityEvidence>(prior);
            var nextBinding = ContractJson.Deserialize<IdentityEvidence>(next);
            // The prior binding must have an end, through RetireEpoch or a stream closure, before
            // it can have a successor.
            ContractJson.Require(priorBinding.CharacterId == nextBinding.CharacterId
                && priorBinding.ValidThroughSequence is not null, "EPOCH_SUCCESSION_OWNERSHIP");
            var evidenceJson = Scalar(tx, "SELECT effective_json FROM observations WHERE event_id=$id",
                [("$id", evidenceEventId.ToString())]) as string;
            ContractJson.Require(evidenceJson is not null, "EPOCH_SUCCESSION_EVIDENCE_MISSING");
            var evidence = ContractJson.Deserialize<DomainEvent>(evidenceJson);
            // The evidence must come from the next session and epoch and confirm ownership by the
            // same character that both bindings name.
            ContractJson.Require(evidence.GameSessionId == nextSession && evidence.ConnectionEpochId == nextEpoch
                && evidence.EventType is EventType.IdentityObserved or EventType.IdentityBindingConfirmed
                && evidence.Ownership.State == OwnershipState.CONFIRMED
                && evidence.Ownership.CharacterId == nextBinding.CharacterId,
                "EPOCH_SUCCESSION_EVIDENCE_MISMATCH");
            // EpochReaches also counts its starting epoch. If B already leads to A, linking A to B
            // would close a loop and is rejected.
            ContractJson.Require(!EpochReaches(tx, nextSession, nextEpoch, priorSession, priorEpoch), "EPOCH_SUCCESSION_CYCLE");
            var branch = Scalar(tx, "SELECT next_session || '/' || next_epoch FROM epoch_successions WHERE prior_session=$session AND prior_epoch=$epoch",
                [("$session", priorSession.ToString()), ("$epoch", priorEpoch.ToString())]) as string;
            // Each epoch may have at most one successor; the string is compared in the same GUID
            // text form that the rows store.
            ContractJson.Require(branch is null || branch == nextSession + "/" + nextEpoch, "EPOCH_SUCCESSION_BRANCH");
            var merge = Scalar(tx, "SELECT prior_session || '/' || prior_epoch FROM epoch_successions WHERE next_session=$session AND next_epoch=$epoch",
                [("$session", nextSession.ToString()), ("$epoch", nextEpoch.ToString())]) as string;
            // Each epoch may have at most one predecessor, so chains never merge.
            ContractJson.Require(merge is null || merge == priorSession + "/" + priorEpoch, "EPOCH_SUCCESSION_MERGE");
            // OR IGNORE drops the row instead of failing when it breaks a table constraint. The
            // checks above let a repeat of an already-recorded pair reach this point.
            Execute(tx, "INSERT OR IGNORE INTO epoch_successions(prior_session,prior_epoch,next_session,next_epoch,evidence_event_id) VALUES($ps,$pe,$ns,$ne,$event)",
                [("$ps", priorSession.ToString()), ("$pe", priorEpoch.ToString()), ("$ns", nextSession.ToString()),
                 ("$ne", nextEpoch.ToString()), ("$event", evidenceEventId.ToString())]);
            tx.Commit();
        }
    }

    /// <summary>
    /// Follows succession edges from the first epoch, counting the start itself, and reports
    /// whether the last epoch appears. UNION drops repeated rows, which stops the recursion.
    /// </summary>
    private bool EpochReaches(SqliteTransaction tx, Guid firstSession, Guid firstEpoch, Guid lastSession, Guid lastEpoch) =>
        Scalar(tx, """
WITH RECURSIVE reachable(session,epoch) AS (
    SELECT $fs,$fe
    UNION
    SELECT e.next_session,e.next_epoch FROM epoch_successions e JOIN reachable r
    ON e.prior_session=r.session AND e.prior_epoch=r.epoch)
SELECT 1 FROM reachable WHERE session=$ls AND epoch=$le LIMIT 1
""", [("$fs", firstSession.ToString()), ("$fe", firstEpoch.ToString()),
      ("$ls", lastSession.ToString()), ("$le", lastEpoch.ToString())]) is not null;

    /// <summary>
    /// Reports whether the last epoch lies strictly after the first one along succession edges,
    /// counting at most 64 hops. Epochs that are null never precede anything.
    /// </summary>
    private bool EpochPrecedes(SqliteTransaction tx, Guid firstSession, Guid? firstEpoch,
        Guid lastSession, Guid? lastEpoch)
    {
        if (firstEpoch is null || lastEpoch is null) return false;
        return Scalar(tx, """
WITH RECURSIVE lineage(session,epoch,depth) AS (
    SELECT next_session,next_epoch,1 FROM epoch_successions WHERE prior_session=$fs AND prior_epoch=$fe
    UNION ALL
    SELECT e.next_session,e.next_epoch,l.depth+1 FROM epoch_successions e JOIN lineage l
    ON e.prior_session=l.session AND e.prior_epoch=l.epoch WHERE l.depth<64)
SELECT 1 FROM lineage WHERE session=$ls AND epoch=$le LIMIT 1
""", [("$fs", firstSession.ToString()), ("$fe", firstEpoch.Value.ToString()),
      ("$ls", lastSession.ToString()), ("$le", lastEpoch.Value.ToString())]) is not null;
    }

    /// <summary>
    /// Folds one resource observation into resource_state. The row key is character, resource,
    /// profile, profile version and cycle. The result says whether the observation was applied, was
    /// ignored as stale or duplicate, or marked the row as conflicting.
    /// </summary>
    private IngestOutcome UpdateResource(SqliteTransaction tx, DomainEvent ev)
    {
        var candidate = ev.Resource();
        // Resources of unknown kind stay recorded as observations but never touch resource_state.
        if (candidate.ResourceKind == ResourceKind.UNKNOWN) return IngestOutcome.RECORDED; // retained, not identity state
        var character = ev.Ownership.CharacterId!.Value;
        // A null cycle and an empty cycle share one key.
        var cycle = candidate.CycleId ?? "";
        var existingJson = Scalar(tx, """
            SELECT body FROM resource_state WHERE character_id=$character AND resource_id=$resource
            AND profile_id=$profile AND profile_version=$version AND cycle_id=$cycle
            """,
            [("$character", character.ToString()), ("$resource", candidate.ResourceId),
             ("$profile", ev.ProfileId), ("$version", ev.ProfileVersion), ("$cycle", cycle)]) as string;
        var quality = "OBSERVED";
        ResourceStateView? existing = null;
        if (existingJson is not null)
        {
            existing = ContractJson.Deserialize<ResourceStateView>(existingJson);
            // With a ProductScope set, a row already in conflict stays in conflict and absorbs
            // further events unchanged.
            if (ProductScope is not null && existing.Quality == "CONFLICT") return IngestOutcome.CONFLICT;
            // A stored observation from another capture, or one whose observation row is missing,
            // counts as different provenance.
            if (ProductScope is not null && (string?)Scalar(tx, "SELECT capture_id FROM observations WHERE event_id=$id",
                [("$id", existing.ObservationId.ToString())]) != ev.CaptureId.ToString())
                quality = "CONFLICT"; // same session/sequence across capture processes is not identical provenance
            else if (existing.GameSessionId == ev.GameSessionId
                && existing.ConnectionEpochId == ev.ConnectionEpochId)
            {
                // In the same session and epoch, sequences decide. For example, with 12 stored, 9
                // is STALE, 12 is a DUPLICATE only if the serialized resource is identical, and 15
                // is applied.
                var compare = ContractJson.U64(ev.SourceSequence).CompareTo(ContractJson.U64(existing.SourceSequence));
                if (compare < 0) return IngestOutcome.STALE;
                if (compare == 0)
                {
                    if (ContractJson.Serialize(existing.Observed) == ContractJson.Serialize(candidate))
                        return IngestOutcome.DUPLICATE;
                    quality = "CONFLICT";
                }
            }
            else if (EpochPrecedes(tx, ev.GameSessionId, ev.ConnectionEpochId, existing.GameSessionId, existing.ConnectionEpochId))
                return IngestOutcome.STALE;
            else if (!EpochPrecedes(tx, existing.GameSessionId, existing.ConnectionEpochId, ev.GameSessionId, ev.ConnectionEpochId))
                quality = "CONFLICT"; // independent current heads need an explicit owner handoff
            // When epochs differ, the event is STALE if its epoch precedes the stored one and
            // applies if the stored one precedes it; otherwise, including when either epoch is
            // null, the result is CONFLICT. On conflict, only the stored view's quality is
            // changed, so the new event's data is not written.
            if (quality == "CONFLICT")
            {
                Execute(tx, "UPDATE resource_state SET quality='CONFLICT',body=$body WHERE character_id=$character AND resource_id=$resource AND profile_id=$profile AND profile_version=$version AND cycle_id=$cycle",
                    [("$body", ContractJson.Serialize(existing with { Quality = "CONFLICT" })), ("$character", character.ToString()),
                     ("$resource", candidate.ResourceId), ("$profile", ev.ProfileId), ("$version", ev.ProfileVersion), ("$cycle", cycle)]);
                return IngestOutcome.CONFLICT;
            }
        }
        // Current means "latest coherent local capture", never server truth or
        // completeness.
        var view = new ResourceStateView(character, ev.ProfileId, ev.ProfileVersion, candidate, ev.EventId,
            ev.GameSessionId, ev.ConnectionEpochId, ev.SourceSequence, ev.ObservedAtUtc, quality, ev.QualityFlags);
        // The upsert replaces the whole row for the key, so the latest applied observation becomes
        // the stored view.
        Execute(tx, """
            INSERT INTO resource_state(character_id,resource_id,profile_id,profile_version,cycle_id,game_session_id,epoch,quality,body)
            VALUES($character,$resource,$profile,$version,$cycle,$session,$epoch,$quality,$body)
            ON CONFLICT(character_id,resource_id,profile_id,profile_version,cycle_id) DO UPDATE SET
            game_session_id=excluded.game_session_id,epoch=excluded.epoch,quality=excluded.quality,body=excluded.body
            """, [("$character", character.ToString()), ("$resource", candidate.ResourceId), ("$profile", ev.ProfileId),
                  ("$version", ev.ProfileVersion), ("$cycle", cycle), ("$session", ev.GameSessionId.ToString()),
                  ("$epoch", ev.ConnectionEpochId?.ToString()), ("$quality", quality), ("$body", ContractJson.Serialize(view))]);
        return IngestOutcome.APPLIED;
    }

    /// <summary>
    /// Returns every character ordered by id, with the display name taken from the stored identity
    /// evidence and a flag telling whether a stable game id is set.
    /// </summary>
    public IReadOnlyList<CharacterView> ReadCharacters()
    {
        lock (_gate)
        {
            using var command = Command(null, """
                SELECT character_id,region,server,stable_game_id,identity_json FROM characters
                ORDER BY character_id LIMIT 10001
                """);
            using var rows = command.ExecuteReader();
            var result = new List<CharacterView>();
            while (rows.Read())
            {
                // The query asks for 10001 rows so that more than 10000 characters throws instead
                // of returning a truncated list.
                if (result.Count == 10000)
                    throw new InvalidDataException("角色只读快照超过一万条上限，不能展示截断后的角色列表。");
                var identity = ContractJson.Deserialize<IdentityEvidence>(rows.GetString(4));
                result.Add(new CharacterView(Guid.Parse(rows.GetString(0)), identity.DisplayName,
                    rows.GetString(1), rows.GetString(2), !rows.IsDBNull(3)));
            }
            return result;
        }
    }
    /// <summary>
    /// Returns resource views for one character, or for all characters when characterId is null,
    /// ordered by character and resource, with the same 10000-row ceiling as ReadCharacters.
    /// </summary>
    public IReadOnlyList<ResourceStateView> ReadResources(Guid? characterId = null)
    {
        lock (_gate)
        {
            using var command = Command(null, """
                SELECT body,quality FROM resource_state WHERE $character IS NULL OR character_id=$character
                ORDER BY character_id,resource_id LIMIT 10001
                """, [("$character", characterId?.ToString())]);
            using var rows = command.ExecuteReader();
            var result = new List<ResourceStateView>();
            while (rows.Read())
            {
                if (result.Count == 10000)
                    throw new InvalidDataException("资源只读快照超过一万条上限，不能展示截断后的资源列表。");
                // The quality column replaces whatever quality the stored body carries.
                result.Add(ContractJson.Deserialize<ResourceStateView>(rows.GetString(0)) with { Quality = rows.GetString(1) });
            }
            return result;
        }
    }
}
