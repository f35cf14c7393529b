/*
 * Accumulates damage events, coverage windows and capture gaps for one encounter under a single
 * lock, then turns them into a per-participant damage report. Each Observe method is idempotent by
 * its id: an identical repeat returns false, a different record under the same id is rejected, and
 * each accepted record bumps a version counter. Build derives the duration, intersects coverage
 * with bounded gaps, tallies damage per participant, per skill and per one-second bucket, and
 * lists evidence codes for whatever is uncertain. BuildSnapshot calls Build and adds the raw
 * events in time order.
 */
using System.Globalization;

namespace Companion.Core;

/// <summary>
/// Builds one already-bounded encounter using deterministic bucket order and explicitly attributed damage.
/// </summary>
public sealed class CombatStatistics
{
    public const int MaximumEvents = 200_000;
    public const int MaximumParticipants = 128;
    public const int MaximumSkillsPerParticipant = 1_024;
    public const int MaximumSkillEntries = 8_192;
    public const int MaximumCoverageWindows = 4_096;
    public const int MaximumGaps = 4_096;
    public const int MaximumTimelineBuckets = 200_000;
    public const long MaximumDurationMs = 7_200_000;

    /// <summary>
    /// Every public method locks this object; Monitor locks are reentrant, which lets BuildSnapshot
    /// call Build while already holding it.
    /// </summary>
    private readonly object gate = new();
    private readonly CombatEncounterStart start;
    private readonly Dictionary<Guid, CombatDamageObservation> damage = [];
    private readonly Dictionary<Guid, CombatCoverageWindow> coverage = [];
    private readonly Dictionary<Guid, CombatCaptureGap> gaps = [];
    private readonly Dictionary<string, ParticipantIdentity> participants = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each (participant, skill) pair to the group id first seen for it; later events for the
    /// same pair must carry the same group id.
    /// </summary>
    private readonly Dictionary<(string Id, string Skill), string> skillGroups = [];
    private readonly Dictionary<string, int> skillCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Running sum of all accepted damage, checked by Build against the per-participant totals of
    /// the report.
    /// </summary>
    private ulong totalDamage;
    /// <summary>
    /// Incremented by every accepted observation, so Build can tell whether anything changed since
    /// the last report.
    /// </summary>
    private long version;
    /// <summary>
    /// Starts at -1 so that the first Build never matches and raises revision from 0 to 1.
    /// </summary>
    private long lastBuildVersion = -1;
    private int revision;
    private CombatEncounterEnd? lastEnd;

    public CombatStatistics(CombatEncounterStart start)
    {
        ArgumentNullException.ThrowIfNull(start);
        ContractJson.Require(start.EncounterId != Guid.Empty && start.StartedAtUtc.Offset == TimeSpan.Zero
            && start.Context is not null && start.Context.SceneEpochId != Guid.Empty, "COMBAT_START");
        Text(start.ParserVersion, "PARSER_VERSION");
        Text(start.ProfileId, "PROFILE_ID");
        Optional(start.Context.DungeonKey, "DUNGEON_KEY");
        Optional(start.Context.BossKey, "BOSS_KEY");
        Optional(start.Context.DifficultyKey, "DIFFICULTY_KEY");
        this.start = start;
    }

