/*
 * Immutable planning input record; callers that omit the last two arguments get ResourceKind
 * UNKNOWN and a null QuotaKind.
 */
namespace Companion.Core;

public sealed record QuotaPlanningInput(string Group,string CycleId,DateTimeOffset? ResetsAtUtc,string Quality,string ObservedRemaining,bool ResetRuleCorroborated,ResourceKind ResourceKind=ResourceKind.UNKNOWN,QuotaKind? QuotaKind=null);
