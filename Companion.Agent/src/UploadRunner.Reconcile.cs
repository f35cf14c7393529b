namespace Companion.Agent;

public sealed partial class UploadRunner
{
    /// <summary>
    /// Settles an artifact whose PUT was begun: a pinned registration is sent again; otherwise the
    /// cloud says whether the object arrived. An object that arrived is registered as it is, and
    /// only one that never arrived is put again under its original grant request.
    /// </summary>
    private async Task Reconcile(PendingUpload upload, PendingArtifact artifact, CancellationToken ct)
    {
        await Authorized(upload, ct).ConfigureAwait(false);
        if (artifact.Registration is null)
        {
            Guard.Check(artifact.UploadJobId is not null, "待核对对象缺少上传任务标识");
            UploadJobStatus job = await _agent.UploadJobStatusAsync(upload.Id, artifact.UploadJobId.Value, ct).ConfigureAwait(false);
            Guard.Check(job.ArtifactId == artifact.Id, "上传任务与待核对对象不一致");
            if (job.State == "GRANTED")
            {
                _queue.Reput(upload.Id, artifact, renew: false);
                _queue.State(upload.Id, UploadQueueState.Queued, "对象尚未到达存储，将按原授权申请重新发送。");
                return;
            }
            _queue.EnsureRegistration(upload.Id, artifact, new ObjectPutReceipt(artifact.Request.CompressedSize, artifact.Request.Sha256,
                job.ProviderEtag, job.ProviderVersionId, _clock.UtcNow));
            artifact = _queue.Artifact(upload.Id)!;
        }
        ArtifactReceipt receipt = await _agent.RegisterArtifactAsync(upload.Id, artifact.Registration!, ct).ConfigureAwait(false);
        _queue.Registered(upload.Id, artifact, receipt);
        _queue.State(upload.Id, UploadQueueState.Queued, "对象已登记并锁定版本。");
    }
}
