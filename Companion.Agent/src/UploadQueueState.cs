/*
 * Lifecycle states the runner assigns to a queued upload, from waiting through stop, quarantine
 * and completion.
 */
namespace Companion.Agent;

public enum UploadQueueState
{
    Queued = 0,
    Uploading = 1,
    WaitingRetry = 2,
    NeedsAttention = 3,
    AuthorizationStopped = 4,
    Quarantined = 5,
    Registered = 6,
    DigestsVerified = 7,
}
