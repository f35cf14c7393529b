using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Companion.Agent;
using Companion.Core;

namespace Companion.Tests;

[Collection("Console")]
public sealed class UploadTests
{
    /// <summary>A sealed capture folder: two artifact files and the manifest that lists them.</summary>
    private static PreparedCaptureUpload Prepare(Guid device)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var started = DateTimeOffset.UtcNow.AddMinutes(-5);
        started = new DateTimeOffset(started.Ticks - started.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
        var create = new CaptureCreate(Guid.NewGuid(), Guid.NewGuid(), "1.2.0", "upstream-1", started, false);
        var files = new List<PreparedUploadFile>(); var entries = new JsonArray();
        foreach (var (kind, name) in new[] { ("RAW_SEGMENTS", "raw/segment-0.bin"), ("OBSERVATIONS", "observations.bin") })
        {
            var bytes = RandomNumberGenerator.GetBytes(4_096);
            var path = Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllBytes(path, bytes);
            var request = new UploadRequest(Guid.NewGuid(), kind, 0, bytes.Length, bytes.Length * 2, Convert.ToHexStringLower(SHA256.HashData(bytes)));
            files.Add(new PreparedUploadFile(request, path));
            entries.Add(new JsonObject { ["artifact_id"] = request.ArtifactId, ["relative_path"] = name, ["kind"] = kind, ["compressed_size"] = request.CompressedSize,
                ["uncompressed_size"] = request.UncompressedSize, ["sha256"] = request.Sha256, ["seal_state"] = "SEALED" });
        }
        var manifest = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["format"] = "a2cap/1", ["synthetic"] = false, ["capture_id"] = create.CaptureId, ["device_id"] = device, ["collector_version"] = "1.2.0",
            ["upstream_commit"] = "upstream-1", ["started_at_utc"] = started, ["artifacts"] = entries, ["privacy"] = new JsonObject { ["scope"] = "RESEARCH_RAW_APPROVED" },
        }.ToJsonString());
        var manifestPath = Path.Combine(folder, "manifest.json"); File.WriteAllBytes(manifestPath, manifest);
        var run = Guid.NewGuid();
        TransitionBatch[] transitions = [new([new TaskTransition(Guid.NewGuid(), run, 1, TaskState.ASSIGNED, TaskState.SEALED, started, "1000", "USER_CANCELLED", [], TaskResult.INTERRUPTED)])];
        return new PreparedCaptureUpload(device, create, transitions, manifestPath, manifest, [.. files], TaskResult.INTERRUPTED, Devices.Api);
    }

    private static string ObjectKey(PreparedCaptureUpload capture, int artifact) =>
        $"aion2-companion/captures/{capture.Create.CaptureId:D}/{capture.Artifacts[artifact].Request.ArtifactId:D}";

    [Fact]
    public async Task EnqueuedCaptureIsCreatedUploadedRegisteredAndSealedWithVerifiedDigests()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token(); var state = Devices.State();
        var capture = Prepare(token.DeviceId);
        using (var queue = new DurableUploadQueue(state, Devices.Api, token.DeviceId)) Assert.Equal(capture.Create.CaptureId, queue.Enqueue(capture));
        await Devices.SynchronizeUntil(cloud, state, token, false, true, " DigestsVerified 3/3 ");

        using var reopened = new DurableUploadQueue(state, Devices.Api, token.DeviceId);
        var progress = Assert.Single(reopened.ReadSnapshot());
        Assert.Equal((UploadQueueState.DigestsVerified, 3, 3), (progress.State, progress.RegisteredObjects, progress.DigestVerifiedObjects));
        Assert.Equal(File.ReadAllBytes(capture.Artifacts[0].FullPath), cloud.State.LatestObject(ObjectKey(capture, 0)));
    }

    private static async Task<UploadProgress> Run(CloudHost cloud, DurableUploadQueue queue, AgentClient agent, Func<UploadProgress, bool> until,
        Func<CancellationToken, Task<bool>>? consent = null, HttpMessageHandler? objects = null, IClock? clock = null)
    {
        using var transfer = new CosObjectTransfer(["localhost"], new SystemClock(), objects ?? cloud.Handler);
        using var stop = new CancellationTokenSource();
        await using var runner = new UploadRunner(queue, agent, transfer, consent ?? (_ => Task.FromResult(true)), clock);
        var run = runner.RunAsync(stop.Token);
        await Devices.Until(() => run.IsCompleted || until(queue.ReadSnapshot().Single()));
        stop.Cancel(); await run;
        return queue.ReadSnapshot().Single();
    }

    [Fact]
    public async Task ArtifactChangedOnDiskAfterEnqueueIsQuarantinedAndNeverSent()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token(); var capture = Prepare(token.DeviceId);
        using var queue = new DurableUploadQueue(Devices.State(), Devices.Api, token.DeviceId);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        queue.Enqueue(capture);
        File.WriteAllBytes(capture.Artifacts[1].FullPath, new byte[4_096]);

        var progress = await Run(cloud, queue, agent, x => x.State == UploadQueueState.Quarantined);
        Assert.Equal((UploadQueueState.Quarantined, 1), (progress.State, progress.RegisteredObjects));
        Assert.Equal(0, cloud.State.ObjectCount(ObjectKey(capture, 1)));
    }

    [Fact]
    public async Task PutCutOffAfterSendingIsReconciledWithoutASecondObject()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token(); var capture = Prepare(token.DeviceId);
        using var queue = new DurableUploadQueue(Devices.State(), Devices.Api, token.DeviceId);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        queue.Enqueue(capture);

        var objects = new CutOffAfterFirstPut(cloud.Handler);
        var progress = await Run(cloud, queue, agent, x => x.State == UploadQueueState.DigestsVerified, objects: objects);
        Assert.Equal((UploadQueueState.DigestsVerified, 3), (progress.State, objects.Puts));
        Assert.Equal(1, cloud.State.ObjectCount(ObjectKey(capture, 0)));
    }

    [Fact]
    public async Task WithdrawnResearchConsentParksTheQueueUntilResumed()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token(); var capture = Prepare(token.DeviceId);
        using var queue = new DurableUploadQueue(Devices.State(), Devices.Api, token.DeviceId);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        queue.Enqueue(capture);

        Assert.Equal(UploadQueueState.AuthorizationStopped, (await Run(cloud, queue, agent, _ => false, _ => Task.FromResult(false))).State);
        Assert.Equal(0, cloud.State.ObjectCount(ObjectKey(capture, 0)));
        queue.ResumeAuthorized();
        Assert.Equal(UploadQueueState.DigestsVerified, (await Run(cloud, queue, agent, x => x.State == UploadQueueState.DigestsVerified)).State);
    }

    [Fact]
    public async Task CaptureNeedingAttentionGoesAgainAfterRequestRetry()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token(); var capture = Prepare(token.DeviceId);
        using var queue = new DurableUploadQueue(Devices.State(), Devices.Api, token.DeviceId);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        queue.Enqueue(capture);
        var skewed = new TestClock { UtcNow = DateTimeOffset.UtcNow.AddMinutes(-10) };

        Assert.Equal(UploadQueueState.NeedsAttention, (await Run(cloud, queue, agent, x => x.State == UploadQueueState.NeedsAttention, clock: skewed)).State);
        queue.RequestRetry(capture.Create.CaptureId);
        Assert.Equal(UploadQueueState.DigestsVerified, (await Run(cloud, queue, agent, x => x.State == UploadQueueState.DigestsVerified)).State);
    }

    [Fact]
    public async Task ArchiveIsPutUnderItsGrantAndRefusedOnceChangedAfterIt()
    {
        await using var cloud = await CloudHost.StartAsync();
        var device = Guid.NewGuid(); var path = Path.Combine(Devices.State(), "capture.zip");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(10_000));
        var request = await ArchiveUploadRequest.FromFileAsync(Guid.NewGuid(), path);
        var key = $"aion2-companion/archives/{device:D}/{request.CaptureId:D}/{request.Sha256}.zip";
        var grant = new ArchiveUploadAuthorization("UPLOAD_REQUIRED", key, "https://localhost/" + key, "PUT",
            new() { ["Content-Length"] = request.ByteSize, ["Content-Type"] = "application/zip", ["Content-MD5"] = request.Md5, ["x-cos-meta-sha256"] = request.Sha256 },
            DateTimeOffset.UtcNow.AddMinutes(10).ToUniversalTime());
        using var transfer = new CosObjectTransfer(["localhost"], new SystemClock(), cloud.Handler);

        await transfer.PutArchiveAsync(grant, request, device, path, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(path), cloud.State.LatestObject(key));
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(10_000));
        await Assert.ThrowsAsync<AgentTransportException>(() => transfer.PutArchiveAsync(grant, request, device, path, CancellationToken.None));
        Assert.Throws<AgentTransportException>(() => AgentClient.ValidateArchiveKey(key, Guid.NewGuid(), request));
        Assert.Equal(1, cloud.State.ObjectCount(key));
    }

    /// <summary>Delivers the first object PUT, then loses its answer, as a dropped connection would.</summary>
    private sealed class CutOffAfterFirstPut(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        private int _puts;
        public int Puts => _puts;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            if (request.Method == HttpMethod.Put && Interlocked.Increment(ref _puts) == 1) { response.Dispose(); throw new HttpRequestException("connection reset"); }
            return response;
        }
    }
}
