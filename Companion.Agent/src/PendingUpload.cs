/*
 * Two immutable positional records hold queued upload and artifact state, and PendingArtifact
 * derives its upload request from its grant mutation.
 */
namespace Companion.Agent;
internal sealed record PendingUpload(Guid Id, string Phase, int TransitionIndex, int Attempts, JsonMutation Create, JsonMutation Seal);
/// <summary>
/// Request is not stored: each access reads it anew from Grant.
/// </summary>
internal sealed record PendingArtifact(
    Guid Id,
    string Path,
    JsonMutation Grant,
    string Stage,
    int GrantGeneration,
    Guid? UploadJobId,
    DateTimeOffset? ExpiresAtUtc,
    int PutAttempts,
    JsonMutation? Registration,
    string? ProviderVersion,
    string? ProviderEtag)
{ internal UploadRequest Request => Grant.Read<UploadRequest>(); }
