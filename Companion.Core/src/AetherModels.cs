/*
 * Two immutable positional records with value equality: one holds rule parameters with numeric
 * amounts, the other a projection holding amounts as strings.
 */
namespace Companion.Core;

public sealed record AetherRule(string ProfileId, int ProfileVersion, string RuleVersion, bool Corroborated, DateTimeOffset ValidUntilUtc, DateTimeOffset PhaseUtc, long PeriodMs, ulong Increment, ulong NaturalCap, long MaximumAgeMs);
/// <summary>
/// ReachesCapAtUtc is nullable, while LastObservedAtUtc must always be set.
/// </summary>
public sealed record AetherProjection(string State, string EstimatedBase, string EstimatedBonus, string EstimatedTotal, DateTimeOffset? ReachesCapAtUtc, DateTimeOffset LastObservedAtUtc, string RuleVersion, string[] Reasons);
