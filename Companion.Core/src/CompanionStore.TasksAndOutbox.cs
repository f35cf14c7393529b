/*
 * Stores task runs, their transitions and a sync outbox in SQLite, and also serves a
 * product-scoped variant of the same store. Public methods that touch the database take _gate, and
 * multi-step writes run in one transaction, so a run row, its new transition rows and their outbox
 * entries commit or roll back together. Task changes go through _tasks and then SaveTask, which
 * records transitions, queues them for sync and upserts the run. Outbox rows move from PENDING to
 * INFLIGHT in LeaseOutbox, which issues a lease token and expiry. They leave INFLIGHT through
 * AcknowledgeInside, which checks the payload hash and the token before setting a final or retry
 * state.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Companion.Core;

public sealed partial class CompanionStore : IDisposable
{
    public ProductStorageScope? ProductScope { get; }
    /// <summary>
    /// Row counts are checked first, then the combined UTF-8 byte length of all bodies with checked
    /// addition, so an oversized store throws instead of returning a truncated snapshot.
    /// </summary>
    public ProductResourceSnapshot ReadProductResourceSnapshot()
    { RequireProductStore(); lock (_gate) { var characterCount = Convert.ToInt64(Scalar(null, "SELECT COUNT(*) FROM characters")!); var resourceCount = Convert.ToInt64(Scalar(null, "SELECT COUNT(*) FROM resource_state")!); if (characterCount > MaximumProductSnapshotCharacters || resourceCount > MaximumProductSnapshotResources) throw new InvalidDataException("本机产品快照超过一万角色或一万资源上限，本次不显示截断后的记录。"); var characterBytes = Convert.ToInt64(Scalar(null, "SELECT COALESCE(SUM(LENGTH(CAST(identity_json AS BLOB))),0) FROM characters")!); var resourceBytes = Convert.ToInt64(Scalar(null, "SELECT COALESCE(SUM(LENGTH(CAST(body AS BLOB))),0) FROM resource_state")!); if (checked(characterBytes + resourceBytes) > MaximumProductSnapshotBytes) throw new InvalidDataException("本机产品快照正文超过十六兆字节上限，本次未读取不完整记录。"); return new(ProductScope!, [.. ReadCharacters()], [.. ReadResources()]); } }

    /// <summary>
    /// ProductScope splits entry points: research methods require it null and product methods
    /// require it set.
    /// </summary>
    private void RequireResearchStore()
        => ContractJson.Require(ProductScope is null, "PRODUCT_ENTRY_REQUIRED");
    private void RequireProductStore()
        => ContractJson.Require(ProductScope is not null, "PRODUCT_SCOPE_REQUIRED");
    /// <summary>
    /// Does nothing for research stores; for product stores it creates the schema once and then
    /// verifies it on every call.
    /// </summary>
    private void InitializeProductStorage(SqliteTransaction? tx)
    {
        if (ProductScope is null) return;
        if (Scalar(tx,"SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_storage'")is null)
        {
            // The schema is only created when every listed history table is empty, so a database
            // that already holds history is refused with PRODUCT_EXISTING_HISTORY.
            foreach(string table in new[]{"observations","pending_ownership","ownership_resolutions","characters","epoch_bindings",
                "epoch_successions","resource_state","task_runs","task_transitions","capture_chunks","raw_dependency_refs","outbox"})
                ContractJson.Require(Scalar(tx,"SELECT 1 FROM "+table+" LIMIT 1")is null,"PRODUCT_EXISTING_HISTORY");
            Execute(tx,ProductSchema);
            Execute(tx,"INSERT INTO product_storage(singleton,version,checksum,scope_json) VALUES(1,1,$hash,$scope)",
                ("$hash",ContractJson.Hash(ProductSchema)),("$scope",ContractJson.Serialize(ProductScope)));
        }
        // Runs even right after creation: version must be 1, the checksum must equal the hash of
        // the current ProductSchema, and the stored scope JSON must equal this store's scope, so
        // changing either one fails with PRODUCT_STORAGE_SCOPE_MISMATCH.
        using var command=Command(tx,"SELECT version,checksum,scope_json FROM product_storage WHERE singleton=1");
        using var reader=command.ExecuteReader();
        ContractJson.Require(reader.Read()&&reader.GetInt32(0)==1&&reader.GetString(1)==ContractJson.Hash(ProductSchema)
            &&reader.GetString(2)==ContractJson.Serialize(ProductScope),"PRODUCT_STORAGE_SCOPE_MISMATCH");
        // Combat storage is set up only after the scope check has passed.
        InitializeProductCombatStorage(tx);
    }


    /// <summary>
    /// Adding a task is idempotent by run id: a repeat call with the same template hash, capture,
    /// session and parser version returns the stored run, and any other repeat fails with
    /// TASK_IDEMPOTENCY_CONFLICT.
    /// </summary>
    public TaskRun AddTask(VerifiedTaskTemplate template,Guid captureId,Guid gameSessionId,string parserVersion,Guid? taskRunId=null)
    { RequireResearchStore(); lock(_gate)
    {
        using var transaction=_db.BeginTransaction();
        var run=_tasks.Assign(template,captureId,gameSessionId,parserVersion,taskRunId);
        var existing=Scalar(transaction,"SELECT body FROM task_runs WHERE task_run_id=$id",("$id",run.TaskRunId.ToString())) as string;
        if(existing is not null)
        {
            var stored=ContractJson.Deserialize<TaskRun>(existing); ContractJson.Require(stored.TemplateHash==run.TemplateHash&&
                stored.CaptureId==captureId&&stored.GameSessionId==gameSessionId&&stored.ParserVersion==parserVersion,"TASK_IDEMPOTENCY_CONFLICT");
            // Returns the stored run, not the freshly assigned one.
            transaction.Commit(); return stored;
        }
        // Counts non-sealed runs before the insert: with 63 active the new run is accepted, making
        // 64, and with 64 active it is rejected.
        ContractJson.Require(Convert.ToInt64(Scalar(transaction,"SELECT COUNT(*) FROM task_runs WHERE state!='SEALED'")!)<
            64,"ACTIVE_TASK_LIMIT");
        // A new run is saved with no transitions, so nothing is queued for sync yet.
        SaveTask(transaction,run,[]);transaction.Commit();return run;
    }}
    public IReadOnlyList<TaskTransition> StartTask(Guid taskRunId,bool collectionAuthorized,bool targetSessionPresent,bool environmentSupported)
        => MutateTask(taskRunId,run=>_tasks.Start(run,collectionAuthorized,targetSessionPresent,environmentSupported));
    public IReadOnlyList<TaskTransition> InterruptTask(Guid taskRunId,string reason,bool unsupportedEnvironment=false)
        => MutateTask(taskRunId,run=>_tasks.Interrupt(run,reason,unsupportedEnvironment));
    /// <summary>
    /// The delegate mutates the loaded run in place and returns its transitions, and both are saved
    /// in the same transaction. An unknown id throws before the delegate runs, and an exception
    /// from the delegate leaves the transaction uncommitted, so it rolls back.
    /// </summary>
    private IReadOnlyList<TaskTransition> MutateTask(Guid id,Func<TaskRun,IReadOnlyList<TaskTransition>> mutate)
    { RequireResearchStore(); lock(_gate)
    { using var transaction=_db.BeginTransaction(); var json=Scalar(transaction,"SELECT body FROM task_runs WHERE task_run_id=$id",("$id",id.ToString()))as string
            ??throw new KeyNotFoundException("采集任务不存在"); var run=ContractJson.Deserialize<TaskRun>(json);
          var result=mutate(run); SaveTask(transaction,run,result); transaction.Commit(); return result; } }
    /// <summary>
    /// Reading needs no scope check; results come in insertion order and are capped at 10000 rows.
    /// </summary>
    public IReadOnlyList<TaskRun> ReadTasks(bool includeSealed=true){ lock(_gate)return ReadTasksInside(null,includeSealed); }
    /// <summary>
    /// With $all=1 the state filter is bypassed, so sealed runs are included.
    /// </summary>
    private List<TaskRun> ReadTasksInside(SqliteTransaction? tx,bool includeSealed)
    { using var command=Command(tx,"SELECT body FROM task_runs WHERE $all=1 OR state!='SEALED' ORDER BY rowid LIMIT 10000",
        ("$all",includeSealed?1:0)); using var reader=command.ExecuteReader(); var result=new List<TaskRun>(); while(reader.Read())
          result.Add(ContractJson.Deserialize<TaskRun>(reader.GetString(0))); return result; }
    /// <summary>
    /// Offers one domain event to every non-sealed run inside the caller's transaction; the caller
    /// commits.
    /// </summary>
    private List<TaskTransition> ApplyToTasks(SqliteTransaction tx,DomainEvent ev,Guid? resolvedFromEventId)
    { List<TaskTransition> all=[]; foreach(var run in ReadTasksInside(tx,false))
    { var transitions=_tasks.Observe(run,ev,resolvedFromEventId); SaveTask(tx,run,transitions); all.AddRange(transitions); } return all; }
    /// <summary>
    /// Applies a time tick to every non-sealed run and commits all resulting transitions in one
    /// transaction.
    /// </summary>
    public IReadOnlyList<TaskTransition> TickTasks()
    { RequireResearchStore(); lock(_gate){ using var tx=_db.BeginTransaction(); List<TaskTransition> all=[];
          foreach(var run in ReadTasksInside(tx,false)){ var transitions=_tasks.Tick(run); SaveTask(tx,run,transitions); all.AddRange(transitions); } tx.Commit();return all; } }
    /// <summary>
    /// Transitions are validated and inserted before the run is upserted. A validation or outbox
    /// capacity failure throws, which aborts the caller's whole transaction.
    /// </summary>
    private void SaveTask(SqliteTransaction tx, TaskRun run, IReadOnlyList<TaskTransition> transitions)
    {
        foreach (var transition in transitions)
        {
            transition.Validate();
            var json = ContractJson.Serialize(transition);
            Execute(tx, "INSERT INTO task_transitions(transition_id,task_run_id,sequence,body) VALUES($id,$run,$seq,$json)",
                ("$id", transition.TransitionId.ToString()), ("$run", run.TaskRunId.ToString()), ("$seq", transition.Sequence), ("$json", json));
            // Analysis-only stores and synthetic runs keep transitions locally but never queue
            // them; the transition id is reused as the outbox item id.
            if (!_analysisOnly && !run.Synthetic)
                Queue(tx, transition.TransitionId, "TASK_TRANSITION", run.TaskRunId.ToString(), json);
        }
        // The state column is updated with the body because the non-sealed filters and the
        // active-task limit read it.
        Execute(tx, "INSERT INTO task_runs(task_run_id,state,body) VALUES($id,$state,$body) ON CONFLICT(task_run_id) DO UPDATE SET state=excluded.state,body=excluded.body",
            ("$id", run.TaskRunId.ToString()), ("$state", run.State.ToString()), ("$body", ContractJson.Serialize(run)));
    }
    /// <summary>
    /// Capacity counts only PENDING and INFLIGHT rows, so acknowledged or rejected rows do not
    /// block new items.
    /// </summary>
    private void Queue(SqliteTransaction tx, Guid id, string kind, string aggregateId, string payload)
    {
        ContractJson.Require(Convert.ToInt64(Scalar(tx,"SELECT COUNT(*) FROM outbox WHERE state IN ('PENDING','INFLIGHT')")!)<MaximumOutbox,"OUTBOX_CAPACITY");
        // Existing unsent payload bytes plus the new payload must stay within
        // MaximumProductRetainedBytes.
        ContractJson.Require(Convert.ToInt64(Scalar(tx,"SELECT COALESCE(SUM(LENGTH(CAST(payload AS BLOB))),0) FROM outbox WHERE state IN ('PENDING','INFLIGHT')")!)
            +System.Text.Encoding.UTF8.GetByteCount(payload)<=MaximumProductRetainedBytes,"OUTBOX_BYTE_CAPACITY");

        // New items start at attempt 0 with next_attempt 0, so they can be leased at once.
        Execute(tx, "INSERT INTO outbox(item_id,kind,aggregate_id,payload,payload_hash,state,attempts,next_attempt) VALUES($id,$kind,$aggregate,$payload,$hash,'PENDING',0,0)",
            ("$id", id.ToString()), ("$kind", kind), ("$aggregate", aggregateId), ("$payload", payload), ("$hash", ContractJson.Hash(payload)));
    }
    public IReadOnlyList<OutboxItem> LeaseOutbox(string kind, bool authorizationActive, int maximumItems = 200, int maximumBytes = 512 * 1024, TimeSpan? leaseDuration = null)
    {
        // Arguments are checked before authorization, so bad limits fail even when leasing would
        // return nothing.
        ContractJson.Require((kind == "DOMAIN_EVENT" || kind == "TASK_TRANSITION" || kind == "COMBAT_REPORT"
            || kind=="PRODUCT_RESOURCE") && maximumItems > 0 && maximumItems <= 200 && maximumBytes > 0 && maximumBytes <= 512 * 1024, "OUTBOX_BATCH_LIMIT");
        ContractJson.Require((ProductScope is not null)==(kind=="PRODUCT_RESOURCE"),"OUTBOX_PRODUCT_SCOPE");
        // Without authorization, or in analysis-only mode, no rows are touched.
        if (!authorizationActive || _analysisOnly) return [];
        var lease = leaseDuration ?? TimeSpan.FromMinutes(2);
        // The lease defaults to 2 minutes and must be between 10 seconds and 15 minutes.
        ContractJson.Require(lease >= TimeSpan.FromSeconds(10) && lease <= TimeSpan.FromMinutes(15), "OUTBOX_LEASE_DURATION");
        lock (_gate)
        {
            if(kind=="PRODUCT_RESOURCE")return LeaseProductOutbox(maximumItems,maximumBytes,lease);
            using var tx = _db.BeginTransaction();
            var now = _clock.UtcNow.ToUnixTimeMilliseconds();
            // Expired leases are reclaimed to PENDING before selecting, and their attempt count is
            // kept.
            Execute(tx, "UPDATE outbox SET state='PENDING',lease_token=NULL,lease_until=NULL WHERE state='INFLIGHT' AND lease_until<=$now", ("$now", now));
            List<OutboxItem> items = []; int totalBytes = 0;
            // Only items that are due are picked, oldest first.
            using (var command = Command(tx, "SELECT item_id,aggregate_id,payload,payload_hash,attempts FROM outbox WHERE kind=$kind AND state='PENDING' AND next_attempt<=$now ORDER BY rowid LIMIT $limit",
                ("$kind", kind), ("$now", now), ("$limit", maximumItems)))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var payload = reader.GetString(2); var bytes = System.Text.Encoding.UTF8.GetByteCount(payload);
                    // A single oversize item throws and aborts the whole lease, because no batch
                    // could ever carry it.
                    if (bytes > maximumBytes) throw new InvalidDataException("单项同步内容超过批次上限，需要明细对象上传");
                    // The batch stops at the first item that would overflow and does not skip
                    // ahead: with a 512 KiB limit and two 300 KiB items, only the first is leased.
                    if (totalBytes + bytes > maximumBytes) break; totalBytes += bytes;
                    // Attempts are reported as stored plus one, matching the increment below, and
                    // each item gets a fresh lease token.
                    items.Add(new OutboxItem(Guid.Parse(reader.GetString(0)), kind, reader.GetString(1), payload, reader.GetString(3), checked(reader.GetInt32(4) + 1), Guid.NewGuid().ToString()));
                }
            foreach (var item in items)
                Execute(tx, "UPDATE outbox SET state='INFLIGHT',attempts=attempts+1,lease_token=$token,lease_until=$until WHERE item_id=$id AND state='PENDING'",
                    ("$token", item.LeaseToken), ("$until", checked(now + (long)lease.TotalMilliseconds)), ("$id", item.ItemId.ToString()));
            tx.Commit(); return items;
        }
    }
    /// <summary>
    /// Task transitions are rejected here because they must be acknowledged through
    /// AcknowledgeTransitionBatch.
    /// </summary>
    public void Acknowledge(OutboxItem item, SyncReceipt receipt)
    { ContractJson.Require((ProductScope is not null)==(item.Kind=="PRODUCT_RESOURCE"),"OUTBOX_PRODUCT_SCOPE"); ContractJson.Require(item.Kind != "TASK_TRANSITION", "TRANSITIONS_REQUIRE_ATOMIC_BATCH_ACK"); lock (_gate) { using var tx = _db.BeginTransaction(); AcknowledgeInside(tx, item, receipt); tx.Commit(); } }
    public void AcknowledgeTransitionBatch(IReadOnlyList<OutboxItem> items, bool serverCommittedAll)
    { RequireResearchStore();
        // A batch holds 1 to 200 distinct transition items.
        ContractJson.Require(items.Count > 0 && items.Count <= 200 && items.All(x => x.Kind == "TASK_TRANSITION")
            && items.Select(x => x.ItemId).Distinct().Count() == items.Count, "TRANSITION_ACK_BATCH");
        // A partial server commit changes nothing; the leases expire and LeaseOutbox reclaims the
        // items later.
        if (!serverCommittedAll) return;
        // All items are marked APPLIED in one transaction, so one stale lease rolls back the whole
        // batch.
        lock (_gate) { using var tx = _db.BeginTransaction(); foreach (var item in items) AcknowledgeInside(tx, item, new SyncReceipt(item.ItemId, item.PayloadHash, SyncOutcome.APPLIED)); tx.Commit(); } }
    private void AcknowledgeInside(SqliteTransaction tx, OutboxItem item, SyncReceipt receipt)
    {
        ContractJson.Require(receipt.ItemId == item.ItemId && receipt.PayloadHash == item.PayloadHash && Enum.IsDefined(receipt.Outcome), "SYNC_RECEIPT_MISMATCH");
        // Product stores also require a reason of 1 to 128 characters, and allow retry-after only
        // for RETRYABLE_REJECTED, between 0 and 86400 seconds.
        if(ProductScope is not null)ContractJson.Require((receipt.Reason is null||(receipt.Reason.Length>0&&receipt.Reason.Length<=128))
            &&(!receipt.RetryAfterSeconds.HasValue||(receipt.Outcome==SyncOutcome.RETRYABLE_REJECTED
            &&receipt.RetryAfterSeconds is>=0 and<=86_400)),"PRODUCT_RECEIPT_BOUNDS");
        // APPLIED and DUPLICATE both become ACKNOWLEDGED, and every other outcome returns the item
        // to PENDING.
        var state = receipt.Outcome switch { SyncOutcome.APPLIED => "ACKNOWLEDGED", SyncOutcome.DUPLICATE => "ACKNOWLEDGED", SyncOutcome.QUARANTINED => "QUARANTINED", SyncOutcome.FINAL_REJECTED => "FINAL_REJECTED", _ => "PENDING" };
        using var check = Command(tx, "SELECT payload_hash,state,lease_token FROM outbox WHERE item_id=$id", ("$id", item.ItemId.ToString()));
        using (var row = check.ExecuteReader())
        {
            ContractJson.Require(row.Read() && row.GetString(0) == item.PayloadHash, "SYNC_ITEM_MISMATCH");
            // A repeated final receipt for a row already in that state is a no-op.
            var current = row.GetString(1); if (state != "PENDING" && current == state) return;
            // Otherwise the row must still be INFLIGHT under the same token; a lease that was
            // reclaimed and re-leased carries a new token and fails here.
            ContractJson.Require(current == "INFLIGHT" && !row.IsDBNull(2) && row.GetString(2) == item.LeaseToken, "SYNC_LEASE_STALE");
        }
        // A delay is computed for every outcome, but only PENDING rows are leased again, so it
        // matters only for retries.
        var delay = RetryDelay(item.Attempts, receipt.RetryAfterSeconds, item.ItemId);
        Execute(tx, "UPDATE outbox SET state=$state,next_attempt=$next,last_reason=$reason,lease_token=NULL,lease_until=NULL WHERE item_id=$id", ("$state", state),
            ("$next", _clock.UtcNow.Add(delay).ToUnixTimeMilliseconds()), ("$reason", receipt.Reason), ("$id", item.ItemId.ToString()));
    }
    /// <summary>
    /// Shorthand for a RETRYABLE_REJECTED receipt carrying the caller's reason and optional delay.
    /// </summary>
    public void Retry(OutboxItem item,string reason,int? retryAfterSeconds=null)
    { ContractJson.Require((ProductScope is not null)==(item.Kind=="PRODUCT_RESOURCE"),"OUTBOX_PRODUCT_SCOPE"); lock(_gate){using var tx=_db.BeginTransaction();AcknowledgeInside(tx,item,new(item.ItemId,item.PayloadHash,SyncOutcome.RETRYABLE_REJECTED,reason,retryAfterSeconds));tx.Commit();}}
    /// <summary>
    /// Backoff is 5·2^(attempts−1) seconds, with the exponent clamped to 0–10 and the total capped
    /// at 3600. With attempts 3 the base is 20 s, plus up to 4 s of jitter; a retry-after of 60
    /// wins over that. The jitter comes from the item id's first byte, so the same item always gets
    /// the same jitter.
    /// </summary>
    private static TimeSpan RetryDelay(int attempts, int? retryAfter, Guid itemId)
    {
        ContractJson.Require(retryAfter is null || retryAfter >= 0, "RETRY_AFTER_NEGATIVE");
        var baseSeconds = Math.Min(3600.0, 5 * Math.Pow(2, Math.Clamp(attempts - 1, 0, 10)));
        var jitter = itemId.ToByteArray()[0] / 255.0 * Math.Min(30, baseSeconds * .2);
        return TimeSpan.FromSeconds(Math.Max(baseSeconds + jitter, retryAfter ?? 0));
    }
    /// <summary>
    /// Returns every in-flight item of this kind to PENDING at once, whether or not its lease has
    /// expired, and keeps the attempt counts.
    /// </summary>
    public void ReleaseLeasesAfterAuthorizationRevoked(string kind)
    { ContractJson.Require((ProductScope is not null)==(kind=="PRODUCT_RESOURCE"),"OUTBOX_PRODUCT_SCOPE"); lock (_gate) Execute(null, "UPDATE outbox SET state='PENDING',lease_token=NULL,lease_until=NULL WHERE state='INFLIGHT' AND kind=$kind", ("$kind", kind)); }
    /// <summary>
    /// States with no rows are absent from the result.
    /// </summary>
    public IReadOnlyDictionary<string, long> OutboxStatus() { lock (_gate) { using var command = Command(null, "SELECT state,COUNT(*) FROM outbox GROUP BY state"); using var reader = command.ExecuteReader(); Dictionary<string, long> result = new(); while (reader.Read()) result[reader.GetString(0)] = reader.GetInt64(1); return result; } }
    public void RegisterClosedChunk(LocalChunk chunk)
    {
        RequireResearchStore();
        // Chunk ids must be non-empty, seal state SEALED or PARTIAL, sizes non-negative, and the
        // hash 64 lowercase hex characters.
        ContractJson.Require(chunk.ChunkId != Guid.Empty && chunk.CaptureId != Guid.Empty && chunk.SealState is "SEALED" or "PARTIAL"
            && chunk.CompressedBytes >= 0 && chunk.UncompressedBytes >= 0
            && System.Text.RegularExpressions.Regex.IsMatch(chunk.Sha256, "^[a-f0-9]{64}$"), "CHUNK_METADATA");
        // Sequence numbers are compared as unsigned values.
        ContractJson.Require(ContractJson.U64(chunk.LastSequence)>=ContractJson.U64(chunk.FirstSequence),"CHUNK_SEQUENCE_RANGE");
        lock (_gate)
        {
            var json = ContractJson.Serialize(chunk); var existing = Scalar(null, "SELECT body FROM capture_chunks WHERE chunk_id=$id", ("$id", chunk.ChunkId.ToString())) as string;
            // Chunks are immutable: a repeat registration must serialize identically, and the
            // INSERT OR IGNORE makes it a no-op.
            ContractJson.Require(existing is null || existing == json, "IMMUTABLE_CHUNK_CONFLICT");
            Execute(null, "INSERT OR IGNORE INTO capture_chunks(chunk_id,capture_id,body) VALUES($id,$capture,$body)",
                ("$id", chunk.ChunkId.ToString()), ("$capture", chunk.CaptureId.ToString()), ("$body", json));
        }
    }
    /// <summary>
    /// Round-trip ISO 8601 text in the invariant culture.
    /// </summary>
    private string Now() => _clock.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Throws after Dispose; null parameter values are bound as SQL NULL.
    /// </summary>
    private SqliteCommand Command(SqliteTransaction? tx, string sql, params (string Name, object Value)[] parameters)
    { ObjectDisposedException.ThrowIf(_disposed, this); var command = _db.CreateCommand(); command.Transaction = tx; command.CommandText = sql; foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value); return command; }
    private void Execute(SqliteTransaction? tx, string sql, params (string Name, object Value)[] parameters) { using var command = Command(tx, sql, parameters); command.ExecuteNonQuery(); }
    /// <summary>
    /// Both a NULL value and no row at all come back as null.
    /// </summary>
    private object? Scalar(SqliteTransaction? tx,string sql,params (string Name,object Value)[] parameters) { using var command=Command(tx,sql,parameters); var value=command.ExecuteScalar(); return value is DBNull?null:value; }
    /// <summary>
    /// Dispose is idempotent and takes _gate, so it waits for any operation in progress.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; _db.Dispose(); _writerLock.Dispose(); } }
}
