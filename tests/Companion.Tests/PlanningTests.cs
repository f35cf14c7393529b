/*
 * Tests Aether projection and farming ranking on resource state read back from a real store.
 * StoredAether ingests an identity and then an Aether snapshot with bonus 5 into a fresh database,
 * so each returned state belongs to a new character. Rule builds a rule that expires 30 days after
 * now and whose day start is the UTC midnight of now.
 */
using Companion.Core;

namespace Companion.Tests;

public sealed class PlanningTests
{
    private static AetherRule Rule(DateTimeOffset now, bool corroborated = true) =>
        new("profile-1", 1, "rule-1", corroborated, now.AddDays(30), new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero), 3_600_000, 10, 840, 86_400_000);

    private static ResourceStateView StoredAether(TestClock clock, ulong value)
    {
        var events = new Events(clock); var epoch = Guid.NewGuid();
        using var store = new CompanionStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "plan.db"), clock);
        store.Ingest(events.Identity(epoch, Guid.NewGuid(), 1), false);
        store.Ingest(events.Aether(epoch, 2, value, 5), false);
        return Assert.Single(store.ReadResources());
    }

    [Fact]
    public void StoredAetherIsProjectedByTheRuleAndOnlyWhileTheRuleHolds()
    {
        var clock = new TestClock();
        var state = StoredAether(clock, 800);
        clock.Advance(TimeSpan.FromHours(2));

        var projection = ResourceProjection.Estimate(state, Rule(clock.UtcNow), clock, true);
        // Stored at 08:00 with 800, the rule adds 10 per 3,600,000 ms, so two hours later the base
        // is 820 and the total with the unchanged bonus 5 is 825; the 40 still needed to reach 840
        // takes four hours, putting the cap at 12:00.
        Assert.Equal(("ESTIMATED", "820", "5", "825"), (projection.State, projection.EstimatedBase, projection.EstimatedBonus, projection.EstimatedTotal));
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero), projection.ReachesCapAtUtc);

        // The projection falls back to UNKNOWN when the rule is uncorroborated, when the last
        // argument is false, or when the stored state is in conflict.
        Assert.Equal("UNKNOWN", ResourceProjection.Estimate(state, Rule(clock.UtcNow, corroborated: false), clock, true).State);
        Assert.Equal("UNKNOWN", ResourceProjection.Estimate(state, Rule(clock.UtcNow), clock, false).State);
        Assert.Equal("UNKNOWN", ResourceProjection.Estimate(state with { Quality = "CONFLICT" }, Rule(clock.UtcNow), clock, true).State);
    }

    [Fact]
    public void RankPutsCappingAetherFirstThenResettingQuotasAndSharesOutTheAvailableTime()
    {
        var clock = new TestClock();
        var capping = StoredAether(clock, 830);
        var slow = StoredAether(clock, 100);
        clock.Advance(TimeSpan.FromMinutes(30));
        var rule = Rule(clock.UtcNow);
        QuotaPlanningInput Quota(string remaining) => new("daily", "cycle-1", clock.UtcNow.AddHours(5), "OBSERVED", remaining, true, ResourceKind.QUOTA, QuotaKind.ENTRY);
        CharacterPlanningInput Input(ResourceStateView aether, string name, string remaining, long averageMs) =>
            new(aether.CharacterId, name, aether, ResourceProjection.Estimate(aether, rule, clock, true), [Quota(remaining)], averageMs);
        var unknown = Guid.NewGuid();

        var ranked = FarmingPlanner.Rank([
            Input(slow, "乙", "2", 1_200_000), Input(capping, "甲", "1", 1_200_000),
            new(unknown, "丙", null!, null!, [], null)], clock, 1_800_000);

        Assert.Equal(["甲", "乙", "丙"], ranked.Select(x => x.DisplayName));
        // 甲, stored close to the 840 cap, ranks first with 310; 乙 follows with 210, and 丙, which
        // has no resource or quota, gets 0 and stays indeterminate.
        Assert.Equal([310, 210, 0], ranked.Select(x => x.Priority));
        Assert.Equal((true, 1_200_000L), (ranked[0].Determinate, ranked[0].SuggestedDurationMs));
        Assert.Equal((false, (long?)null), (ranked[1].Determinate, ranked[1].SuggestedDurationMs));
        Assert.False(ranked[2].Determinate);
        // Listing the same character twice is refused.
        Assert.Throws<InvalidDataException>(() => FarmingPlanner.Rank([Input(slow, "乙", "2", 1), Input(slow, "乙", "2", 1)], clock, 1));
    }
}
