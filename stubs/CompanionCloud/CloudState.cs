// Stand-in: what the companion cloud and its object store hold, in memory. Every answer is
// computed from what was sent before: receipts, states, grants and digests.
using System.Security.Cryptography;
using System.Text.Json;
using Companion.Agent;
using Companion.Core;
using Microsoft.AspNetCore.Http;

namespace CompanionCloud;

public sealed partial class CloudState
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Hash, IResult Answer)> _answers = [];
    private readonly Dictionary<string, List<StoredObject>> _objects = [];
    private readonly Dictionary<string, Dictionary<string, string>> _signed = [];
    private readonly Dictionary<(Guid Window, long Revision), ReferenceDpsSyncRequest> _summaries = [];
    private readonly Dictionary<Guid, Capture> _captures = [];

    /// <summary>The product generation; raising it makes older local work stale.</summary>
    public string Generation { get; set; } = "1";
    public bool StatisticsAuthorized { get; set; } = true;
    public bool ResearchAuthorized { get; set; } = true;
    /// <summary>Whether combat reports and hits may be sent inline; without it they go through the object store.</summary>
    public bool InlineCombats { get; set; } = true;

    public int ObjectCount(string key) { lock (_gate) return _objects.TryGetValue(key, out var versions) ? versions.Count : 0; }
    public byte[]? LatestObject(string key) { lock (_gate) return _objects.TryGetValue(key, out var versions) ? versions[^1].Bytes : null; }
    public IReadOnlyList<Guid> ReferenceDpsWindows() { lock (_gate) return _summaries.Keys.Select(x => x.Window).Distinct().ToArray(); }

    internal IResult Once(string key, string hash, Func<IResult> answer)
    {
        lock (_gate)
        {
            if (_answers.TryGetValue(key, out var kept))
                return kept.Hash == hash ? kept.Answer : CloudStub.Error(StatusCodes.Status409Conflict, "IDEMPOTENCY_CONFLICT", "同一幂等键对应不同内容。");
            var result = answer();
            _answers[key] = (hash, result);
            return result;
        }
    }

    internal AgentBootstrap Bootstrap() => new(DateTimeOffset.UtcNow, "1.0.0", InlineCombats ? ["a2cap/1", AgentBootstrap.InlineCombatSchemaVersion] : ["a2cap/1"],
        512 * 1024, 64L << 20, ResearchAuthorized, StatisticsAuthorized, AgentBootstrap.SupportedStatisticsConsentVersion);

    internal ProductSyncState ProductState() => new("a2.product-sync/1", Generation, 200, 512 * 1024);

    internal IResult ReferenceDps(byte[] body)
    {
        if (!StatisticsAuthorized) return CloudStub.Error(StatusCodes.Status403Forbidden, "STATISTICS_SYNC_NOT_AUTHORIZED", "统计同步未授权。");
        ReferenceDpsSyncRequest request;
        try { request = ContractJson.Deserialize<ReferenceDpsSyncRequest>(System.Text.Encoding.UTF8.GetString(body), 262_144); request.Validate(); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or FormatException)
        { return CloudStub.Error(StatusCodes.Status422UnprocessableEntity, "REFERENCE_DPS_INVALID", "伤害摘要格式无效。"); }
        if (request.Generation != Generation) return CloudStub.Error(StatusCodes.Status409Conflict, "REFERENCE_DPS_GENERATION_CHANGED", "产品统计版本已更新。");
        var revision = ReferenceDpsSummary.Positive(request.Revision);
        var outcome = "APPLIED";
        if (_summaries.TryGetValue((request.WindowId, revision), out var held))
        {
            if (held.SnapshotSha256 != request.SnapshotSha256) return CloudStub.Error(StatusCodes.Status409Conflict, "REFERENCE_DPS_CONFLICT", "同一窗口修订已有不同内容。");
            outcome = "DUPLICATE";
        }
        else if (_summaries.Keys.Any(x => x.Window == request.WindowId && x.Revision > revision))
            return CloudStub.Error(StatusCodes.Status409Conflict, "REFERENCE_DPS_STALE", "该窗口已有更新的修订。");
        else _summaries[(request.WindowId, revision)] = request;
        return CloudStub.Json(new ReferenceDpsSyncReceipt(request.OperationId, request.WindowId, request.Revision,
            ContractJson.Hash(request.SnapshotJson), outcome, DateTimeOffset.UtcNow));
    }

    internal IResult CreateCapture(byte[] body)
    {
        if (Research() is { } denied) return denied;
        if (Read<CaptureCreate>(body) is not { } create || create.CaptureId == Guid.Empty || create.Synthetic) return Invalid();
        if (_captures.TryGetValue(create.CaptureId, out var held))
            return held.Create == create ? Status(held) : CloudStub.Error(StatusCodes.Status409Conflict, "CAPTURE_CONFLICT", "同一采集编号对应不同内容。");
        return Status(_captures[create.CaptureId] = new Capture(create));
    }

    internal IResult CaptureStatusOf(Guid capture)
    {
        lock (_gate) return Research() ?? (_captures.TryGetValue(capture, out var held) ? Status(held) : Missing());
    }

    internal IResult AppendTransitions(Guid capture, byte[] body)
    {
        if (Research() is { } denied) return denied;
        if (!_captures.TryGetValue(capture, out var held)) return Missing();
        if (Read<TransitionBatch>(body) is not { Transitions.Length: > 0 } batch) return Invalid();
        if (held.State != "OPEN") return CloudStub.Error(StatusCodes.Status409Conflict, "CAPTURE_SEALED", "采集已封存。");
        held.Transitions.Add(batch);
        return Status(held);
    }

    /// <summary>One upload job per artifact: a renewed grant keeps the job and its object key.</summary>
    internal IResult GrantUpload(Guid capture, byte[] body, string host)
    {
        if (Research() is { } denied) return denied;
        if (!_captures.TryGetValue(capture, out var held)) return Missing();
        if (Read<UploadRequest>(body) is not { } request || request.ArtifactId == Guid.Empty || request.CompressedSize is < 0 or > 64L << 20) return Invalid();
        if (held.State != "OPEN") return CloudStub.Error(StatusCodes.Status409Conflict, "CAPTURE_SEALED", "采集已封存。");
        if (!held.Jobs.TryGetValue(request.ArtifactId, out var job))
            held.Jobs[request.ArtifactId] = job = new UploadJob(Guid.NewGuid(), request, $"aion2-companion/captures/{capture:D}/{request.ArtifactId:D}");
        else if (job.Request != request) return CloudStub.Error(StatusCodes.Status409Conflict, "ARTIFACT_CONFLICT", "同一对象标识对应不同内容。");
        return Grant(host, job.Id, request.ArtifactId, job.ObjectKey, request.CompressedSize, request.Sha256);
    }

    internal IResult UploadJobStatusOf(Guid capture, Guid jobId)
    {
        lock (_gate)
        {
            if (Research() is { } denied) return denied;
            if (!_captures.TryGetValue(capture, out var held) || held.Jobs.Values.SingleOrDefault(x => x.Id == jobId) is not { } job) return Missing();
            var stored = _objects.TryGetValue(job.ObjectKey, out var versions) ? versions[^1] : null;
            return CloudStub.Json(new UploadJobStatus(job.Id, job.Request.ArtifactId, job.Receipt is not null ? "REGISTERED" : stored is not null ? "STORED" : "GRANTED",
                stored?.RequestId, stored?.VersionId));
        }
    }

    /// <summary>The digest is verified from the bytes the object store holds for the named version.</summary>
    internal IResult Register(Guid capture, byte[] body)
    {
        if (Research() is { } denied) return denied;
        if (!_captures.TryGetValue(capture, out var held)) return Missing();
        if (Read<ArtifactRegistration>(body) is not { } registration || !held.Jobs.TryGetValue(registration.ArtifactId, out var job) || job.Id != registration.UploadJobId)
            return Invalid();
        var stored = _objects.TryGetValue(job.ObjectKey, out var versions)
            ? versions.SingleOrDefault(x => x.VersionId == registration.ProviderVersionId && x.RequestId == registration.ProviderEtag) : null;
        if (stored is null) return CloudStub.Error(StatusCodes.Status409Conflict, "OBJECT_VERSION_NOT_FOUND", "对象存储中没有该版本。");
        if (job.Receipt is { } kept)
            return kept.PinnedVersionId == stored.VersionId ? CloudStub.Json(kept) : CloudStub.Error(StatusCodes.Status409Conflict, "ARTIFACT_ALREADY_REGISTERED", "对象已登记其他版本。");
        var digest = Convert.ToHexStringLower(SHA256.HashData(stored.Bytes));
        job.Receipt = new ArtifactReceipt(Guid.NewGuid(), job.Request.ArtifactId, digest == job.Request.Sha256 && stored.Bytes.Length == job.Request.CompressedSize
            ? "DIGEST_VERIFIED" : "QUARANTINED", job.Request.Sha256, digest, stored.VersionId);
        return CloudStub.Json(job.Receipt);
    }

    /// <summary>SEALED once the manifest and every artifact it lists are verified; PARTIAL otherwise.</summary>
    internal IResult Seal(Guid capture, byte[] body)
    {
        if (Research() is { } denied) return denied;
        if (!_captures.TryGetValue(capture, out var held)) return Missing();
        if (Read<CaptureSeal>(body) is not { } seal || seal.Manifest.ValueKind != JsonValueKind.Object) return Invalid();
        var manifest = held.Jobs.Values.SingleOrDefault(x => x.Request.ArtifactKind == "MANIFEST" && x.Receipt is not null);
        if (manifest is null || manifest.Request.Sha256 != seal.ManifestSha256) return CloudStub.Error(StatusCodes.Status409Conflict, "MANIFEST_NOT_REGISTERED", "清单对象尚未登记。");
        var listed = seal.Manifest.GetProperty("artifacts").EnumerateArray().Select(x => x.GetProperty("artifact_id").GetGuid());
        held.State = listed.All(id => held.Jobs.TryGetValue(id, out var job) && job.Receipt?.Status == "DIGEST_VERIFIED") ? "SEALED" : "PARTIAL";
        return Status(held);
    }

    /// <summary>
    /// Keeps the bytes as a new version once the length and every digest header agree with the
    /// body; a PUT with no digest, or without a header its grant signed, is refused.
    /// </summary>
    internal IResult PutObject(string key, byte[] body, IHeaderDictionary request, IHeaderDictionary response)
    {
        Dictionary<string, string>? signed;
        lock (_gate) _signed.TryGetValue(key, out signed);
        if (signed?.Any(x => request[x.Key] != x.Value) == true)
            return CloudStub.Error(StatusCodes.Status403Forbidden, "SIGNATURE_DOES_NOT_MATCH", "请求头与上传授权签名不一致。");
        var sha = SHA256.HashData(body);
        var checks = new (string Header, string Expected)[]
        {
            ("x-amz-content-sha256", Convert.ToHexStringLower(sha)), ("x-amz-checksum-sha256", Convert.ToBase64String(sha)),
            ("x-cos-meta-sha256", Convert.ToHexStringLower(sha)), ("Content-MD5", Convert.ToBase64String(MD5.HashData(body))),
        };
        var present = checks.Where(x => request.ContainsKey(x.Header)).ToArray();
        if (request.ContentLength != body.Length || present.Length == 0 || present.Any(x => request[x.Header] != x.Expected
                && !(x.Header == "x-amz-content-sha256" && request[x.Header] == "UNSIGNED-PAYLOAD")))
            return CloudStub.Error(StatusCodes.Status400BadRequest, "BAD_DIGEST", "对象长度或摘要与内容不一致。");
        var stored = new StoredObject(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), body);
        lock (_gate) (_objects.TryGetValue(key, out var versions) ? versions : _objects[key] = []).Add(stored);
        response["x-cos-version-id"] = stored.VersionId;
        response["x-cos-request-id"] = stored.RequestId;
        response.ETag = "\"" + Convert.ToHexStringLower(MD5.HashData(body)) + "\"";
        return Results.Ok();
    }

    private IResult? Research() => ResearchAuthorized ? null : CloudStub.Error(StatusCodes.Status403Forbidden, "RESEARCH_UPLOAD_NOT_AUTHORIZED", "研究上传未授权。");
    private static IResult Missing() => CloudStub.Error(StatusCodes.Status404NotFound, "NOT_FOUND", "没有该记录。");
    private static IResult Invalid() => CloudStub.Error(StatusCodes.Status422UnprocessableEntity, "INVALID_REQUEST", "请求内容无效。");

    private static IResult Status(Capture held) => CloudStub.Json(new CaptureStatus(held.Create.CaptureId, held.State,
        [.. held.Jobs.Values.Select(x => new CaptureArtifactStatus(x.Request.ArtifactId, x.Request.Sha256, x.Receipt?.Status ?? "PENDING", x.Receipt?.PinnedVersionId))]));

    private static T? Read<T>(byte[] body) where T : class
    {
        try { return ContractJson.Deserialize<T>(System.Text.Encoding.UTF8.GetString(body), 524_288); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return null; }
    }

    private sealed record StoredObject(string VersionId, string RequestId, byte[] Bytes);

    private sealed class Capture(CaptureCreate create)
    {
        public CaptureCreate Create { get; } = create;
        public string State { get; set; } = "OPEN";
        public List<TransitionBatch> Transitions { get; } = [];
        public Dictionary<Guid, UploadJob> Jobs { get; } = [];
    }

    private sealed class UploadJob(Guid id, UploadRequest request, string objectKey)
    {
        public Guid Id { get; } = id;
        public UploadRequest Request { get; } = request;
        public string ObjectKey { get; } = objectKey;
        public ArtifactReceipt? Receipt { get; set; }
    }
}
