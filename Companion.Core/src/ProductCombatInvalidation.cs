/*
 * Describes a request to invalidate one capture's encounter up to a given revision, plus the
 * receipt that must echo that request. The request's Validate checks the generation, non-empty
 * ids, a positive revision and the single allowed reason. The receipt's Validate first revalidates
 * the request, then compares itself against it.
 */
namespace Companion.Core;

/// <summary>
/// Closed-domain invalidation notification.
/// Carries no actor, local path, assignment id, handle, or entitlement/storage
/// form.
/// </summary>
public sealed record ProductCombatInvalidation(
    Guid OperationId,
    string Generation,
    Guid CaptureId,
    Guid EncounterId,
    int ThroughRevision,
    string Reason)
{
    /// <summary>
    /// Validate accepts only this reason, so any other value fails the scope check.
    /// </summary>
    public const string IdentityInvalidatedReason = "SELF_IDENTITY_INVALIDATED";
    public const int MaximumBytes = 1024;

    public void Validate()
    {
        ProductCaptureAuthorization.ValidateGeneration(Generation);
        ContractJson.Require(
            OperationId != Guid.Empty
            && CaptureId != Guid.Empty
            && EncounterId != Guid.Empty
            && ThroughRevision > 0
            && Reason == IdentityInvalidatedReason,
            "PRODUCT_COMBAT_INVALIDATION_SCOPE");
    }
}

public sealed record ProductCombatInvalidationReceipt(
    Guid OperationId,
    string Generation,
    Guid CaptureId,
    Guid EncounterId,
    int ThroughRevision,
    string Reason,
    string State)
{
    public void Validate(ProductCombatInvalidation request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A bad request fails here under its own scope code before any receipt fields are
        // compared.
        request.Validate();
        // Every field must match exactly, so a receipt with revision 4 for a request through
        // revision 5 is rejected.
        ContractJson.Require(
            State == "APPLIED"
            && OperationId == request.OperationId
            && Generation == request.Generation
            && CaptureId == request.CaptureId
            && EncounterId == request.EncounterId
            && ThroughRevision == request.ThroughRevision
            && Reason == request.Reason,
            "PRODUCT_COMBAT_INVALIDATION_RECEIPT");
    }
}