    public bool ObserveDamage(CombatDamageObservation observation)
    {
        lock (gate)
        {
            ArgumentNullException.ThrowIfNull(observation);
            if (damage.TryGetValue(observation.EventId, out var existing))
            {
                ContractJson.Require(existing == observation, "DAMAGE_EVENT_CONFLICT");
                return false;
            }
            // A zero offset is allowed; the upper bound matches the longest duration Build
            // accepts.
            ContractJson.Require(observation.EventId != Guid.Empty && damage.Count < MaximumEvents
                && observation.OffsetMs is >= 0 and <= MaximumDurationMs, "DAMAGE_EVENT_LIMIT");
            Optional(observation.ActorId, "ACTOR_ID"); Optional(observation.SkillId, "SKILL_ID"); Optional(observation.SkillGroupId, "SKILL_GROUP_ID");
            // A critical flag is only meaningful on an event that counts as a hit, so non-hits
            // must leave it null.
            ContractJson.Require(observation.CountsAsHit || observation.IsCritical is null, "CRITICAL_WITHOUT_APPLICABLE_HIT");
            var identity = Identity(observation);
            var newParticipant = !participants.TryGetValue(identity.Id, out var priorIdentity);
            // Record equality means a known participant id must come back with the same self flag,
            // character id, label and job code.
            ContractJson.Require(newParticipant || priorIdentity == identity, "PARTICIPANT_IDENTITY_CONFLICT");
            ContractJson.Require(!newParticipant || participants.Count < MaximumParticipants, "COMBAT_PARTICIPANT_LIMIT");
            // Only checked when the participant is new; a repeat of the existing self participant
            // passes.
            ContractJson.Require(!newParticipant || !identity.IsSelf || !participants.Values.Any(x => x.IsSelf), "MULTIPLE_SELF_PARTICIPANTS");
            var skill = Skill(observation);
            var newSkill = !skillGroups.TryGetValue((identity.Id, skill), out var priorGroup);
            ContractJson.Require(newSkill || priorGroup == observation.SkillGroupId, "SKILL_GROUP_CONFLICT");
            var skillCount = skillCounts.GetValueOrDefault(identity.Id);
            // Reads as "not new, or both limits hold": the per-participant limit and the overall
            // limit only apply when a new skill entry would be added.
            ContractJson.Require(!newSkill || skillCount < MaximumSkillsPerParticipant && skillGroups.Count < MaximumSkillEntries, "COMBAT_SKILL_LIMIT");
            // The overflow check runs before the first dictionary is changed, so a failing check
            // leaves all state as it was.
            var newTotal = Add(totalDamage, observation.Damage);
            damage.Add(observation.EventId, observation);
            if (newParticipant) participants.Add(identity.Id, identity);
            if (newSkill) { skillGroups.Add((identity.Id, skill), observation.SkillGroupId); skillCounts[identity.Id] = skillCount + 1; }
            totalDamage = newTotal; version++;
            return true;
        }
    }

    public bool ObserveCoverage(CombatCoverageWindow observation)
    {
        lock (gate)
        {
            ArgumentNullException.ThrowIfNull(observation);
            if (coverage.TryGetValue(observation.EvidenceId, out var existing))
            {
                ContractJson.Require(existing == observation, "COVERAGE_EVIDENCE_CONFLICT");
                return false;
            }
            ContractJson.Require(observation.EvidenceId != Guid.Empty && coverage.Count < MaximumCoverageWindows, "COVERAGE_LIMIT");
            Range(observation.StartOffsetMs, observation.EndOffsetMs);
            coverage.Add(observation.EvidenceId, observation); version++;
            return true;
        }
    }

    public bool ObserveGap(CombatCaptureGap observation)
    {
        lock (gate)
        {
            ArgumentNullException.ThrowIfNull(observation);
            if (gaps.TryGetValue(observation.EvidenceId, out var existing))
            {
                ContractJson.Require(existing == observation, "GAP_EVIDENCE_CONFLICT");
                return false;
            }
            ContractJson.Require(observation.EvidenceId != Guid.Empty && gaps.Count < MaximumGaps
                && observation.StartOffsetMs is null == observation.EndOffsetMs is null, "GAP_LIMIT");
            Text(observation.Reason, "GAP_REASON");
            if (observation.StartOffsetMs is long start) Range(start, observation.EndOffsetMs!.Value);
            gaps.Add(observation.EvidenceId, observation); version++;
            return true;
        }
    }

