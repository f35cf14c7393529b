/*
 * Immutable record tracking a combat package's queue state, grant attempts and optional ids.
 */
namespace Companion.Core;

public sealed record ProductCombatQueueItem(
	ProductCombatPackage Package,
	ProductCombatQueueState State,
	string LastReason,
	int GrantAttempt,
	Guid? CombatId,
	string? VersionId);
