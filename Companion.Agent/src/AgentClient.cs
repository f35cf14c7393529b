/*
 * Wraps the device's HTTP calls to the companion cloud and checks that each answer echoes what was
 * asked before handing it back. Every call goes through SendAsync, which first checks the
 * synchronization stop flag and adds the bearer token. For a request with a body it also adds that
 * body's idempotency key, and it maps transport failures to network errors. Refusals go through
 * Failure, which may cancel the shared statistics or research source so that later gate checks
 * (Statistics, Research, Product) refuse before any traffic. Product calls need statistics
 * authorization, and capture calls need research authorization and a valid capture id.
 */
using System.Net;
using System.Net.Http.Headers;
using Companion.Core;

namespace Companion.Agent;

/// <summary>
/// The device's client of the companion cloud API. Every request carries the device token; every
/// mutation carries its pinned idempotency key and exact JSON body. Stopping synchronization, or
/// the statistics or research authorization, cancels the matching token for all runners at once.
/// </summary>
public sealed class AgentClient : IDisposable
{
    /// <summary>
    /// Kept relative, without a leading slash, so new Uri(_base, path) resolves it against the
    /// normalized base rather than the host root.
    /// </summary>
    private const string Api = "api/a2/v1/";
    private readonly Uri _base;
    private readonly HttpClient _http;
    private readonly DeviceToken _token;
    /// <summary>
    /// Nothing here resets these sources, so once cancelled a flag stays set for this client's
    /// lifetime. Only the synchronization and statistics sources can be stopped by a caller; the
    /// research source is cancelled only when Failure classifies a refusal as a research denial.
    /// </summary>
    private readonly CancellationTokenSource _synchronization = new();
    private readonly CancellationTokenSource _statistics = new();
    private readonly CancellationTokenSource _research = new();

