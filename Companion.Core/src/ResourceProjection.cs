/*
 * Turns the last observed resource state into a current estimate under a recovery rule, or
 * explains why no estimate can be made. Estimate runs the rule and state through an ordered list
 * of checks and stops at the first one that fails. If all pass, it counts rule period boundaries
 * crossed since the observation and adds one increment per boundary, up to the natural cap.
 * Projection builds every result, and FloorDiv places each timestamp in a period.
 */
using System.Globalization;
using System.Numerics;

namespace Companion.Core;

/// <summary>从最后可信观测推导当前区间的估算值。</summary>
public static class ResourceProjection
{
    public static AetherProjection Estimate(ResourceStateView state, AetherRule rule, IClock clock, bool noUnobservedActivity)
    {
        state.Observed.Validate(); ContractJson.Require(rule.PeriodMs>0&&rule.Increment>0&&rule.NaturalCap>0&&rule.MaximumAgeMs>0,"PROJECTION_RULE_RANGE");
        // The first failing condition supplies the reason. Because of the clock check, now is
        // never earlier than ObservedAtUtc past this point.
        var now=clock.UtcNow; string? stop = state.Observed.ResourceKind!=ResourceKind.AETHER?"尚无奥德观测":state.Quality=="CONFLICT"?"不同来源存在冲突，需要重新采集":
            state.Quality!="OBSERVED"?"资源观测尚未确认":state.ProfileId!=rule.ProfileId||state.ProfileVersion!=rule.ProfileVersion?"恢复规则与观测版本不一致":
            !rule.Corroborated?"区服恢复规则待核验，仅显示最后观测值":now>=rule.ValidUntilUtc?"恢复规则已过期":
            state.ObservedAtUtc>now?"观测时间晚于当前时间，时钟质量未知":(now-state.ObservedAtUtc).TotalMilliseconds>rule.MaximumAgeMs?"观测已过期，停止自动预测":
            state.Observed.CycleId!=null?"观测带有周期，但恢复规则尚未佐证该周期边界":state.QualityFlags.Any(x=>x is "PARTIAL" or "CAPTURE_GAP" or "DUPLICATE_UNCERTAIN" or "UNOBSERVED_ACTIVITY" or "STATE_SEEDED" or "UTC_ROLLBACK" or "CLOCK_ROLLBACK")?"观测存在连续性或时钟限制，停止自动预测":
            !noUnobservedActivity?"期间可能存在未采集的消费或补给":null;
        // An UNKNOWN result carries no values, only the observation time and the reason.
        if(stop!=null) return Projection("UNKNOWN",null,null,null,null,state.ObservedAtUtc,rule,stop);
        var baseValue=ContractJson.U64(state.Observed.BaseValue); var bonus=ContractJson.U64(state.Observed.BonusValue);
        // A base value above the cap is reported unchanged rather than clamped.
        if(baseValue>rule.NaturalCap)
            return Projection("RULE_CHANGED",baseValue.ToString(CultureInfo.InvariantCulture),bonus.ToString(CultureInfo.InvariantCulture),((BigInteger)baseValue+bonus).ToString(CultureInfo.InvariantCulture),null,state.ObservedAtUtc,rule,"观测值超过规则中的自然池上限；保留原值，不裁剪");
        // Periods are counted from PhaseUtc, so only boundaries crossed count. For example, with a
        // 60000 ms period and phase 0, observing at 59000 and now at 61000 gives 1 elapsed period.
        var phase=rule.PhaseUtc.ToUnixTimeMilliseconds(); var obs=FloorDiv(state.ObservedAtUtc.ToUnixTimeMilliseconds()-phase,rule.PeriodMs); var cur=FloorDiv(now.ToUnixTimeMilliseconds()-phase,rule.PeriodMs);
        long elapsed=Math.Max(0,cur-obs); var estimate=BigInteger.Min(rule.NaturalCap,baseValue+(BigInteger)elapsed*rule.Increment); DateTimeOffset? full=null;
        // Ceiling division finds the periods needed to fill. For example, with cap 10, base 7 and
        // increment 2, (3+1)/2 gives 2 periods after the observed period's start.
        if(baseValue<rule.NaturalCap){var periods=((BigInteger)rule.NaturalCap-baseValue+rule.Increment-1)/rule.Increment; var instant=(BigInteger)phase+(obs+periods)*rule.PeriodMs; if(instant>=DateTimeOffset.MinValue.ToUnixTimeMilliseconds()&&instant<=DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()) full=DateTimeOffset.FromUnixTimeMilliseconds((long)instant);} else full=state.ObservedAtUtc;
        // A fill time is only reported while the rule is still valid and within the maximum
        // observation age.
        if(full is {} f && (f>=rule.ValidUntilUtc||(f-state.ObservedAtUtc).TotalMilliseconds>rule.MaximumAgeMs)) full=null;
        return Projection("ESTIMATED",estimate.ToString(CultureInfo.InvariantCulture),bonus.ToString(CultureInfo.InvariantCulture),(estimate+bonus).ToString(CultureInfo.InvariantCulture),full,state.ObservedAtUtc,rule,"按已佐证规则估算；额外池保持最后观测值");
    }
    private static AetherProjection Projection(string status,string? baseValue,string? bonus,string? total,DateTimeOffset? full,DateTimeOffset observedAt,AetherRule rule,string reason)
        => new(status,baseValue,bonus,total,full,observedAt,rule.RuleVersion,[reason]);
    /// <summary>
    /// Rounds toward negative infinity for times before the phase. For example, -1/60000 gives -1
    /// rather than 0.
    /// </summary>
    private static long FloorDiv(long numerator,long denominator){var q=numerator/denominator;return numerator%denominator<0?q-1:q;}
}
