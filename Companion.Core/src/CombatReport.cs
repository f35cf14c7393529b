/*
 * Holds one encounter's summary and checks it against the report contract. Validate runs in
 * stages: header and timing fields, quality rules, size limits and participant uniqueness. It then
 * checks each participant's skills and timeline buckets, whose damage sums must equal that
 * participant's TotalDamage. Each failed check passes a distinct code string to
 * ContractJson.Require. EncounterDps turns a participant's total into damage per second over
 * DurationMs.
 */
namespace Companion.Core;

public sealed record CombatReport(string SchemaVersion, bool Synthetic, Guid EncounterId, int Revision,
    string FormulaVersion, string ParserVersion, string ProfileId, DateTimeOffset StartedAtUtc,
    DateTimeOffset EndedAtUtc, long DurationMs, string Result, CombatContext Context, CombatQuality Quality,
    CombatParticipant[] Participants, CombatBucket[] Timeline)
{
    public void Validate()
    {
        // A null Quality or Flags yields false rather than failing here. The DURATION_MONOTONIC
        // flag lets EndedAtUtc precede StartedAtUtc and lets DurationMs differ from the timestamp
        // difference.
        var monotonic = Quality?.Flags?.Contains("DURATION_MONOTONIC", StringComparer.Ordinal) == true;
        // Without the monotonic flag, DurationMs must equal the timestamp gap truncated to whole
        // milliseconds, so a gap of 1500.9 ms requires exactly 1500.
        ContractJson.Require(SchemaVersion == "a2.combat-report/1" && EncounterId != Guid.Empty && Revision > 0 &&
            DurationMs >= 0 && (monotonic || EndedAtUtc >= StartedAtUtc) && StartedAtUtc.Offset == TimeSpan.Zero &&
            EndedAtUtc.Offset == TimeSpan.Zero && (monotonic || DurationMs == (EndedAtUtc - StartedAtUtc).Ticks / TimeSpan.TicksPerMillisecond) &&
            Result is "KILL" or "WIPE" or "ABORTED" or "UNKNOWN", "COMBAT_HEADER");
        ContractJson.Text(FormulaVersion, "FORMULA_VERSION", 2048); ContractJson.Text(ParserVersion, "PARSER_VERSION", 2048);
        ContractJson.Text(ProfileId, "PROFILE_ID", 2048);
        ContractJson.Require(Context != null && Context.SceneEpochId != Guid.Empty && Quality != null && Quality.CaptureGaps >= 0 &&
            Quality.Coverage is "COMPLETE" or "PARTIAL" or "UNKNOWN" && Quality.Flags is not null && Quality.Flags.Length <= 128, "COMBAT_QUALITY");
        // COMPLETE coverage demands a positive duration, zero capture gaps, no duplicate
        // uncertainty and no unknown-duration flag.
        ContractJson.Require(Quality.Coverage != "COMPLETE" || (DurationMs > 0 && Quality.CaptureGaps == 0 && !Quality.DuplicateUncertain &&
            !Quality.Flags.Contains("ENCOUNTER_DURATION_UNKNOWN", StringComparer.Ordinal)), "COMBAT_COMPLETE_WITH_GAPS");
        ContractJson.Require(Result != "KILL" || Quality.Coverage == "COMPLETE", "COMBAT_KILL_WITHOUT_COMPLETE_COVERAGE");
        foreach (var flag in Quality.Flags!) ContractJson.Text(flag, "COMBAT_QUALITY_FLAG", 2048);
        ContractJson.Require(Participants is not null && Participants.Length <= CombatStatistics.MaximumParticipants && Timeline is not null && Timeline.Length <= CombatStatistics.MaximumTimelineBuckets,
            "COMBAT_LIMIT");
        // Participant ids must be unique, and at most one participant may be marked IsSelf.
        ContractJson.Require(Participants.Select(x => x.ParticipantId).Distinct().Count() == Participants.Length &&
            Participants.Count(x => x.IsSelf) <= 1, "COMBAT_DUPLICATE_PARTICIPANT");
        var ids = Participants.Select(x => x.ParticipantId).ToHashSet(StringComparer.Ordinal);
        ContractJson.Require(Timeline.All(x => ids.Contains(x.ParticipantId)), "TIMELINE_UNKNOWN_PARTICIPANT");
        // BigInteger sums cannot wrap while adding many u64 totals; the grand total is
        // range-checked only at the end.
        System.Numerics.BigInteger overall = 0;
        foreach (var participant in Participants)
        {
            ContractJson.Text(participant.ParticipantId, "PARTICIPANT_ID", 2048);
            ContractJson.Text(participant.DisplayLabel, "PARTICIPANT_LABEL", 2048);
            ContractJson.Require(participant.ObservedDurationMs is >= 0 && participant.ObservedDurationMs <= DurationMs &&
                participant.Skills is not null && participant.Skills.Length <= 10000, "PARTICIPANT_DURATION_SKILLS");
            ContractJson.Require(participant.Skills.Select(x => x.SkillId).Distinct().Count() == participant.Skills.Length, "DUPLICATE_SKILL");
            System.Numerics.BigInteger skillTotal = 0;
            foreach (var skill in participant.Skills)
            {
                ContractJson.Text(skill.SkillId, "SKILL_ID", 2048);
                skillTotal += ContractJson.U64(skill.TotalDamage);
                var hits = ContractJson.U64(skill.HitCount); var crits = ContractJson.U64(skill.CriticalCount); var denom = ContractJson.U64(skill.CriticalDenominator);
                // For example, 3 crits out of 10 eligible hits out of 12 hits passes, but a
                // denominator of 13 fails.
                ContractJson.Require(crits <= denom && denom <= hits, "CRITICAL_DENOMINATOR");
            }
            var total = ContractJson.U64(participant.TotalDamage); overall += total;
            ContractJson.Require(skillTotal == total, "SKILL_DAMAGE_CONSERVATION");
            // nextStart makes each participant's buckets non-overlapping in offset order, though
            // gaps between them are allowed.
            System.Numerics.BigInteger bucketTotal = 0; long nextStart = 0;
            foreach (var bucket in Timeline.Where(x => x.ParticipantId == participant.ParticipantId).OrderBy(x => x.OffsetMs))
            {
                // Writing the end check as subtraction avoids overflow; with DurationMs 2500, a
                // bucket at offset 2000 with width 1000 fails because 1000 exceeds 500.
                ContractJson.Require(bucket.OffsetMs >= nextStart && bucket.WidthMs is > 0 and <= 1000 && bucket.CoveredMs is >= 0 && bucket.CoveredMs <= bucket.WidthMs &&
                    bucket.OffsetMs <= DurationMs && bucket.WidthMs <= DurationMs - bucket.OffsetMs, "TIMELINE_RANGE");
                bucketTotal += ContractJson.U64(bucket.Damage); nextStart = checked(bucket.OffsetMs + bucket.WidthMs);
            }
            // A participant with no buckets passes only if its total is zero, unless the whole
            // report has zero duration and an empty timeline.
            ContractJson.Require((DurationMs == 0 && Timeline.Length == 0) || bucketTotal == total, "TIMELINE_DAMAGE_CONSERVATION");
        }
        ContractJson.Require(overall <= ulong.MaxValue, "COMBAT_DAMAGE_U64_OVERFLOW");
    }
    /// <summary>
    /// Flags is assumed non-null as Validate requires. For example, 10000 damage over 3000 ms gives
    /// 3333.333.
    /// </summary>
    public decimal? EncounterDps(CombatParticipant participant) => DurationMs == 0 || Quality.Flags!.Contains("ENCOUNTER_DURATION_UNKNOWN", StringComparer.Ordinal) ? null :
        Math.Round(ContractJson.U64(participant.TotalDamage) * 1000m / DurationMs, 3, MidpointRounding.AwayFromZero);
}