    public CombatReport Build(CombatEncounterEnd end)
    {
        lock (gate)
        {
            ArgumentNullException.ThrowIfNull(end);
            ContractJson.Require(end.EndedAtUtc.Offset == TimeSpan.Zero
                && (end.ObservedDurationMs is not null || end.EndedAtUtc >= start.StartedAtUtc)
                && end.Result is "KILL" or "WIPE" or "ABORTED" or "UNKNOWN", "COMBAT_END");
            // Without an observed duration, wall-clock time is used, truncated to whole
            // milliseconds: 2.5009 s gives 2500.
            var duration = end.ObservedDurationMs ?? (end.EndedAtUtc - start.StartedAtUtc).Ticks / TimeSpan.TicksPerMillisecond;
            // Damage may sit exactly at the duration; Build puts it in the last second below.
            ContractJson.Require(duration is >= 0 and <= MaximumDurationMs
                && damage.Values.All(x => x.OffsetMs <= duration), "COMBAT_OBSERVATION_WINDOW");
            // Rounds up to whole seconds: 2500 ms gives 3 buckets, 0 ms gives none.
            var seconds = (duration + 999) / 1000;
            // Widened to UInt128 so the product cannot overflow before it is compared against the
            // bucket limit.
            ContractJson.Require((UInt128)(ulong)seconds * (ulong)participants.Count <= (UInt128)MaximumTimelineBuckets, "COMBAT_TIMELINE_LIMIT");
            // Keeps gaps that have no offsets or that overlap the range from 0 to duration.
            var intersecting = gaps.Values.Where(x => x.StartOffsetMs is null || x.StartOffsetMs < duration && x.EndOffsetMs > 0).ToArray();
            // An unbounded gap voids all coverage, so coveredMs becomes 0 and the encounter cannot
            // be exact.
            var covered = intersecting.Any(x => x.StartOffsetMs is null) ? [] : CoveredIntervals(duration, intersecting);
            var coveredMs = covered.Sum(x => x.End - x.Start);
            var complete = start.StartObserved && end.EndObserved && end.DurationConfirmed;
            // Exact needs observed boundaries, confirmed context, no intersecting gaps, no
            // duplicate doubt, and coverage of every millisecond.
            var exact = duration > 0 && complete && start.ContextConfirmed
                && intersecting.Length == 0 && !start.DuplicateUncertain && coveredMs == duration;
            List<string> evidence = ["NDPS_RDPS_NOT_PROVIDED"];
            if (end.ObservedDurationMs is not null) evidence.Add("DURATION_MONOTONIC");
            if (!start.StartObserved) evidence.Add("MIDSTREAM_START");
            if (!end.EndObserved) evidence.Add("END_UNOBSERVED");
            if (!complete) evidence.Add("ENCOUNTER_DURATION_UNKNOWN");
            if (!start.ContextConfirmed) evidence.Add("CONTEXT_UNCONFIRMED");
            if (intersecting.Length > 0) evidence.Add("CAPTURE_GAPS");
            if (start.DuplicateUncertain) evidence.Add("DUPLICATE_UNCERTAIN");
            if (damage.Values.Any(x => x.Attribution is null)) evidence.Add("UNATTRIBUTED_DAMAGE");
            if (damage.Values.Any(x => x.IsSummon && x.Attribution is null)) evidence.Add("SUMMON_OWNERSHIP_UNKNOWN");
            if (damage.Values.Any(x => x.CountsAsHit && x.IsCritical is null)) evidence.Add("CRITICAL_JUDGEMENT_UNKNOWN");
            if (duration == 0) evidence.Add("ZERO_MILLISECOND_DURATION");
            if (coveredMs < duration) evidence.Add("COVERAGE_INCOMPLETE");
            // A claimed KILL is only kept when the encounter is exact; any result also needs an
            // observed end and confirmed result evidence, otherwise UNKNOWN is reported.
            var established = end.EndObserved && end.ResultEvidenceConfirmed && (end.Result != "KILL" || exact) ? end.Result : "UNKNOWN";
            if (established != end.Result) evidence.Add("RESULT_NOT_ESTABLISHED");
            var totals = new Dictionary<string, ulong>(StringComparer.Ordinal);
            var skillTotals = new Dictionary<(string Participant, string Skill), SkillTotals>();
            var denominator = new Dictionary<(string Participant, long Second), ulong>();
            foreach (var attempt in damage.Values)
            {
                var identity = Identity(attempt).Id; var skill = Skill(attempt);
                totals[identity] = Add(totals.GetValueOrDefault(identity), attempt.Damage);
                var skillKey = (identity, skill); var oldSkill = skillTotals.GetValueOrDefault(skillKey);
                // The critical denominator counts only events whose critical flag is known, so
                // unknown events dilute neither count.
                skillTotals[skillKey] = new(Add(oldSkill.Damage, attempt.Damage), oldSkill.Hits + (attempt.CountsAsHit ? 1UL : 0UL),
                    oldSkill.Critical + (attempt.IsCritical == true ? 1UL : 0UL), oldSkill.Denominator + (attempt.IsCritical is null ? 0UL : 1UL));
                // Clamping puts an event at exactly the duration into the last bucket: with
                // duration 2000, offset 2000 becomes 1999 and lands in second 1.
                if (duration > 0) { var key = (identity, Math.Min(attempt.OffsetMs, duration - 1) / 1000); denominator[key] = Add(denominator.GetValueOrDefault(key), attempt.Damage); }
            }
            // The capacity cast is bounded by the timeline limit checked above.
            var parts = new List<CombatParticipant>(); var buckets = new List<CombatBucket>((int)seconds * participants.Count);
            // Ordinal ordering of participants and skills keeps report rows in the same order on
            // every build.
            foreach (var participant in participants.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                var skillRows = skillTotals.Where(x => x.Key.Participant == participant.Id).OrderBy(x => x.Key.Skill, StringComparer.Ordinal)
                    .Select(x => new CombatSkill(x.Key.Skill, skillGroups[x.Key], U64(x.Value.Damage), U64(x.Value.Hits), U64(x.Value.Critical), U64(x.Value.Denominator))).ToArray();
                parts.Add(new(participant.Id, participant.IsSelf, participant.CharacterId, participant.Label, participant.JobCode, U64(totals.GetValueOrDefault(participant.Id)), coveredMs, skillRows));
                // The interval pointer restarts for each participant because every participant
                // walks the same shared covered list.
                var index = 0;
                for (long second = 0; second < seconds; second++)
                {
                    // The last bucket is shorter: duration 2500 gives lengths 1000, 1000 and 500.
                    var from = second * 1000; var length = Math.Min(1000L, duration - from); long bucketCoverage = 0;
                    while (index < covered.Length && covered[index].End <= from) index++;
                    for (var r = index; r < covered.Length && covered[r].Start < from + length; r++)
                        bucketCoverage += Math.Max(0, Math.Min(covered[r].End, from + length) - Math.Max(covered[r].Start, from));
                    buckets.Add(new(participant.Id, from, length, U64(denominator.GetValueOrDefault((participant.Id, second))), bucketCoverage));
                }
            }
            ContractJson.Require(revision < int.MaxValue, "COMBAT_REVISION_LIMIT");
            // Rebuilding with no new observations and an equal end keeps the same revision;
            // anything else advances it by one.
            var next = lastBuildVersion == version && lastEnd == end ? revision : revision + 1;
            var report = new CombatReport("a2.combat-report/1", start.Synthetic, start.EncounterId, next, "encounter-dps/1", start.ParserVersion, start.ProfileId,
                start.StartedAtUtc, end.EndedAtUtc, duration, established, start.Context,
                new(exact ? "COMPLETE" : coverage.Count == 0 ? "UNKNOWN" : "PARTIAL", intersecting.Length, start.DuplicateUncertain, evidence.ToArray()), [.. parts], [.. buckets]);
            report.Validate();
            // Recomputes the sum from the formatted report totals, so the output must account for
            // every unit of accepted damage.
            ContractJson.Require(report.Participants.Aggregate(0UL, (sum, x) => Add(sum, ContractJson.U64(x.TotalDamage))) == totalDamage, "COMBAT_DAMAGE_CONSERVATION");
            // State is stored only after every check has run, so a failed build does not advance
            // the revision.
            revision = next; lastBuildVersion = version; lastEnd = end; return report;
        }
    }

