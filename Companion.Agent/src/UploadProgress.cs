/*
 * Immutable snapshot of one capture's upload queue state, message, registered and digest-verified
 * object counts, and optional next attempt time.
 */
namespace Companion.Agent;

public sealed record UploadProgress(
    Guid CaptureId,
    UploadQueueState State,
    string Message,
    int RegisteredObjects,
    int TotalObjects,
    int DigestVerifiedObjects,
    DateTimeOffset? NextAttemptUtc);
