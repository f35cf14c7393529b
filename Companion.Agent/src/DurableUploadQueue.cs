/*
 * Keeps a durable SQLite queue of capture uploads for one API base and device, stored under a
 * scope directory derived from both. Enqueue checks a prepared capture against its sealed manifest
 * and the files on disk, then pins every request body and idempotency key in one transaction. A
 * single consumer, claimed through AcquireConsumer, takes the oldest ready capture from Next,
 * reads its transitions and artifacts through Transition and Artifact, and records each step with
 * Advance, State, SaveGrant, BeginPut, EnsureRegistration, Registered and Reput. After
 * construction, every method that touches the database does so under _gate on one connection, and
 * Transaction sets _transaction so that Command attaches it to each command issued inside. Public
 * methods let callers read progress and ask for retries, status refreshes or resumption, and
 * Dispose refuses to run while the consumer slot is held.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Companion.Core;
using Microsoft.Data.Sqlite;

namespace Companion.Agent;

public sealed class DurableUploadQueue : IDisposable
{
    /// <summary>
    /// Serializes all use of the single connection and of _transaction, which SqliteConnection does
    /// not allow to be shared between threads.
    /// </summary>
    readonly object _gate = new();
    readonly SqliteConnection _db;
    /// <summary>
    /// Lock file opened with FileShare.None and held until Dispose, so a second queue for the same
    /// scope fails when it tries to open the file.
    /// </summary>
    readonly FileStream _writer;
    bool _disposed;
    /// <summary>
    /// Consumer slot flag, 0 when free and 1 when held; AcquireConsumer sets it, ReleaseConsumer
    /// clears it, and Dispose reads it.
    /// </summary>
    int _consumer;
    public Guid DeviceId { get; }
    public string ApiBase { get; }

    public string DatabasePath { get; }
    public DurableUploadQueue(string stateRoot, string apiBase, Guid deviceId)
    {
        Guard.Id(deviceId);
        ApiBase = NormalizeApiBase(apiBase);
        DeviceId = deviceId;
        Guard.Check(Path.IsPathFullyQualified(stateRoot), "上传队列目录必须是本地绝对路径");
        CheckLocalPath(Path.GetFullPath(stateRoot));
        // The scope is the lowercase hex SHA-256 of the normalized API base, a dash, and the
        // device id in N format (32 hex digits, no hyphens), so each server and device pair gets
        // its own database.
        string scope = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ApiBase))) + "-" + deviceId.ToString("N");
        var root = Path.Combine(Path.GetFullPath(stateRoot), scope);
        CheckLocalPath(root);
        Directory.CreateDirectory(root);
        DatabasePath = Path.Combine(root, "upload-queue.db");
        // Covers the database, the lock file and the -wal and -shm side files that SQLite creates
        // in WAL mode; none of them may be reached through a reparse point.
        foreach (var suffix in new[] { "", ".writer.lock", "-wal", "-shm" }) CheckLocalPath(DatabasePath + suffix);
        // Opened before the database, so a concurrent owner makes this throw before the database
        // is touched.
        _writer = new FileStream(DatabasePath + ".writer.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Pooling is off, so disposing the connection closes the file instead of returning it to a
        // pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString());
        try
        {
            _db.Open();
            // WAL with synchronous=FULL makes each commit durable once it returns, foreign_keys
            // makes transitions and artifacts rows require an existing capture, and busy_timeout
            // waits up to 5000 ms on a locked file.
            Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;");
            Execute("CREATE TABLE IF NOT EXISTS queue_scope(version INTEGER NOT NULL,api_base TEXT NOT NULL,device_id TEXT NOT NULL);");
            // An existing scope row must show version 1, the same normalized API base and the
            // device id in D format; an empty table passes, and the next statement inserts the row
            // only when none exists.
            using (var command = Command("SELECT version,api_base,device_id FROM queue_scope"))
                using (var reader = command.ExecuteReader()) if (reader.Read()) Guard.Check(reader.GetInt32(0) == 1 && reader.GetString(1) == ApiBase && reader.GetString(2) == deviceId.ToString("D"), "上传队列的版本或归属不匹配");
            Execute("INSERT INTO queue_scope SELECT 1,$api,$device WHERE NOT EXISTS(SELECT 1 FROM queue_scope)", ("$api", ApiBase), ("$device", deviceId.ToString("D")));
            // captures holds per-capture state plus the pinned create and seal mutations,
            // transitions holds the ordered batches, and artifacts holds each object's stage, its
            // pinned grant and registration, and the provider data returned for it.
            Execute("""
            CREATE TABLE IF NOT EXISTS captures(id TEXT PRIMARY KEY,fingerprint TEXT NOT NULL,state TEXT NOT NULL,phase TEXT NOT NULL,
                transition_index INTEGER NOT NULL DEFAULT 0,attempts INTEGER NOT NULL DEFAULT 0,next_at TEXT,message TEXT NOT NULL,
                create_key TEXT NOT NULL,create_body BLOB NOT NULL,seal_key TEXT NOT NULL,seal_body BLOB NOT NULL);
            CREATE TABLE IF NOT EXISTS transitions(capture_id TEXT NOT NULL,ordinal INTEGER NOT NULL,request_key TEXT NOT NULL,body BLOB NOT NULL,
                PRIMARY KEY(capture_id,ordinal),FOREIGN KEY(capture_id) REFERENCES captures(id));
            CREATE TABLE IF NOT EXISTS artifacts(capture_id TEXT NOT NULL,id TEXT NOT NULL,ordinal INTEGER NOT NULL,path TEXT NOT NULL,
                grant_key TEXT NOT NULL,grant_body BLOB NOT NULL,stage TEXT NOT NULL,grant_generation INTEGER NOT NULL DEFAULT 0,
                upload_job TEXT,expires_at TEXT,object_key_hash TEXT,put_attempts INTEGER NOT NULL DEFAULT 0,register_key TEXT,register_body BLOB,
                provider_version TEXT,provider_etag TEXT,receipt_json TEXT,
                PRIMARY KEY(capture_id,id),UNIQUE(capture_id,ordinal),FOREIGN KEY(capture_id) REFERENCES captures(id));
            """);
            // Recovery after a stop: a capture left Uploading is set back to Queued, and its saved
            // phase, transition index and artifact stages are kept, so the consumer resumes where
            // it was.
            Execute("UPDATE captures SET state='Queued',message='正在恢复已固定的上传步骤。' WHERE state='Uploading'");
        }
        catch { _db.Dispose(); _writer.Dispose(); throw; }
    }

    public static string NormalizeApiBase(string value)
    {
        var uri = HttpTransport.Https(value, false);
        var text = uri.AbsoluteUri;
        return text.EndsWith('/') ? text : text + "/";
    }

    /// <summary>
    /// Idempotent per capture id: enqueueing the same content again returns the id without writing
    /// anything, while different content under that id throws. Files are hashed before the lock is
    /// taken.
    /// </summary>
    public Guid Enqueue(PreparedCaptureUpload value, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(value);
        Guard.Check(value.DeviceId == DeviceId && NormalizeApiBase(value.ApiBase) == ApiBase, "准备样本不属于此服务器或设备");
        Guard.Check(value.Create is not null && value.Create.CaptureId != Guid.Empty && value.Create.AssignmentId != Guid.Empty && !value.Create.Synthetic
            && value.Create.StartedAtUtc.Offset == TimeSpan.Zero && Enum.IsDefined(value.ClientResult), "采集创建信息无效");
        // Limits: a manifest of 1 to 524,288 bytes, at most 9,999 prepared artifacts and at most
        // 128 transition batches.
        Guard.Check(value.ManifestUtf8 is { Length: > 0 and <= 524_288 } && value.Artifacts is { Length: <= 9_999 } && value.Transitions is { Length: <= 128 }, "准备样本超过队列限制");
        // Works on an array snapshot, so the bytes that are parsed, hashed and compared with the
        // file on disk are the same bytes.
        var manifest = value.ManifestUtf8.ToArray();
        var document = Guard.Decode<JsonElement>(manifest, 524_288);
        // Allow-list of top-level manifest keys; any other key, or a format other than a2cap/1,
        // rejects the capture.
        var manifestFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "format", "synthetic", "capture_id", "device_id", "collector_version", "upstream_commit",
            "parser_version", "profile", "environment", "started_at_utc", "ended_at_utc", "task_runs",
            "artifacts", "quality", "privacy"
        };
        Guard.Check(document.ValueKind == JsonValueKind.Object &&
            document.EnumerateObject().All(p => manifestFields.Contains(p.Name)) &&
            document.GetProperty("format").GetString() == "a2cap/1", "原始清单包含不支持的字段或版本");
        // Ties the manifest to the create request: capture id, device, non-synthetic flag,
        // approved research privacy scope, start time, collector version and upstream commit must
        // all match.
        Guard.Check(document.ValueKind == JsonValueKind.Object &&
            document.GetProperty("capture_id").GetGuid() == value.Create.CaptureId &&
            document.GetProperty("device_id").GetGuid() == DeviceId &&
            !document.GetProperty("synthetic").GetBoolean() &&
            document.GetProperty("privacy").GetProperty("scope").GetString() == "RESEARCH_RAW_APPROVED" &&
            document.GetProperty("started_at_utc").GetDateTimeOffset() == value.Create.StartedAtUtc &&
            document.GetProperty("collector_version").GetString() == value.Create.CollectorVersion &&
            document.GetProperty("upstream_commit").GetString() == value.Create.UpstreamCommit, "原始清单不属于此设备或没有研究上传授权");
        // The manifest's directory is the root that every artifact path, and the manifest itself,
        // must resolve under in VerifyFile.
        var directory = Path.GetDirectoryName(Path.GetFullPath(value.ManifestPath))!;
        Guard.Check(Path.GetFileName(value.ManifestPath).Equals("manifest.json", StringComparison.OrdinalIgnoreCase), "原始清单路径不符合固定格式");
        var manifestHash = Hash(manifest);
        VerifyFile(value.ManifestPath, directory, manifest.Length, manifestHash, ct);
        var entries = document.GetProperty("artifacts").EnumerateArray().ToArray();
        Guard.Check(entries.Length == value.Artifacts.Length, "准备对象与原清单数量不一致");
        var byId = new Dictionary<Guid, JsonElement>();
        // Manifest artifact ids must be unique; together with the equal count checked above and
        // the unique prepared ids below, the prepared set must equal the manifest's set.
        foreach (var entry in entries) Guard.Check(byId.TryAdd(entry.GetProperty("artifact_id").GetGuid(), entry), "原清单对象标识重复");
        var files = new List<PreparedUploadFile>();
        var ids = new HashSet<Guid>();
        var chunks = new HashSet<string>(StringComparer.Ordinal);
        foreach (var prepared in value.Artifacts)
        {
            ct.ThrowIfCancellationRequested();
            Guard.Check(prepared is not null && prepared.Request is not null, "准备对象不能为空");
            var request = prepared.Request;
            ValidateRequest(request);
            // Each prepared artifact must not claim the MANIFEST kind, must have a new id and a
            // new kind/chunk pair (for example "OBSERVATIONS/3"), and must appear in the manifest.
            Guard.Check(request.ArtifactKind != "MANIFEST" && ids.Add(request.ArtifactId) &&
                chunks.Add(request.ArtifactKind + "/" + request.ChunkIndex) && byId.TryGetValue(request.ArtifactId, out _), "准备对象标识或块索引不匹配");
            var entry = byId[request.ArtifactId];
            var relative = entry.GetProperty("relative_path").GetString()!;
            SafeRelative(relative);
            // The expected path comes from the manifest's relative path with '/' mapped to the
            // platform separator; the caller's FullPath must resolve to the same place.
            var full = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
            Guard.Check(PathEquals(prepared.FullPath, full) && entry.GetProperty("kind").GetString() == request.ArtifactKind &&
                entry.GetProperty("compressed_size").GetInt64() == request.CompressedSize && entry.GetProperty("uncompressed_size").GetInt64() == request.UncompressedSize &&
                entry.GetProperty("sha256").GetString() == request.Sha256 && entry.GetProperty("seal_state").GetString() == "SEALED", "准备对象与封存清单不一致");
            // Reads the whole file, which must match the size and SHA-256 that the request and the
            // manifest entry both state.
            VerifyFile(prepared.FullPath, directory, request.CompressedSize, request.Sha256, ct);
            files.Add(new PreparedUploadFile(request, full));
        }
        // The manifest's own artifact id is the first 16 bytes of SHA-256 over capture id,
        // "|manifest|" and the manifest hash, so the same manifest always yields the same id.
        var manifestId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(value.Create.CaptureId + "|manifest|" + manifestHash)).AsSpan(0, 16));
        Guard.Check(ids.Add(manifestId), "清单对象标识与已有对象冲突");
        // Added last, so the manifest gets the highest ordinal, which CaptureDirectory relies on;
        // as chunk 0 its compressed and uncompressed sizes are both its byte length.
        files.Add(new PreparedUploadFile(new(manifestId, "MANIFEST", 0, manifest.Length, manifest.Length, manifestHash), Path.GetFullPath(value.ManifestPath)));
        // Every mutation gets a fresh random idempotency key; the key is stored with the body, so
        // retries reuse it rather than create a new one.
        var create = JsonMutation.Create(Key(), value.Create);
        var seal = JsonMutation.Create(Key(), new CaptureSeal(document, manifestHash, value.ClientResult));
        var transitionBytes = 0L;
        // ToArray runs the lazy Select at once, so transitionBytes sums the exact JSON of every
        // batch and throws as soon as the total passes 8 MiB.
        var transitions = value.Transitions.Select(batch =>
        {
            ct.ThrowIfCancellationRequested();
            Guard.Check(batch is { Transitions.Length: > 0 and <= 200 }, "转换批次无效");
            foreach (var transition in batch.Transitions) transition.Validate();
            var mutation = JsonMutation.Create(Key(), batch);
            transitionBytes += mutation.CopyExactJson().Length;
            Guard.Check(transitionBytes <= 8 * 1024 * 1024L, "固定转换数据超过本地队列预算");
            return mutation;
        }).ToArray();
        // The fingerprint summarizes the content (create body hash, manifest hash, transition
        // hashes, file list and client result) and is compared when the same capture id is
        // enqueued again.
        var fingerprint = Hash(Encoding.UTF8.GetBytes(ContractJson.Serialize(new
        {
            create = Hash(create.CopyExactJson()), manifest = manifestHash,
            transitions = transitions.Select(t => Hash(t.CopyExactJson())).ToArray(),
            artifacts = files, result = value.ClientResult
        })));
        lock (_gate)
        {
            CheckOpen();
            ct.ThrowIfCancellationRequested();
            var existing = Scalar("SELECT fingerprint FROM captures WHERE id=$id", ("$id", value.Create.CaptureId.ToString("D"))) as string;
            if (existing is not null) { Guard.Check(existing == fingerprint, "相同采集编号对应不同上传内容，已拒绝覆盖进度"); return value.Create.CaptureId; }
            // Counted under the lock, so concurrent enqueues cannot together pass the
            // 10,000-capture cap.
            Guard.Check(Convert.ToInt64(Scalar("SELECT COUNT(*) FROM captures")) < 10_000, "本地上传队列已达保留上限");
            // All rows are written in one transaction; an exception or cancellation part-way
            // disposes the transaction uncommitted, which rolls the inserts back.
            Transaction(() =>
            {
                // A new capture starts Queued in phase CREATE, with attempts and transition_index
                // left at their default of 0.
                Execute("INSERT INTO captures(id,fingerprint,state,phase,message,create_key,create_body,seal_key,seal_body) VALUES($id,$hash,'Queued','CREATE','等待上传授权核验。',$ck,$cb,$sk,$sb)",
                    ("$id", value.Create.CaptureId.ToString("D")), ("$hash", fingerprint), ("$ck", create.IdempotencyKey), ("$cb", create.CopyExactJson()), ("$sk", seal.IdempotencyKey), ("$sb", seal.CopyExactJson()));
                for (var index = 0; index < transitions.Length; index++) Execute("INSERT INTO transitions VALUES($id,$i,$key,$body)", ("$id", value.Create.CaptureId.ToString("D")), ("$i", index), ("$key", transitions[index].IdempotencyKey), ("$body", transitions[index].CopyExactJson()));
                for (var index = 0; index < files.Count; index++)
                {
                    ct.ThrowIfCancellationRequested();
                    var prepared = files[index];
                    var grant = JsonMutation.Create(Key(), prepared.Request);
                    // Every artifact, the manifest included, starts in stage GRANT with its grant
                    // request pinned; the ordinal is its index in files.
                    Execute("INSERT INTO artifacts(capture_id,id,ordinal,path,grant_key,grant_body,stage) VALUES($capture,$id,$i,$path,$key,$body,'GRANT')",
                        ("$capture", value.Create.CaptureId.ToString("D")), ("$id", prepared.Request.ArtifactId.ToString("D")), ("$i", index), ("$path", prepared.FullPath), ("$key", grant.IdempotencyKey), ("$body", grant.CopyExactJson()));
                }
            });
            return value.Create.CaptureId;
        }
    }

    /// <summary>
    /// One row per capture in insertion order. For example, artifacts at stages GRANT, REGISTERED
    /// and DIGEST_VERIFIED give a total of 3, 2 registered or verified, and 1 verified.
    /// </summary>
    public IReadOnlyList<UploadProgress> ReadSnapshot()
    {
        lock (_gate)
        {
            CheckOpen();
            using var q = Command("SELECT c.id,c.state,c.message,c.next_at,COUNT(a.id),\n    SUM(CASE WHEN a.stage IN ('REGISTERED','DIGEST_VERIFIED') THEN 1 ELSE 0 END),\n    SUM(CASE WHEN a.stage='DIGEST_VERIFIED' THEN 1 ELSE 0 END)\nFROM captures c LEFT JOIN artifacts a ON a.capture_id=c.id GROUP BY c.id ORDER BY c.rowid");
            using var r = q.ExecuteReader();
            var values = new List<UploadProgress>();
            // The arguments are id, state, message, registered count, total, verified count and
            // next_at, in that order; the column indexes differ from that order.
            while (r.Read()) values.Add(new(Guid.Parse(r.GetString(0)), Enum.Parse<UploadQueueState>(r.GetString(1)), r.GetString(2), r.GetInt32(5), r.GetInt32(4), r.GetInt32(6),
                r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3), System.Globalization.CultureInfo.InvariantCulture)));
            return values;
        }
    }

    /// <summary>
    /// Affects only captures in WaitingRetry or NeedsAttention. The artifact reset runs first
    /// because its EXISTS check needs the capture still in NeedsAttention, a state the second
    /// statement replaces.
    /// </summary>
    public void RequestRetry(Guid captureId)
    {
        lock (_gate)
        {
            CheckOpen();
            Guard.Id(captureId);
            Transaction(() =>
            {
                Execute("UPDATE artifacts SET put_attempts=0,grant_generation=0 WHERE capture_id=$id AND stage IN ('GRANT','PUT','RECONCILE') AND EXISTS(SELECT 1 FROM captures WHERE id=$id AND state='NeedsAttention')", ("$id", captureId.ToString("D")));
                Execute("UPDATE captures SET state='Queued',attempts=0,next_at=NULL,message='等待核对原有上传步骤。' WHERE id=$id AND state IN ('WaitingRetry','NeedsAttention')", ("$id", captureId.ToString("D")));
            });
        }
    }

    /// <summary>
    /// Only Registered or DigestsVerified captures are requeued, in phase STATUS, to fetch the
    /// server's status again.
    /// </summary>
    public void RequestStatusRefresh(Guid captureId)
    {
        lock (_gate)
        {
            CheckOpen();
            Guard.Id(captureId);
            Execute("UPDATE captures SET phase='STATUS',state='Queued',attempts=0,next_at=NULL,message='等待刷新对象摘要核验状态。' WHERE id=$id AND state IN ('Registered','DigestsVerified')", ("$id", captureId.ToString("D")));
        }
    }

    public void ResumeAuthorized()
    {
        lock (_gate)
        {
            CheckOpen();
            // Requeues every capture stopped by AuthorizationStopped; attempts and phase are kept.
            Execute("UPDATE captures SET state='Queued',next_at=NULL,message='等待重新核验已确认的授权。' WHERE state='AuthorizationStopped'");
        }
    }

    /// <summary>
    /// Only one caller gets true until ReleaseConsumer clears the flag.
    /// </summary>
    internal bool AcquireConsumer() => Interlocked.CompareExchange(ref _consumer, 1, 0) == 0;
    internal void ReleaseConsumer() => Volatile.Write(ref _consumer, 0);

    /// <summary>
    /// Compares next_at as text; this works because Time always writes UTC round-trip strings of
    /// the same fixed form, for which text order matches time order.
    /// </summary>
    internal PendingUpload? Next(DateTimeOffset now)
    {
        lock (_gate)
        {
            CheckOpen();
            // The oldest ready capture by rowid, so captures are handled in enqueue order; one
            // waiting on a future next_at is skipped.
            using var q = Command("SELECT id,state,phase,transition_index,attempts,create_key,create_body,seal_key,seal_body FROM captures WHERE state IN ('Queued','Uploading','WaitingRetry') AND (next_at IS NULL OR next_at <= $now) ORDER BY rowid LIMIT 1", ("$now", Time(now)));
            using var r = q.ExecuteReader();
            return !r.Read() ? null : new(Guid.Parse(r.GetString(0)), r.GetString(2), r.GetInt32(3), r.GetInt32(4), new JsonMutation(r.GetString(5), (byte[])r[6]), new JsonMutation(r.GetString(7), (byte[])r[8]));
        }
    }

    internal JsonMutation? Transition(Guid capture, int index)
    {
        lock (_gate)
        {
            // Returns null when no batch has that ordinal, for example when index equals the
            // number of stored batches.
            using var q = Command("SELECT request_key,body FROM transitions WHERE capture_id=$id AND ordinal=$i", ("$id", capture.ToString("D")), ("$i", index));
            using var r = q.ExecuteReader(); return r.Read() ? new(r.GetString(0), (byte[])r[1]) : null;
        }
    }

    internal PendingArtifact? Artifact(Guid capture)
    {
        lock (_gate)
        {
            // The first artifact by ordinal that is not REGISTERED or DIGEST_VERIFIED; null once
            // every artifact of the capture has reached one of those two stages.
            using var q = Command("SELECT id,path,grant_key,grant_body,stage,grant_generation,upload_job,expires_at,put_attempts,register_key,register_body,provider_version,provider_etag FROM artifacts WHERE capture_id=$id AND stage NOT IN ('REGISTERED','DIGEST_VERIFIED') ORDER BY ordinal LIMIT 1", ("$id", capture.ToString("D")));
            using var r = q.ExecuteReader();
            return !r.Read() ? null : new(Guid.Parse(r.GetString(0)), r.GetString(1), new(r.GetString(2), (byte[])r[3]), r.GetString(4), r.GetInt32(5), r.IsDBNull(6) ? null : Guid.Parse(r.GetString(6)), r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7), System.Globalization.CultureInfo.InvariantCulture), r.GetInt32(8), r.IsDBNull(9) ? null : new(r.GetString(9), (byte[])r[10]), r.IsDBNull(11) ? null : r.GetString(11), r.IsDBNull(12) ? null : r.GetString(12));
        }
    }

    internal string CaptureDirectory(Guid capture)
    {
        lock (_gate)
        {
            // The highest ordinal is the manifest, because Enqueue appends it last, so its
            // directory is the capture directory.
            var path = Scalar("SELECT path FROM artifacts WHERE capture_id=$id ORDER BY ordinal DESC LIMIT 1", ("$id", capture.ToString("D"))) as string;
            Guard.Check(path is not null && Path.GetFileName(path).Equals("manifest.json", StringComparison.OrdinalIgnoreCase), "队列缺少最后的原始清单对象");
            return Path.GetDirectoryName(path)!;
        }
    }

    internal void Advance(Guid id, string phase, int transition = 0)
    {
        // Saving a finished phase also clears attempts, next_at and the retry state, so backoff
        // begins again for the next step.
        lock (_gate) Execute("UPDATE captures SET phase=$phase,transition_index=$i,state='Queued',attempts=0,next_at=NULL,message='上传步骤已保存。' WHERE id=$id", ("$id", id.ToString("D")), ("$phase", phase), ("$i", transition));
    }

    internal void State(Guid id, UploadQueueState state, string message, DateTimeOffset? next = null, bool failed = false)
    {
        // failed adds one to attempts; a null next clears next_at, which makes the capture ready
        // at once if the state is one that Next picks.
        lock (_gate) Execute("UPDATE captures SET state=$state,message=$message,next_at=$next,attempts=attempts+$fail WHERE id=$id", ("$id", id.ToString("D")), ("$state", state.ToString()), ("$message", message), ("$next", next is null ? null : Time(next.Value)), ("$fail", failed ? 1 : 0));
    }

    internal void AuthorizationStopped()
    {
        // Applies to every active capture in the queue, not only the one being handled.
        lock (_gate) Execute("UPDATE captures SET state='AuthorizationStopped',message='上传授权已中止，等待用户重新确认。' WHERE state IN ('Queued','Uploading','WaitingRetry','NeedsAttention')");
    }

    internal void SaveGrant(Guid capture, PendingArtifact artifact, UploadAuthorization grant)
    {
        lock (_gate)
        {
            // A repeated grant must keep the upload job id and object key already seen; only a
            // SHA-256 of the object key is stored, and the artifact moves to PUT.
            Guard.Check(artifact.UploadJobId is null || artifact.UploadJobId == grant.UploadJobId, "重签改变了原有上传任务标识");
            var location = Hash(Encoding.UTF8.GetBytes(grant.ObjectKey));
            var existing = Scalar("SELECT object_key_hash FROM artifacts WHERE capture_id=$capture AND id=$id", ("$capture", capture.ToString("D")), ("$id", artifact.Id.ToString("D"))) as string;
            Guard.Check(existing is null || existing == location, "重签改变了原有对象位置");
            Execute("UPDATE artifacts SET stage='PUT',upload_job=$job,expires_at=$expires,object_key_hash=$location WHERE capture_id=$capture AND id=$id", ("$capture", capture.ToString("D")), ("$id", artifact.Id.ToString("D")), ("$job", grant.UploadJobId.ToString("D")), ("$expires", Time(grant.ExpiresAtUtc)), ("$location", location));
        }
    }

    internal void BeginPut(Guid capture, PendingArtifact artifact)
    {
        // Marks RECONCILE and counts the attempt before the upload, so a stop during the PUT
        // leaves the artifact in RECONCILE rather than PUT.
        lock (_gate) Execute("UPDATE artifacts SET stage='RECONCILE',put_attempts=put_attempts+1 WHERE capture_id=$capture AND id=$id", ("$capture", capture.ToString("D")), ("$id", artifact.Id.ToString("D")));
    }

    /// <summary>
    /// Pins the registration of the stored object: the upload job, the provider's id of the PUT and
    /// the version it created. A registration already pinned is kept as it is, so a retried
    /// registration repeats the same request under the same key.
    /// </summary>
    internal void EnsureRegistration(Guid capture, PendingArtifact artifact, ObjectPutReceipt receipt)
    {
        // The receipt must match the local size and digest, and a grant must already have set the
        // upload job.
        Guard.Check(artifact.UploadJobId is not null && receipt.Size == artifact.Request.CompressedSize && receipt.Sha256 == artifact.Request.Sha256, "对象回执与本地对象不一致");
        Guard.Text(receipt.RequestId, 512, "对象存储未返回请求标识");
        Guard.Text(receipt.VersionId, 512, "对象存储未返回对象版本");
        var registration = JsonMutation.Create(Key(), new ArtifactRegistration(artifact.UploadJobId.Value, artifact.Id, receipt.RequestId, receipt.VersionId));
        // provider_version receives the receipt's VersionId and provider_etag receives its
        // RequestId.
        lock (_gate) Execute("UPDATE artifacts SET register_key=$key,register_body=$body,provider_version=$version,provider_etag=$etag WHERE capture_id=$capture AND id=$id AND register_key IS NULL",
            ("$capture", capture.ToString("D")), ("$id", artifact.Id.ToString("D")), ("$key", registration.IdempotencyKey), ("$body", registration.CopyExactJson()),
            ("$version", receipt.VersionId), ("$etag", receipt.RequestId));
    }

    internal void Registered(Guid capture, PendingArtifact artifact, ArtifactReceipt receipt)
    {
        Guard.Receipt(receipt, artifact.Id);
        Guard.Check(receipt.Sha256Claimed == artifact.Request.Sha256, "登记回执的声明摘要与本地对象不一致");
        // Once a provider version is known, a registration receipt may not report a different one.
        Guard.Check(artifact.ProviderVersion is null || receipt.PinnedVersionId == artifact.ProviderVersion, "登记回执改变了已返回的对象版本");
        // The stage becomes whatever status the receipt carries, and the receipt is kept as JSON.
        lock (_gate) Execute("UPDATE artifacts SET stage=$stage,provider_version=$version,receipt_json=$receipt WHERE capture_id=$capture AND id=$id", ("$capture", capture.ToString("D")), ("$id", artifact.Id.ToString("D")), ("$stage", receipt.Status), ("$version", receipt.PinnedVersionId), ("$receipt", ContractJson.Serialize(receipt)));
    }

    internal void Reput(Guid capture, PendingArtifact artifact, bool renew)
    {
        // With renew, a new grant key is issued and grant_generation rises by one; without it, the
        // old key is kept, so the grant request repeats unchanged.
        lock (_gate) Execute("UPDATE artifacts SET stage='GRANT',grant_key=$key,grant_generation=grant_generation+$renew WHERE capture_id=$capture AND id=$id", ("$capture", capture.ToString("D")), ("$id", artifact.Id.ToString("D")), ("$key", renew ? Key() : artifact.Grant.IdempotencyKey), ("$renew", renew ? 1 : 0));
    }

    internal void UpdateStatus(Guid capture, CaptureStatus status)
    {
        Guard.Check(status.CaptureId == capture, "服务器采集状态归属不匹配");
        lock (_gate)
        {
            // The server must list as many artifacts as are stored locally; with the per-id
            // lookups below this means every local artifact.
            Guard.Check(Convert.ToInt64(Scalar("SELECT COUNT(*) FROM artifacts WHERE capture_id=$id", ("$id", capture.ToString("D")))) == status.Artifacts.Length, "服务器状态没有列出原清单的全部对象");
            Transaction(() =>
            {
                foreach (var server in status.Artifacts)
                {
                    var bytes = Scalar("SELECT grant_body FROM artifacts WHERE capture_id=$capture AND id=$id", ("$capture", capture.ToString("D")), ("$id", server.ArtifactId.ToString("D"))) as byte[];
                    // Each server artifact must exist locally with the same SHA-256 as its pinned
                    // grant request.
                    Guard.Check(bytes is not null && Guard.Decode<UploadRequest>(bytes, 4096).Sha256 == server.Sha256, "服务器出现清单以外或摘要不同的对象");
                    var locked = Scalar("SELECT provider_version FROM artifacts WHERE capture_id=$capture AND id=$id", ("$capture", capture.ToString("D")), ("$id", server.ArtifactId.ToString("D"))) as string;
                    // A pinned version may not change; the one exception is QUARANTINED reported
                    // with no version.
                    Guard.Check(locked is null || server.VersionId == locked || (server.Status == "QUARANTINED" && server.VersionId == null), "服务器状态改变了已锁定版本或退回未登记状态");
                    // Only these three statuses are written; COALESCE keeps the pinned version
                    // when the server sends null.
                    if (server.Status is "REGISTERED" or "DIGEST_VERIFIED" or "QUARANTINED")
                        Execute("UPDATE artifacts SET stage=$stage,provider_version=COALESCE($version,provider_version) WHERE capture_id=$capture AND id=$id", ("$capture", capture.ToString("D")), ("$id", server.ArtifactId.ToString("D")), ("$stage", server.Status), ("$version", server.VersionId));
                }
            });
        }
    }

    internal static void ValidateRequest(UploadRequest request)
    {
        Guard.Id(request.ArtifactId); Guard.Sha(request.Sha256);
        // Sizes are capped at 64 MiB compressed and 256 MiB uncompressed, and the kind must be one
        // of the seven listed.
        var valid = request.ChunkIndex >= 0 && request.CompressedSize is >= 0 and <= 67_108_864 && request.UncompressedSize is >= 0 and <= 268_435_456;
        if (valid)
            valid = request.ArtifactKind is "RAW_SEGMENTS" or "OBSERVATIONS" or "TRANSITIONS" or
                "CONTEXT" or "QUALITY" or "PCAPNG" or "MANIFEST";
        Guard.Check(valid, "上传对象描述无效");
    }

    internal static void VerifyFile(string file, string directory, long size, string hash, CancellationToken ct = default)
    {
        Guard.Check(Path.IsPathFullyQualified(file), "上传文件必须是绝对路径");
        var full = Path.GetFullPath(file);
        // The prefix ends in a separator, so a directory "/a/cap" does not admit "/a/cap2/x"; on
        // Windows the comparison ignores case.
        var prefix = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Guard.Check(full.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
            !full.EndsWith(".partial", StringComparison.OrdinalIgnoreCase), "上传文件越界或尚未封存");
        // Walks from the file up to the root; every level must exist and none may be a reparse
        // point.
        for (FileSystemInfo? entry = new FileInfo(full); entry is not null; entry = entry is FileInfo info ? info.Directory : ((DirectoryInfo)entry).Parent)
            Guard.Check(entry.Exists && (entry.Attributes & FileAttributes.ReparsePoint) == 0, "上传文件缺失或经过链接");
        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before and after hashing, so a file whose size changes while it is
        // read is rejected.
        Guard.Check(stream.Length == size, "本地对象大小已改变，不能上传");
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[64 * 1024]; int read;
        while ((read = stream.Read(buffer)) != 0) { ct.ThrowIfCancellationRequested(); sha.AppendData(buffer, 0, read); }
        ct.ThrowIfCancellationRequested();
        Guard.Check(stream.Length == size && Convert.ToHexStringLower(sha.GetHashAndReset()) == hash, "本地对象损坏或被修改，不能上传");
    }

    internal static void CheckLocalPath(string path)
    {
        // Rejects UNC paths, and on Windows also mapped network drives.
        Guard.Check(!path.StartsWith(@"\\", StringComparison.Ordinal), "上传队列不能使用网络路径");
        if (OperatingSystem.IsWindows()) Guard.Check(new DriveInfo(Path.GetPathRoot(path)!).DriveType is not DriveType.Network, "上传队列不能使用网络磁盘");
        // Missing levels are skipped, so this can run before Directory.CreateDirectory creates the
        // scope directory.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            try { Guard.Check((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "上传队列路径不能经过链接"); }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { }
    }

    static void SafeRelative(string value)
    {
        // Only ASCII letters, digits, '.', '_', '-' and '/', at most 200 characters, and no
        // leading '/'.
        Guard.Check(!string.IsNullOrEmpty(value) && value.Length <= 200 && value[0] != '/' && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or '/'), "清单相对路径无效");
        foreach (var part in value.Split('/'))
        {
            // The stem is the text before the first dot, so "nul.txt" gives "NUL" and is rejected;
            // "com1.bin" is rejected while "com0" passes.
            string stem = part.Split('.')[0].ToUpperInvariant();
            Guard.Check(part is not "" and not "." and not ".." && !part.EndsWith('.') && stem is not ("CON" or "PRN" or "AUX" or "NUL") && !(stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '1' and <= '9'), "清单路径包含系统保留名称");
        }
    }

    /// <summary>
    /// Only left is made absolute; right must already be a full path.
    /// </summary>
    static bool PathEquals(string left, string right) => string.Equals(Path.GetFullPath(left), right, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    internal static string Key() => "upload-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Lowercase hex; with alreadyDigest the bytes are formatted as given, not hashed.
    /// </summary>
    internal static string Hash(byte[] value, bool alreadyDigest = false) => Convert.ToHexStringLower(alreadyDigest ? value : SHA256.HashData(value));
    static string Time(DateTimeOffset value) => value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    void Transaction(Action work)
    {
        // If work throws, the transaction is disposed without a commit, which rolls it back;
        // _transaction is cleared either way.
        using var transaction = _db.BeginTransaction();
        _transaction = transaction;
        try { work(); transaction.Commit(); }
        finally { _transaction = null; }
    }

    SqliteTransaction? _transaction;
    SqliteCommand Command(string sql, params (string Name, object? Value)[] values)
    {
        // Attaches the active transaction, if any, which SQLite requires for commands run on a
        // connection with an open transaction.
        var command = _db.CreateCommand(); command.Transaction = _transaction; command.CommandText = sql;
        // A null value is sent as DBNull, so SQL NULL is stored.
        foreach (var value in values) command.Parameters.AddWithValue(value.Name, value.Value ?? DBNull.Value);
        return command;
    }
    void Execute(string sql, params (string Name, object? Value)[] values) { using var command = Command(sql, values); command.ExecuteNonQuery(); }
    object? Scalar(string sql, params (string Name, object? Value)[] values) { using var command = Command(sql, values); return command.ExecuteScalar(); }
    void CheckOpen() { if (_disposed) throw new ObjectDisposedException(nameof(DurableUploadQueue), "上传队列已关闭。"); }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Refuses while the consumer slot is held; a second Dispose returns without doing
            // anything, and later calls to methods that check CheckOpen throw
            // ObjectDisposedException.
            if (Volatile.Read(ref _consumer) != 0) throw new InvalidOperationException("请先停止上传运行器，再关闭队列。");
            _db.Dispose();
            _writer.Dispose();
            _disposed = true;
        }
    }
}
