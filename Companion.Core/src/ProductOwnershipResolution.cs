/*
 * Immutable record carrying one DomainEvent in its Original property.
 */
namespace Companion.Core;

public sealed record ProductOwnershipResolution(DomainEvent Original);
