/*
 * Immutable value record with candidate and unconfirmed counts and an already-captured flag;
 * equality compares all three.
 */
namespace Companion.Core;
public sealed record class ProductCombatCandidateBatchResult(int CandidateCount, int UnconfirmedCount, bool AlreadyCaptured);
