/*
 * Immutable positional records carrying read-side data: an ingest's outcome, effective event and
 * task transitions; a character's identity; a resource observation with its provenance; and an
 * outbox item.
 */
namespace Companion.Core;

public sealed record IngestResult(
	IngestOutcome Outcome,
	DomainEvent EffectiveEvent,
	IReadOnlyList<TaskTransition> Transitions);

public sealed record CharacterView(
	Guid CharacterId,
	string DisplayName,
	string Region,
	string Server,
	bool StableIdentityConfirmed);

public sealed record ResourceStateView(
	Guid CharacterId,
	string ProfileId,
	int ProfileVersion,
	ResourceObservation Observed,
	Guid ObservationId,
	Guid GameSessionId,
	Guid? ConnectionEpochId,
	string SourceSequence,
	DateTimeOffset ObservedAtUtc,
	string Quality,
	string[] QualityFlags);

/// <summary>
/// LeaseToken is nullable, so an item can exist without a lease.
/// </summary>
public sealed record OutboxItem(
	Guid ItemId,
	string Kind,
	string AggregateId,
	string Payload,
	string PayloadHash,
	int Attempts,
	string? LeaseToken);