    public AgentClient(string apiBase, DeviceToken token) : this(apiBase, token, HttpTransport.Create(TimeSpan.FromSeconds(30))) { }
    /// <summary>
    /// The handler overload gives its HttpClient the same 30-second timeout as the public
    /// constructor's transport.
    /// </summary>
    internal AgentClient(string apiBase, DeviceToken token, HttpMessageHandler handler) : this(apiBase, token, new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) }) { }
    private AgentClient(string apiBase, DeviceToken token, HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(token);
        // The token is checked against the current UTC time before the base address is parsed or
        // any field is stored.
        token.Validate(DateTimeOffset.UtcNow);
        // Uses the same normalization as the upload queue, so both hold the same base string.
        ApiBase = DurableUploadQueue.NormalizeApiBase(apiBase);
        _base = new Uri(ApiBase);
        _token = token;
        _http = http;
    }

    public string ApiBase { get; }
    public Guid DeviceId => _token.DeviceId;

    public bool SynchronizationStopped => _synchronization.IsCancellationRequested;
    public CancellationToken SynchronizationStoppedToken => _synchronization.Token;
    public bool StatisticsSyncAuthorizationStopped => _statistics.IsCancellationRequested;
    public CancellationToken StatisticsSyncAuthorizationStoppedToken => _statistics.Token;
    public bool RawUploadAuthorizationStopped => _research.IsCancellationRequested;
    public CancellationToken RawUploadAuthorizationStoppedToken => _research.Token;

    public void StopSynchronization() => _synchronization.Cancel();
    public void StopStatisticsSyncAuthorization() => _statistics.Cancel();

    public async Task<AgentBootstrap> BootstrapAsync(CancellationToken ct = default)
    {
        // The caller's token is passed on, so cancelling it aborts the read instead of being
        // reported as a lost connection.
        var value = await SendAsync<AgentBootstrap>(HttpMethod.Get, Api + "agent/bootstrap", null, ct).ConfigureAwait(false);
        // The answer is refused unless server time has a zero offset, the minimum version parses,
        // 1 to 64 schema versions are listed and both byte limits are positive.
        Guard.Check(value.ServerTimeUtc.Offset == TimeSpan.Zero && Version.TryParse(value.MinimumCollectorVersion, out _)
            && value.SupportedSchemaVersions is { Length: > 0 and <= 64 } && value.MaxBatchBytes > 0 && value.MaxArtifactBytes > 0, "服务器启动参数无效");
        return value;
    }

    public async Task<ProductSyncState> ProductSyncStateAsync(CancellationToken ct = default)
    {
        // Checked before sending, so a stopped statistics authorization refuses without any
        // network traffic.
        Statistics();
        var value = await SendAsync<ProductSyncState>(HttpMethod.Get, Api + "product/state", null, ct).ConfigureAwait(false);
        // MaxBatchBytes may be at most 512 * 1024 = 524288 bytes, and MaxItems ranges from 1 to
        // 200.
        Guard.Check(value.SchemaVersion == "a2.product-sync/1" && value.MaxItems is > 0 and <= 200 && value.MaxBatchBytes is > 0 and <= 512 * 1024, "产品同步状态无效");
        ProductCaptureAuthorization.ValidateGeneration(value.Generation);
        return value;
    }

    /// <summary>
    /// Sends the delivery's exact request JSON under its operation id. A summary may be sent while
    /// research uploads are disabled only when the caller says so.
    /// </summary>
    public async Task<ReferenceDpsSyncReceipt> SyncReferenceDpsAsync(ReferenceDpsDelivery delivery, bool certificateMayUploadWhileDisabled, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        // The authorization gates run before the request is validated, so a stopped authorization
        // wins over a malformed delivery.
        Product(certificateMayUploadWhileDisabled);
        delivery.Request.Validate();
        // The key is the operation id as 32 digits without hyphens, so every retry of the same
        // delivery reuses it. The body is RequestJson's bytes as they stand, not Request
        // serialized again.
        var body = new JsonMutation("reference-dps-" + delivery.Request.OperationId.ToString("N"), System.Text.Encoding.UTF8.GetBytes(delivery.RequestJson));
        // referenceDps lets Failure pull an item-level error code out of a refusal.
        var receipt = await SendAsync<ReferenceDpsSyncReceipt>(HttpMethod.Post, Api + "reference-dps", body, ct, referenceDps: true).ConfigureAwait(false);
        Contract(() => receipt.Validate(delivery.Request));
        return receipt;
    }

    /// <summary>Sends a batch of product observations under its content-bound key; a receipt per item comes back.</summary>
    public async Task<ProductSyncReceipts> SyncProductEventsAsync(JsonMutation batch, bool certificateMayUploadWhileDisabled, CancellationToken ct = default)
    {
        Product(certificateMayUploadWhileDisabled);
        // The items are read from the batch's own body, so receipts are compared against exactly
        // the bytes that were sent.
        var items = batch.Read<ProductSyncBatch>().Items;
        var value = await SendAsync<ProductSyncReceipts>(HttpMethod.Post, Api + "product/events", batch, ct).ConfigureAwait(false);
        // A batch of 3 items needs exactly 3 receipts, each with a defined outcome and an item id
        // and payload hash that match some sent item.
        Guard.Check(value.SchemaVersion == "a2.product-sync/1" && value.Receipts is not null && value.Receipts.Length == items.Length
            && value.Receipts.All(x => x is not null && Enum.IsDefined(x.Outcome) && items.Any(item => item.ItemId == x.ItemId && item.PayloadHash == x.PayloadHash)), "产品同步回执与批次不一致");
        return value;
    }

    public async Task<ProductCombatInvalidationReceipt> InvalidateProductCombatAsync(ProductCombatInvalidation invalidation, bool certificateMayUploadWhileDisabled, CancellationToken ct = default)
    {
        Product(certificateMayUploadWhileDisabled);
        var body = JsonMutation.Create("combat-invalidation-" + invalidation.OperationId.ToString("N"), invalidation);
        var receipt = await SendAsync<ProductCombatInvalidationReceipt>(HttpMethod.Post, Api + "product/combat-invalidations", body, ct).ConfigureAwait(false);
        Contract(() => receipt.Validate(invalidation));
        return receipt;
    }

    /// <summary>
    /// Inline delivery embeds the compressed report as base64 in the JSON body, keyed by operation
    /// id alone.
    /// </summary>
    public Task<ProductCombatUploadState> SyncProductCombatInlineAsync(ProductCombatPackage package, CancellationToken ct = default) =>
        CombatState(package.Request, Api + "product/combats/inline", JsonMutation.Create("combat-inline-" + package.Request.OperationId.ToString("N"),
            new ProductInlineObject<ProductCombatInit>(package.Request, Convert.ToBase64String(package.CopyCompressedBytes()))), ct);

    public async Task<UploadAuthorization> AuthorizeProductCombatAsync(ProductCombatInit request, int attempt, CancellationToken ct = default)
    {
        // Passing true lets report grants proceed while research uploads are stopped; statistics
        // authorization is still required.
        Product(true);
        // The attempt number is part of the key, so when SyncCombat advances the attempt after a
        // nearly expired grant, the cloud sees a new request and issues a fresh grant.
        var grant = await SendAsync<UploadAuthorization>(HttpMethod.Post, Api + "product/combats/grants",
            JsonMutation.Create($"combat-grant-{request.OperationId:N}-{attempt}", new ProductObjectGrantRequest<ProductCombatInit>(request, attempt)), ct).ConfigureAwait(false);
        // A report grant must name its upload job as its artifact and point at that job's fixed
        // report key.
        Guard.Check(grant.ArtifactId == grant.UploadJobId && grant.ObjectKey == $"aion2-companion/reports/{grant.UploadJobId:D}/report", "战报上传授权无效");
        return grant;
    }

    /// <summary>
    /// The key carries the first 16 characters of the version id's hash, so confirming the same
    /// stored version reuses the key, while a different version gets its own.
    /// </summary>
    public Task<ProductCombatUploadState> ConfirmProductCombatAsync(ProductCombatInit request, Guid combatId, string versionId, CancellationToken ct = default) =>
        CombatState(request, Api + $"product/combats/{combatId:D}/confirm", JsonMutation.Create($"combat-confirm-{request.OperationId:N}-{Hash(versionId)}",
            new ProductObjectConfirmation(request.OperationId, request.Sha256, versionId)), ct, combatId);

    /// <summary>Declares a hit set, and later asks whether all its chunks are verified; the answer is the set's state.</summary>
    public async Task<ProductCombatHitSetState> SyncProductCombatHitSetAsync(ProductCombatHitDeliveryItem set, CancellationToken ct = default)
    {
        Product(true);
        // The set's state changes as its chunks arrive, so each ask is a request of its own; the
        // body itself is the fixed manifest, which the cloud keeps once.
        var body = new JsonMutation($"combat-hit-set-{set.Request.OperationId:N}-{Guid.NewGuid():N}", System.Text.Encoding.UTF8.GetBytes(set.FixedRequestJson));
        var state = await SendAsync<ProductCombatHitSetState>(HttpMethod.Post, Api + $"product/combats/{set.CombatId:D}/hit-sets", body, ct).ConfigureAwait(false);
        // The state must echo the combat and manifest digest, and a REJECTED state must carry a
        // reason.
        Guard.Check(state.CombatId == set.CombatId && state.ManifestSha256 == set.Request.ManifestSha256 && state.State is "EXPECTED" or "VERIFIED" or "REJECTED"
            && (state.State != "REJECTED" || state.Reason is not null), "命中明细回执与请求不一致");
        return state;
    }

    public Task<ProductCombatHitUploadState> SyncProductCombatHitInlineAsync(Guid combatId, ProductCombatHitPackage package, CancellationToken ct = default) =>
        HitState(combatId, package.Request, Api + $"product/combats/{combatId:D}/hits/inline", JsonMutation.Create("combat-hit-inline-" + package.Request.OperationId.ToString("N"),
            new ProductInlineObject<ProductCombatHitInit>(package.Request, Convert.ToBase64String(package.CopyCompressedBytes()))), ct);

    public async Task<UploadAuthorization> AuthorizeProductCombatHitAsync(Guid combatId, ProductCombatHitInit request, int attempt, CancellationToken ct = default)
    {
        Product(true);
        var grant = await SendAsync<UploadAuthorization>(HttpMethod.Post, Api + $"product/combats/{combatId:D}/hits/grants",
            JsonMutation.Create($"combat-hit-grant-{request.OperationId:N}-{attempt}", new ProductObjectGrantRequest<ProductCombatHitInit>(request, attempt)), ct).ConfigureAwait(false);
        // A hit grant's upload job is the combat itself; the object key is then checked against
        // the artifact id, which serves as the hit id.
        Guard.Check(grant.UploadJobId == combatId, "命中块上传授权无效");
        ValidateCombatHitObjectKey(grant.ObjectKey, grant.ArtifactId);
        return grant;
    }

    public Task<ProductCombatHitUploadState> ConfirmProductCombatHitAsync(Guid combatId, ProductCombatHitInit request, Guid hitId, string versionId, CancellationToken ct = default) =>
        HitState(combatId, request, Api + $"product/combats/{combatId:D}/hits/{hitId:D}/confirm", JsonMutation.Create($"combat-hit-confirm-{request.OperationId:N}-{Hash(versionId)}",
            new ProductObjectConfirmation(request.OperationId, request.Sha256, versionId)), ct, hitId);

    /// <summary>
    /// The capture id is read from the create body itself, so Capture checks the answer against the
    /// id that was sent.
    /// </summary>
    public Task<CaptureStatus> CreateCaptureAsync(JsonMutation create, CancellationToken ct = default) =>
        Capture(create.Read<CaptureCreate>().CaptureId, HttpMethod.Post, "", create, ct);

    public async Task AppendTransitionsAsync(Guid captureId, JsonMutation batch, CancellationToken ct = default)
    {
        Research(captureId);
        // The answer is decoded as a capture status but neither checked nor returned.
        await SendAsync<CaptureStatus>(HttpMethod.Post, CapturePath(captureId) + "/transitions", batch, ct).ConfigureAwait(false);
    }

    public async Task<UploadAuthorization> AuthorizeUploadAsync(Guid captureId, JsonMutation grant, CancellationToken ct = default)
    {
        Research(captureId);
        var request = grant.Read<UploadRequest>();
        var value = await SendAsync<UploadAuthorization>(HttpMethod.Post, CapturePath(captureId) + "/uploads", grant, ct).ConfigureAwait(false);
        // The object key must equal CaptureObjectKey for this capture and the artifact named in
        // the grant body.
        Guard.Check(value.ArtifactId == request.ArtifactId && value.ObjectKey == CaptureObjectKey(captureId, request.ArtifactId), "上传授权与对象不一致");
        return value;
    }

    /// <summary>Asks whether the PUT of an upload job reached the object store, and what was registered for it.</summary>
    public async Task<UploadJobStatus> UploadJobStatusAsync(Guid captureId, Guid uploadJobId, CancellationToken ct = default)
    {
        Research(captureId); Guard.Id(uploadJobId);
        var value = await SendAsync<UploadJobStatus>(HttpMethod.Get, CapturePath(captureId) + "/uploads/" + uploadJobId.ToString("D"), null, ct).ConfigureAwait(false);
        // Only GRANTED, STORED or REGISTERED are accepted, and the job id must match the one asked
        // about.
        Guard.Check(value.UploadJobId == uploadJobId && value.State is "GRANTED" or "STORED" or "REGISTERED", "上传任务状态无效");
        return value;
    }

    public async Task<ArtifactReceipt> RegisterArtifactAsync(Guid captureId, JsonMutation registration, CancellationToken ct = default)
    {
        Research(captureId);
        var request = registration.Read<ArtifactRegistration>();
        var receipt = await SendAsync<ArtifactReceipt>(HttpMethod.Post, CapturePath(captureId) + "/artifacts", registration, ct).ConfigureAwait(false);
        // The receipt is checked against the artifact id taken from the registration body that was
        // sent.
        Guard.Receipt(receipt, request.ArtifactId);
        return receipt;
    }

    public Task<CaptureStatus> SealCaptureAsync(Guid captureId, JsonMutation seal, CancellationToken ct = default) =>
        Capture(captureId, HttpMethod.Post, "/seal", seal, ct);

    public Task<CaptureStatus> CaptureStatusAsync(Guid captureId, CancellationToken ct = default) =>
        Capture(captureId, HttpMethod.Get, "", null, ct);

    /// <summary>Archive objects live under the device and capture they describe, named by their digest.</summary>
    public static void ValidateArchiveKey(string objectKey, Guid device, ArchiveUploadRequest request) =>
        Guard.Check(objectKey == $"aion2-companion/archives/{device:D}/{request.CaptureId:D}/{request.Sha256}.zip", "归档对象位置与本机或归档不一致");

    /// <summary>A hit chunk lives beside its combat report, named by its hit id.</summary>
    public static void ValidateCombatHitObjectKey(string objectKey, Guid hitId)
    {
        // A null key becomes an empty array and fails the count check. A key such as
        // aion2-companion/reports/{combat}/hits/{hit} has exactly five segments.
        var parts = objectKey?.Split('/') ?? [];
        // The combat segment only has to be a non-empty hyphenated GUID; the last segment must
        // equal the hit id exactly.
        Guard.Check(parts.Length == 5 && parts[0] == "aion2-companion" && parts[1] == "reports" && Guid.TryParseExact(parts[2], "D", out var combat)
            && combat != Guid.Empty && parts[3] == "hits" && parts[4] == hitId.ToString("D"), "命中块对象位置无效");
    }

    internal static string CaptureObjectKey(Guid captureId, Guid artifactId) => $"aion2-companion/captures/{captureId:D}/{artifactId:D}";

    private static string CapturePath(Guid captureId) => Api + "captures/" + captureId.ToString("D");

    private async Task<CaptureStatus> Capture(Guid captureId, HttpMethod method, string suffix, JsonMutation? body, CancellationToken ct)
    {
        Research(captureId);
        // A POST with no suffix creates a capture on the collection path; every other call goes to
        // the capture's own path.
        var status = await SendAsync<CaptureStatus>(method, method == HttpMethod.Post && suffix == "" ? Api + "captures" : CapturePath(captureId) + suffix, body, ct).ConfigureAwait(false);
        // The status must name the asked capture, list at most 10,000 artifacts and be OPEN,
        // SEALED or PARTIAL.
        Guard.Check(status.CaptureId == captureId && status.Artifacts is { Length: <= 10_000 } && status.State is "OPEN" or "SEALED" or "PARTIAL", "服务器采集状态无效");
        return status;
    }

    private async Task<ProductCombatUploadState> CombatState(ProductCombatInit request, string path, JsonMutation body, CancellationToken ct, Guid? combatId = null)
    {
        Product(true);
        var state = await SendAsync<ProductCombatUploadState>(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
        // Generation, encounter and revision must echo the request. A digest and a non-blank
        // version id are required only for VERIFIED; EXPECTED and REJECTED may lack them.
        Guard.Check(state.CombatId != Guid.Empty && (combatId is null || state.CombatId == combatId) && state.Generation == request.Generation && state.EncounterId == request.EncounterId
            && state.Revision == request.Revision && state.State is "EXPECTED" or "VERIFIED" or "REJECTED"
            && (state.State != "VERIFIED" || (state.Sha256 == request.Sha256 && !string.IsNullOrWhiteSpace(state.VersionId))), "战报回执与请求不一致");
        return state;
    }

    private async Task<ProductCombatHitUploadState> HitState(Guid combatId, ProductCombatHitInit request, string path, JsonMutation body, CancellationToken ct, Guid? hitId = null)
    {
        Product(true);
        var state = await SendAsync<ProductCombatHitUploadState>(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
        // Like CombatState, but the chunk's offset and count must also match, so an answer for
        // another slice of the hit set is refused.
        Guard.Check(state.HitId != Guid.Empty && (hitId is null || state.HitId == hitId) && state.CombatId == combatId && state.Generation == request.Generation
            && state.Offset == request.Offset && state.Count == request.Count && state.State is "EXPECTED" or "VERIFIED" or "REJECTED"
            && (state.State != "VERIFIED" || (state.Sha256 == request.Sha256 && !string.IsNullOrWhiteSpace(state.VersionId))), "命中块回执与请求不一致");
        return state;
    }

    /// <summary>Product statistics go only while statistics sync is authorized.</summary>
    private void Product(bool mayUploadWhileResearchDisabled)
    {
        Statistics();
        // Statistics authorization is always required; a stopped research authorization blocks the
        // call unless the caller allows it.
        Guard.Check(mayUploadWhileResearchDisabled || !RawUploadAuthorizationStopped, "研究上传已停用，产品统计未发送");
    }

    private static void Contract(Action validate)
    {
        // Only InvalidDataException from the receipt check becomes a transport error; any other
        // exception passes unchanged.
        try { validate(); }
        catch (InvalidDataException) { throw new AgentTransportException("云端回执与请求不一致"); }
    }

    /// <summary>
    /// Truncated to 16 characters to keep idempotency keys short.
    /// </summary>
    private static string Hash(string text) => ContractJson.Hash(text)[..16];

    private void Research(Guid captureId)
    {
        Guard.Id(captureId);
        Guard.Check(!RawUploadAuthorizationStopped, "研究上传授权已停止");
    }

    private void Statistics() => Guard.Check(!StatisticsSyncAuthorizationStopped, "统计同步授权已停止");

    private async Task<T> SendAsync<T>(HttpMethod method, string path, JsonMutation? body, CancellationToken ct, bool referenceDps = false)
    {
        // Every request, reads included, is refused once synchronization has been stopped.
        Guard.Check(!SynchronizationStopped, "同步已停止，请重新确认授权");
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token.AccessToken);
        if (body is not null)
        {
            request.Headers.Add("Idempotency-Key", body.IdempotencyKey);
            request.Content = body.Content();
            // Set after Content is assigned, because the header belongs to the content object.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        var mutation = body is not null;
        try
        {
            // Only headers are awaited here; ReadBounded then caps the body at MaxResponseBytes.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Only 200 OK is decoded as success; any other status, other 2xx codes included, is
            // handled by Failure.
            if (response.StatusCode == HttpStatusCode.OK)
                return Guard.Decode<T>(await HttpTransport.ReadBounded(response.Content, HttpTransport.MaxResponseBytes, ct).ConfigureAwait(false), HttpTransport.MaxResponseBytes);
            throw await Failure(response, mutation, referenceDps, ct).ConfigureAwait(false);
        }
        // A connection lost before or while the answer is read leaves the outcome unknown; a read
        // cut off by the caller's own cancellation is that cancellation.
        catch (Exception ex) when (ex is HttpRequestException or IOException && !ct.IsCancellationRequested) { throw HttpTransport.Network(mutation, true); }
        catch (IOException) { throw new OperationCanceledException(ct); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw HttpTransport.Network(mutation, true); }
    }

    /// <summary>
    /// Classifies a refusal. A research or statistics denial stops that authorization for every
    /// runner; an item-level reference DPS error carries its code.
    /// </summary>
    private async Task<AgentTransportException> Failure(HttpResponseMessage response, bool mutation, bool referenceDps, CancellationToken ct)
    {
        // The error body is small; buffering it lets each classifier read it.
        try { await response.Content.LoadIntoBufferAsync(16 * 1024, ct).ConfigureAwait(false); }
        catch (HttpRequestException) { }
        // Both flags are read before either source is cancelled, and cancelling them before the
        // error is built means any runner's next gate check already refuses.
        var research = await HttpTransport.IsResearchAuthorizationDenied(response, ct).ConfigureAwait(false);
        var statistics = await HttpTransport.IsAuthorizationDenied(response, "STATISTICS_SYNC_NOT_AUTHORIZED", ct).ConfigureAwait(false);
        if (research) _research.Cancel();
        if (statistics) _statistics.Cancel();
        // Status receives the research, statistics and capture-deleted findings, so the error it
        // builds can reflect each of them.
        var error = HttpTransport.Status(response, DateTimeOffset.UtcNow, mutation, true, research, statistics,
            await HttpTransport.IsCaptureDeleted(response, ct).ConfigureAwait(false));
        // An item-level code is read only for a final refusal that neither stops synchronization
        // nor denies statistics; otherwise the general error is returned.
        if (referenceDps && !error.Retryable && !error.StopSynchronization && !statistics
            && await HttpTransport.ReadReferenceDpsError(response, ct).ConfigureAwait(false) is { } code)
            return new AgentTransportException(error.Message, error.StatusCode, referenceDpsErrorCode: code);
        return error;
    }

    public void Dispose()
    {
        // Disposes the HttpClient and all three cancellation sources.
        _http.Dispose();
        _synchronization.Dispose(); _statistics.Dispose(); _research.Dispose();
    }
}
