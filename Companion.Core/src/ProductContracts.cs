namespace Companion.Core;

/// <summary>The API base and device that one product store belongs to.</summary>
public sealed record ProductStorageScope(string ApiBase, Guid DeviceId)
{
    /// <summary>
    /// An absolute HTTPS address on the default port with a DNS host, no credentials, query or
    /// fragment, written with a trailing slash.
    /// </summary>
    public ProductStorageScope Normalize()
    {
        ContractJson.Require(Uri.TryCreate(ApiBase, UriKind.Absolute, out var uri), "PRODUCT_STORAGE_SCOPE");
        ContractJson.Require(DeviceId != Guid.Empty && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort && uri.HostNameType == UriHostNameType.Dns && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0,
            "PRODUCT_STORAGE_SCOPE");
        var text = uri.AbsoluteUri;
        return this with { ApiBase = text.EndsWith('/') ? text : text + "/" };
    }
}

/// <summary>The cloud's consent for one product capture, under one product generation.</summary>
public sealed record ProductCaptureAuthorization(Guid CaptureId, Guid ConsentId, string Generation)
{
    public void Validate()
    {
        ContractJson.Require(CaptureId != Guid.Empty && ConsentId != Guid.Empty, "PRODUCT_CAPTURE_AUTHORIZATION");
        ValidateGeneration(Generation);
    }

    /// <summary>A positive canonical decimal that fits a signed 64-bit integer.</summary>
    public static void ValidateGeneration(string? generation) =>
        ContractJson.Require(ContractJson.U64(generation) is > 0 and <= long.MaxValue, "PRODUCT_GENERATION_RANGE");
}

public sealed record ProductResourceSnapshot(ProductStorageScope Scope, CharacterView[] Characters, ResourceStateView[] Resources);

/// <summary>The server's answer for one synced item, matched by id and payload hash.</summary>
public sealed record SyncReceipt(Guid ItemId, string PayloadHash, SyncOutcome Outcome, string? Reason = null, int? RetryAfterSeconds = null);

/// <summary>A closed capture chunk: its sequence range, sizes, digest and seal state.</summary>
public sealed record LocalChunk(Guid ChunkId, Guid CaptureId, string FirstSequence, string LastSequence, long CompressedBytes, long UncompressedBytes, string Sha256, string SealState);