    public CombatHitSnapshot BuildSnapshot(CombatEncounterEnd end)
    {
        lock (gate)
        {
            var report = Build(end);
            // Sorting by offset with the event id as a tie-breaker gives a stable order even when
            // events share a millisecond.
            var hits = damage.Values.OrderBy(x => x.OffsetMs).ThenBy(x => x.EventId).Select(x => new CombatHitDetail(x.EventId, x.OffsetMs,
                Identity(x).Id, Skill(x), x.SkillGroupId, U64(x.Damage), x.CountsAsHit, x.IsCritical, x.IsSummon)).ToArray();
            return new(report, hits);
        }
    }

    /// <summary>
    /// Sweeps sorted change points, counting open coverage windows and open gaps; a span counts as
    /// covered only while at least one window is open and no gap is. Example, duration 2500:
    /// coverage 0 to 3000 and gap 1000 to 1500 give points 0, 1000, 1500 and 2500 (clamped),
    /// producing 0 to 1000 and 1500 to 2500, 2000 ms in all.
    /// </summary>
    private (long Start, long End)[] CoveredIntervals(long duration, CombatCaptureGap[] gaps)
    {
        var points = new SortedDictionary<long, (int Coverage, int Gap)>();
        void Change(long at, int coverage, int gap)
        {
            // Clamping to the duration stops windows that run past the end from counting time
            // after it.
            at = Math.Min(at, duration); var old = points.GetValueOrDefault(at); points[at] = (old.Coverage + coverage, old.Gap + gap);
        }
        foreach (var window in coverage.Values) { Change(window.StartOffsetMs, 1, 0); Change(window.EndOffsetMs, -1, 0); }
        foreach (var gap in gaps) { Change(gap.StartOffsetMs!.Value, 0, 1); Change(gap.EndOffsetMs!.Value, 0, -1); }
        var result = new List<(long Start, long End)>(); long last = 0; int coverageCount = 0, gapCount = 0;
        foreach (var point in points)
        {
            if (point.Key > last && coverageCount > 0 && gapCount == 0)
                if (result.Count > 0 && result[^1].End == last) result[^1] = (result[^1].Start, point.Key); else result.Add((last, point.Key));
            coverageCount += point.Value.Coverage; gapCount += point.Value.Gap; last = point.Key;
        }
        return [.. result];
    }

