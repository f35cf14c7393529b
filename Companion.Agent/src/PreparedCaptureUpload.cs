/*
 * Immutable record that bundles a device's capture create request, transition batches, manifest
 * path and UTF-8 bytes, artifacts, client result and API base.
 */
using Companion.Core;

namespace Companion.Agent;

public sealed record PreparedCaptureUpload(
    Guid DeviceId,
    CaptureCreate Create,
    TransitionBatch[] Transitions,
    string ManifestPath,
    byte[] ManifestUtf8,
    PreparedUploadFile[] Artifacts,
    TaskResult ClientResult,
    string ApiBase);
