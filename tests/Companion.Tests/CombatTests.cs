/*
 * Exercises CombatStatistics by feeding it damage hits, coverage windows and capture gaps measured
 * from a fixed start, then checking the report built at a kill. Encounter, Hit and the shared
 * attributions build the inputs. The tests check totals and DPS, how gaps or late changes affect
 * quality flags and the revision, and which hits are refused.
 */
using Companion.Core;

namespace Companion.Tests;

public sealed class CombatTests
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);

    private static CombatStatistics Encounter(bool startObserved = true) => new(new CombatEncounterStart(Guid.NewGuid(), Start,
        new CombatContext("dungeon-1", "boss-1", "normal", Guid.NewGuid()), true, startObserved, false, "parser-1", "profile-1", false));

    private static CombatDamageObservation Hit(long offsetMs, ulong damage, CombatAttribution? who, string skill = "skill-1", bool? critical = false) =>
        new(Guid.NewGuid(), offsetMs, "actor-1", skill, "group-1", damage, true, critical, false, who!);

    private static readonly CombatAttribution Self = new(Guid.NewGuid(), "self", true, Guid.NewGuid(), "本人", "job-1");
    private static readonly CombatAttribution Ally = new(Guid.NewGuid(), "ally", false, Guid.NewGuid(), "队友", "job-2");
    /// <summary>
    /// The kill ends 2,500 ms after Start, which sets the report's duration and the window that
    /// every hit must fall inside.
    /// </summary>
    private static readonly CombatEncounterEnd Kill = new(Start.AddMilliseconds(2_500), true, true, "KILL", true);

    [Fact]
    public void DamageCoverageAndEndBuildAReportWhoseTotalsAndDpsFollowFromTheInput()
    {
        var combat = Encounter();
        Assert.True(combat.ObserveDamage(Hit(100, 1_000, Self, critical: true)));
        Assert.True(combat.ObserveDamage(Hit(1_200, 500, Self, "skill-2")));
        Assert.True(combat.ObserveDamage(Hit(2_400, 250, Ally)));
        Assert.True(combat.ObserveCoverage(new CombatCoverageWindow(Guid.NewGuid(), 0, 2_500)));

        var snapshot = combat.BuildSnapshot(Kill);
        var report = snapshot.Report;
        Assert.Equal((2_500L, "KILL", "COMPLETE", 1), (report.DurationMs, report.Result, report.Quality.Coverage, report.Revision));
        var self = report.Participants.Single(x => x.IsSelf);
        // Self deals 1,000 + 500 = 1,500 over 2,500 ms, so encounter DPS is 1,500 / 2.5 s = 600;
        // the ally's 250 is not counted here.
        Assert.Equal(("1500", 600m), (self.TotalDamage, report.EncounterDps(self)));
        Assert.Equal(["1", "1"], self.Skills.Select(x => x.HitCount));
        Assert.Equal("1", self.Skills.Single(x => x.SkillId == "skill-1").CriticalCount);
        // Self's timeline holds three entries across the encounter, including a zero entry where
        // only the ally hit.
        Assert.Equal(["1000", "500", "0"], report.Timeline.Where(x => x.ParticipantId == self.ParticipantId).Select(x => x.Damage));
        Assert.Equal(3, snapshot.Hits.Length);
        Assert.Equal(report.Revision, combat.Build(Kill).Revision);
    }

    [Fact]
    public void GapsAndUnobservedStartMakeAKillUnestablishedAndAppliedChangesRaiseTheRevision()
    {
        var combat = Encounter(startObserved: false);
        combat.ObserveDamage(Hit(100, 1_000, Self));
        combat.ObserveCoverage(new CombatCoverageWindow(Guid.NewGuid(), 0, 2_500));
        Assert.True(combat.ObserveGap(new CombatCaptureGap(Guid.NewGuid(), 1_000, 2_000, "PACKET_LOSS")));

        var report = combat.Build(Kill);
        Assert.Equal(("UNKNOWN", "PARTIAL"), (report.Result, report.Quality.Coverage));
        Assert.Contains("MIDSTREAM_START", report.Quality.Flags);
        Assert.Contains("CAPTURE_GAPS", report.Quality.Flags);
        Assert.Null(report.EncounterDps(report.Participants[0]));
        // The gap from 1,000 to 2,000 ms removes 1,000 ms from the 2,500 ms of coverage, leaving
        // 1,500 ms observed; because the kill is unestablished, encounter DPS is null.
        Assert.Equal(1_500, report.Participants[0].ObservedDurationMs);

        // A hit with no attribution still counts as an applied change, so the next build carries
        // revision 2 and flags unattributed damage.
        combat.ObserveDamage(Hit(200, 10, null!));
        var next = combat.Build(Kill);
        Assert.Equal(2, next.Revision);
        Assert.Contains("UNATTRIBUTED_DAMAGE", next.Quality.Flags);
    }

    [Fact]
    public void ConflictingRepeatsAndOutOfWindowDamageAreRefused()
    {
        var combat = Encounter();
        var hit = Hit(100, 1_000, Self);
        Assert.True(combat.ObserveDamage(hit));
        Assert.False(combat.ObserveDamage(hit));
        // An exact repeat returns false, but the same hit id carrying different damage throws.
        Assert.Throws<InvalidDataException>(() => combat.ObserveDamage(hit with { Damage = 1 }));
        // New hits whose attribution contradicts one already seen are refused: the self
        // participant under another label, or a second participant also claiming to be self.
        Assert.Throws<InvalidDataException>(() => combat.ObserveDamage(Hit(100, 1, Self with { DisplayLabel = "别名" })));
        Assert.Throws<InvalidDataException>(() => combat.ObserveDamage(Hit(100, 1, Ally with { ParticipantId = "other", IsSelf = true })));
        // The hit at 3,000 ms is accepted when observed but lies past the 2,500 ms end, so
        // building the report with Kill throws.
        combat.ObserveDamage(Hit(3_000, 1, Self));
        Assert.Throws<InvalidDataException>(() => combat.Build(Kill));
    }
}