    private static ParticipantIdentity Identity(CombatDamageObservation damage)
    {
        var attribution = damage.Attribution;
        if (attribution is null)
        {
            // Unattributed events are grouped by summon flag and actor id; all events that have no
            // actor id share one key.
            var key = "unattributed:" + (damage.IsSummon ? "summon:" : "actor:") + (damage.ActorId is null ? "missing" : "id:" + damage.ActorId);
            return new(key, false, null, damage.IsSummon ? "未归属召唤物" : "未确认单位", null);
        }
        ContractJson.Require(attribution.EvidenceId != Guid.Empty && attribution.CharacterId != Guid.Empty, "COMBAT_ATTRIBUTION_EVIDENCE");
        Text(attribution.ParticipantId, "PARTICIPANT_ID"); Text(attribution.DisplayLabel, "PARTICIPANT_LABEL"); Optional(attribution.JobCode, "JOB_CODE");
        // The prefix keeps attributed keys apart from the unattributed ones built above.
        return new("participant:" + attribution.ParticipantId, attribution.IsSelf, attribution.CharacterId, attribution.DisplayLabel, attribution.JobCode);
    }

    /// <summary>
    /// Events without a skill id are all tallied under one skill key.
    /// </summary>
    private static string Skill(CombatDamageObservation damage) => damage.SkillId ?? "unknown";

    private static void Range(long from, long to) =>
        ContractJson.Require(from >= 0 && to > from && to <= MaximumDurationMs, "COMBAT_COVERAGE_RANGE");

    private static void Text(string value, string field) => ContractJson.Text(value, field, 256);

    private static void Optional(string? value, string field)
    {
        if (value is not null) Text(value, field);
    }

    /// <summary>
    /// Invariant culture keeps the digits free of the current locale.
    /// </summary>
    private static string U64(ulong value) => value.ToString(CultureInfo.InvariantCulture);

    private static ulong Add(ulong left, ulong right)
    {
        // Written as a subtraction so that the check itself cannot overflow.
        ContractJson.Require(right <= ulong.MaxValue - left, "COMBAT_DAMAGE_U64_OVERFLOW");
        return left + right;
    }

    private sealed record ParticipantIdentity(string Id, bool IsSelf, Guid? CharacterId, string Label, string? JobCode);
    /// <summary>
    /// The default value is all zeros, which is what GetValueOrDefault returns for a skill not seen
    /// yet.
    /// </summary>
    private readonly record struct SkillTotals(ulong Damage, ulong Hits, ulong Critical, ulong Denominator);
}
