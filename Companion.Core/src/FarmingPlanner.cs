/*
 * Ranks characters for a farming session and splits a shared time budget among them. Rank checks
 * input limits and identities and builds one recommendation per character through Recommend. It
 * sorts by priority, then by position in an optional preferred order, then by CharacterId. It then
 * walks the sorted list, subtracting each determinate suggested duration from the available
 * milliseconds, and downgrades entries that no longer fit. Recommend scores a character from its
 * Aether projection, its confirmed countable quotas and its observed average dungeon time, and
 * clears priority and duration whenever any check leaves doubt.
 */
using System.Globalization;
namespace Companion.Core;
public static class FarmingPlanner
{
    public static IReadOnlyList<FarmingRecommendation> Rank(
        IEnumerable<CharacterPlanningInput> characters,
        IClock clock,
        long availableMs,
        IReadOnlyList<Guid>? preferredCharacterIds = null)
    {
        ArgumentNullException.ThrowIfNull(characters); ArgumentNullException.ThrowIfNull(clock);
        ContractJson.Require(availableMs >= 0, "AVAILABLE_TIME_RANGE");
        // Taking at most 1,001 items means an oversized sequence is never fully enumerated, yet it
        // still fails the length check below.
        var input = characters.Take(1_001).ToArray();
        ContractJson.Require(input.Length <= 1_000, "PLANNER_CHARACTER_LIMIT");
        // Null entries, empty ids and duplicate ids all fail here; short-circuiting tests for null
        // before CharacterId is read.
        ContractJson.Require(input.All(x => x is not null && x.CharacterId != Guid.Empty)
            && input.Select(x => x.CharacterId).Distinct().Count() == input.Length, "PLANNER_CHARACTER_IDENTITY");
        ContractJson.Require(input.All(x => x.Quotas is not null
            && x.Quotas.All(q => q is not null)), "PLANNER_QUOTAS");
        // Bound and validate the configured order, then apply it deterministically; stale IDs that
        // are not in the submitted input are ignored, while empty or duplicate entries fail.
        var preferred = preferredCharacterIds?.Take(1_001).ToArray() ?? [];
        ContractJson.Require(preferred.Length <= 1_000 && preferred.All(id => id != Guid.Empty)
            && preferred.Distinct().Count() == preferred.Length, "PLANNER_PREFERRED_IDENTITIES");
        var supplied = input.Select(x => x.CharacterId).ToHashSet();
        // Indices count only preferred ids that were supplied, so preferred [C, A] with only A
        // supplied gives A index 0.
        var order = preferred.Where(supplied.Contains).Select((id, index) => (id, index))
            .ToDictionary(x => x.id, x => x.index);
        var now = clock.UtcNow;
        var valid = input.Select(character => Recommend(character, now, availableMs)).ToArray();
        // Characters not in the preferred order get int.MaxValue, so they sort after listed ones
        // at equal priority and then by CharacterId, which keeps the output deterministic.
        var ranked = valid.OrderByDescending(x => x.Priority).ThenBy(x =>
            order.GetValueOrDefault(x.CharacterId, int.MaxValue))
            .ThenBy(x => x.CharacterId).ToArray();
        var remaining = availableMs;
        for (var index = 0; index < ranked.Length; index++)
        {
            var item = ranked[index];
            // Indeterminate items and items without a positive duration use no time.
            if (!item.Determinate || item.SuggestedDurationMs is not > 0L)
                continue;
            var required = item.SuggestedDurationMs.Value;
            // Allocation is greedy in rank order: with 100 ms available and durations 60, 50, 30,
            // the first fits (40 left), the second is downgraded, and the third still fits (10
            // left).
            if (required <= remaining)
            {
                remaining -= required;
                continue;
            }
            // A downgraded item keeps its priority and its place in the ranking but loses its
            // duration.
            ranked[index] = item with
            {
                Determinate = false, SuggestedDurationMs = null,
                Reasons =
                [
                    .. item.Reasons,
                    "本次总可用时间已优先分配给前列角色，剩余时间不足，未纳入本次参考安排"
                ]
            };
        }
        return ranked;
    }
    private static FarmingRecommendation Recommend(CharacterPlanningInput input, DateTimeOffset now, long availableMs)
    {
        var reasons = new List<string>();
        var priority = 0;
        var determinate = true;
        // The projection counts only if the Aether observation belongs to this character, is
        // OBSERVED and not in the future, and the ESTIMATED projection was built from that same
        // observation.
        if (input.Aether is null || input.Aether.CharacterId != input.CharacterId
            || input.Aether.Quality != "OBSERVED" || input.Aether.ObservedAtUtc > now
            || input.Projection is null || input.Projection.LastObservedAtUtc != input.Aether.ObservedAtUtc
            || input.Projection.State != "ESTIMATED")
        {
            reasons.Add("奥德未知、过期或存在冲突，建议重新采集后安排");
            determinate = false;
        }
        else
        {
            var minutes = (now - input.Aether.ObservedAtUtc).TotalMinutes;
            reasons.Add($"奥德最后观测于 {Math.Floor(minutes).ToString(CultureInfo.InvariantCulture)} 分钟前；预计值与观测值分开显示");
            // A cap reached within the available time window gives the top priority of 300.
            if (input.Projection.ReachesCapAtUtc is { } cap && cap <= Horizon(now, availableMs))
            {
                priority = 300;
                reasons.Add("自然池预计在可用时间内达到上限，优先避免自然恢复溢出");
            }
        }
        var hasConfirmedQuotaBalance = false;
        foreach (var group in input.Quotas.GroupBy(x => new { x.Group, x.ResourceKind, x.QuotaKind }))
        {
            // Distinct uses the quota type's equality, so exact duplicates collapse, while
            // differing records in one group count as a conflict.
            var quotas = group.Distinct().ToArray();
            if (quotas.Length != 1)
            {
                reasons.Add(group.Key.Group + "：同组同语义配额存在周期或来源冲突，不重复计入、不确定安排");
                determinate = false; continue;
            }
            var quota = quotas[0];
            var isTimeBudget = quota.ResourceKind == ResourceKind.TIME_BUDGET && quota.QuotaKind == QuotaKind.TIME_BUDGET;
            var isCountableQuota = quota.ResourceKind == ResourceKind.QUOTA
                && quota.QuotaKind is QuotaKind.ENTRY or QuotaKind.REWARD_CLAIM or QuotaKind.FINAL_BOSS_CLEAR;
            if (!isTimeBudget && !isCountableQuota)
            {
                reasons.Add(quota.Group + "：配额类型或语义未知，不作为参考安排依据");
                determinate = false; continue;
            }
            // A quota is trusted only with a cycle, an observed remaining value, a corroborated
            // reset rule and a reset strictly after now.
            if (quota.Quality != "OBSERVED" || quota.CycleId is null || quota.ObservedRemaining is null
                || !quota.ResetRuleCorroborated || quota.ResetsAtUtc is null || quota.ResetsAtUtc <= now)
            {
                reasons.Add(quota.Group + "：配额或周期尚未确认，不推断可完成次数");
                determinate = false; continue;
            }
            var remaining = ContractJson.U64(quota.ObservedRemaining);
            // A time budget is only reported; it neither counts as a balance nor raises priority.
            if (isTimeBudget)
            {
                reasons.Add(quota.Group + "：已观测剩余 " + remaining.ToString(CultureInfo.InvariantCulture) + " 毫秒，仅保留时间配额，不替代次数");
                continue;
            }
            var kind = quota.QuotaKind switch
            {
                QuotaKind.ENTRY => "进入次数",
                QuotaKind.FINAL_BOSS_CLEAR => "最终首领剩余配额",
                _ => "领奖次数"
            };
            reasons.Add(quota.Group + "：" + kind + "单独保留，不与其他语义相加；尚未据此校验具体副本和资源消耗");
            hasConfirmedQuotaBalance |= remaining != 0;
            // A reset within 24 hours (86,400,000 ms) gives 200, and Math.Max keeps an earlier
            // 300.
            if (remaining > 0 && quota.ResetsAtUtc is { } reset && reset <= Horizon(now, 86_400_000))
            {
                priority = Math.Max(priority, 200);
                reasons.Add(quota.Group + "：仍有已观测配额，预计 " + (reset - now).TotalHours.ToString("0.#", CultureInfo.InvariantCulture) + " 小时后重置");
            }
        }
        if (!hasConfirmedQuotaBalance)
        {
            determinate = false;
            reasons.Add(input.Quotas.Length == 0
                ? "尚无次数配额观测，暂不纳入参考时间安排"
                : "没有已确认仍有余额的次数配额，暂不纳入参考时间安排");
        }
        var average = input.ObservedAverageDungeonMs;
        if (availableMs == 0)
        {
            determinate = false;
            reasons.Add("当前没有可用时间，不纳入本次参考安排");
        }
        // The observed average becomes the suggested duration; for example, 300 plus 10 gives 310.
        if (average is > 0 && average <= availableMs)
        {
            priority += 10;
            reasons.Add("已观测平均副本耗时在当前可用时间内，仅申请一段角色参考时长，不推断可完成次数");
        }
        else if (average is > 0)
        {
            determinate = false;
            reasons.Add("已观测平均耗时超过当前可用时间");
        }
        else
        {
            determinate = false;
            reasons.Add("尚无可靠副本耗时记录");
        }
        // Every determinate result carries a priority of at least 10, so zeroing the priority here
        // ranks undecided characters after all determinate ones.
        if (!determinate)
        {
            average = null;
            priority = 0;
        }
        return new FarmingRecommendation(input.CharacterId, input.DisplayName, priority, reasons.ToArray(), determinate, average);
    }
    private static DateTimeOffset Horizon(DateTimeOffset now, long milliseconds)
    {
        // This is the whole milliseconds left before MaxValue, rounded down; longer spans clamp to
        // MaxValue instead of overflowing.
        var max = (DateTimeOffset.MaxValue - now).Ticks / TimeSpan.TicksPerMillisecond;
        return milliseconds < max ? now.AddTicks(milliseconds * TimeSpan.TicksPerMillisecond) : DateTimeOffset.MaxValue;
    }
}
