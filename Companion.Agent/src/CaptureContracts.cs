using Companion.Core;

namespace Companion.Agent;

/// <summary>The cloud's receipt for one registered artifact object.</summary>
public sealed record ArtifactReceipt(Guid ReceiptId, Guid ArtifactId, string Status, string Sha256Claimed, string? Sha256Verified, string? PinnedVersionId);

/// <summary>Opens a research capture on the cloud for one task assignment.</summary>
public sealed record CaptureCreate(Guid CaptureId, Guid AssignmentId, string CollectorVersion, string UpstreamCommit, DateTimeOffset StartedAtUtc, bool Synthetic);

/// <summary>One ordered batch of task transitions of a capture.</summary>
public sealed record TransitionBatch(TaskTransition[] Transitions);

/// <summary>Describes one sealed artifact file; it is also the body of the artifact's upload grant request.</summary>
public sealed record UploadRequest(Guid ArtifactId, string ArtifactKind, int ChunkIndex, long CompressedSize, long UncompressedSize, string Sha256);

/// <summary>The cloud's view of one capture and each artifact it lists.</summary>
public sealed record CaptureStatus(Guid CaptureId, string State, CaptureArtifactStatus[] Artifacts);

public sealed record CaptureArtifactStatus(Guid ArtifactId, string Sha256, string Status, string? VersionId);

/// <summary>
/// A grant to PUT one object: where, with which headers, until when. ImmutabilityStrategy
/// VERSIONED means the store keeps each PUT as its own version.
/// </summary>
public sealed record UploadAuthorization(
    Guid UploadJobId,
    Guid ArtifactId,
    string ObjectKey,
    string UploadUrl,
    string Method,
    Dictionary<string, string> RequiredHeaders,
    DateTimeOffset ExpiresAtUtc,
    string ImmutabilityStrategy);

/// <summary>What the object store answered to one PUT.</summary>
public sealed record ObjectPutReceipt(long Size, string Sha256, string? RequestId, string? VersionId, DateTimeOffset CompletedAtUtc);

/// <summary>
/// The cloud's answer to "did the PUT of this upload job arrive?": the provider's id of that PUT
/// and the version it stored, once it did.
/// </summary>
public sealed record UploadJobStatus(Guid UploadJobId, Guid ArtifactId, string State, string? ProviderEtag, string? ProviderVersionId);

internal static class SourceAuthenticity
{
    /// <summary>
    /// Reads the stream to its end and returns its SHA-256 digest, refusing a size or digest other
    /// than the expected ones.
    /// </summary>
    internal static async Task<byte[]> VerifySha256Async(Stream stream, long expectedSize, string expectedSha256, CancellationToken ct)
    {
        Guard.Sha(expectedSha256);
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[64 * 1024];
        long total = 0;
        for (int read; (read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0;)
        {
            total += read;
            Guard.Check(total <= expectedSize, "本地对象大小已改变，不能上传");
            sha.AppendData(buffer, 0, read);
        }
        var digest = sha.GetHashAndReset();
        Guard.Check(total == expectedSize && Convert.ToHexStringLower(digest) == expectedSha256, "本地对象损坏或被修改，不能上传");
        return digest;
    }
}
