/*
 * Gives CompanionStore a private record pairing a combat invalidation request with its hash,
 * state, receipt and reason.
 */
namespace Companion.Core;

public sealed partial class CompanionStore : IDisposable
{
    # region Nested types

    /// <summary>
    /// As a positional record, its properties are init-only and two entries are equal when all five
    /// values match.
    /// </summary>
    private sealed record CombatInvalidationEntry(
        ProductCombatInvalidation Request,
        string SourceHash,
        string State,
        string ReceiptJson,
        string Reason);

    #endregion
}
