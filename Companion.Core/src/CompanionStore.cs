/*
 * Persists companion data in one SQLite database: core observation, ownership, epoch, task and
 * outbox tables, and product tables for captures, combat reports, combat candidates,
 * invalidations, hit chunks and combat batches. Each product table group is created from a schema
 * text and gets its own singleton tracking table. That table stores a version and a hash of the
 * schema text, and later opens check it again. StageProductCombatBatch validates a batch of
 * snapshots outside the lock, then does all its reads and writes in one transaction under `_gate`.
 * Inside that transaction it replays the stored counts for a known batch key, or stages each
 * snapshot and records the counts it got. The SQL fragment constants expect the table aliases `o`
 * or `c` in the queries that embed them.
 */
using Microsoft.Data.Sqlite;

namespace Companion.Core;

public sealed partial class CompanionStore : IDisposable
{
    /// <summary>
    /// The one connection that every command runs on; StageProductCombatBatch opens its transaction
    /// on it only while holding `_gate`.
    /// </summary>
    private readonly SqliteConnection _db;
    private readonly FileStream _writerLock;
    private readonly IClock _clock;
    private readonly TaskEngine _tasks;
    private readonly bool _analysisOnly;
    private bool _disposed;

    /// <summary>
    /// WHERE fragment for the alias `o` that needs the parameters $capture, $session, $epoch,
    /// $parser, $profile, $version, $synthetic and $upstream. It matches three columns and six
    /// fields inside effective_json. The epoch column is nullable, and `=` against NULL is never
    /// true, so rows whose epoch is NULL never match.
    /// </summary>
    private const string ObservationScopeSql = """
o.capture_id=$capture AND o.game_session_id=$session AND o.epoch=$epoch
AND json_extract(o.effective_json,'$.parser_version')=$parser
AND json_extract(o.effective_json,'$.profile_id')=$profile
AND json_extract(o.effective_json,'$.profile_version')=$version
AND json_extract(o.effective_json,'$.synthetic')=$synthetic
AND json_extract(o.effective_json,'$.upstream_commit')=$upstream
""";

    /// <summary>
    /// Keeps observations whose raw_refs array is non-empty and whose every entry has the same
    /// flow_id as the first one. A NULL $flow turns off the flow filter. Because `&lt;&gt;` with a
    /// missing flow_id gives NULL, such entries are not counted as differing.
    /// </summary>
    private const string SingleFlowSql = """
json_array_length(o.effective_json,'$.raw_refs')>0
AND ($flow IS NULL OR json_extract(o.effective_json,'$.raw_refs[0].flow_id')=$flow)
AND NOT EXISTS(SELECT 1 FROM json_each(o.effective_json,'$.raw_refs') r
    WHERE json_extract(r.value,'$.flow_id')<>json_extract(o.effective_json,'$.raw_refs[0].flow_id'))
""";

    /// <summary>
    /// Core schema. The UNIQUE on resolved_event_id lets one observation resolve at most one
    /// original. The primary key and UNIQUE on epoch_successions give each epoch at most one
    /// successor and at most one predecessor. The outbox_ready index follows the
    /// (kind,state,next_attempt) order of ready-item lookups.
    /// </summary>
    private const string Schema = """
CREATE TABLE observations(event_id TEXT PRIMARY KEY,capture_id TEXT NOT NULL,game_session_id TEXT NOT NULL,epoch TEXT,
    source_sequence TEXT NOT NULL,event_type TEXT NOT NULL,original_hash TEXT NOT NULL,original_json TEXT NOT NULL,
    effective_json TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE INDEX observations_capture ON observations(capture_id,game_session_id,epoch);
CREATE TABLE pending_ownership(event_id TEXT PRIMARY KEY REFERENCES observations(event_id),game_session_id TEXT NOT NULL,epoch TEXT,reason TEXT NOT NULL);
CREATE INDEX pending_epoch ON pending_ownership(game_session_id,epoch);
CREATE TABLE ownership_resolutions(original_event_id TEXT PRIMARY KEY REFERENCES observations(event_id),resolved_event_id TEXT NOT NULL UNIQUE REFERENCES observations(event_id),identity_event_id TEXT NOT NULL REFERENCES observations(event_id));
CREATE TABLE characters(character_id TEXT PRIMARY KEY,region TEXT NOT NULL,server TEXT NOT NULL,stable_game_id TEXT,
    first_game_session_id TEXT NOT NULL,identity_json TEXT NOT NULL,UNIQUE(region,server,stable_game_id));
CREATE TABLE epoch_bindings(game_session_id TEXT NOT NULL,epoch TEXT NOT NULL,state TEXT NOT NULL,body TEXT NOT NULL,PRIMARY KEY(game_session_id,epoch));
CREATE TABLE epoch_successions(prior_session TEXT NOT NULL,prior_epoch TEXT NOT NULL,next_session TEXT NOT NULL,next_epoch TEXT NOT NULL,
    evidence_event_id TEXT NOT NULL REFERENCES observations(event_id),PRIMARY KEY(prior_session,prior_epoch),UNIQUE(next_session,next_epoch));
CREATE TABLE resource_state(character_id TEXT NOT NULL REFERENCES characters(character_id),resource_id INTEGER NOT NULL,profile_id TEXT NOT NULL,
    profile_version INTEGER NOT NULL,cycle_id TEXT NOT NULL,game_session_id TEXT NOT NULL,epoch TEXT,quality TEXT NOT NULL,body TEXT NOT NULL,
    PRIMARY KEY(character_id,resource_id,profile_id,profile_version,cycle_id));
CREATE TABLE task_runs(task_run_id TEXT PRIMARY KEY,state TEXT NOT NULL,body TEXT NOT NULL);
CREATE TABLE task_transitions(transition_id TEXT PRIMARY KEY,task_run_id TEXT NOT NULL,sequence INTEGER NOT NULL,body TEXT NOT NULL,UNIQUE(task_run_id,sequence));
CREATE TABLE capture_chunks(chunk_id TEXT PRIMARY KEY,capture_id TEXT NOT NULL,body TEXT NOT NULL);
CREATE TABLE raw_dependency_refs(event_id TEXT NOT NULL REFERENCES observations(event_id),chunk_id TEXT NOT NULL,reference_json TEXT NOT NULL,PRIMARY KEY(event_id,reference_json));
CREATE INDEX raw_chunk_dependencies ON raw_dependency_refs(chunk_id);
CREATE TABLE outbox(item_id TEXT PRIMARY KEY,kind TEXT NOT NULL,aggregate_id TEXT NOT NULL,payload TEXT NOT NULL,payload_hash TEXT NOT NULL,
    state TEXT NOT NULL,attempts INTEGER NOT NULL,next_attempt INTEGER NOT NULL,lease_token TEXT,lease_until INTEGER,last_reason TEXT);
CREATE INDEX outbox_ready ON outbox(kind,state,next_attempt);
""";

    /// <summary>
    /// The CHECK on singleton limits product_storage to one row. A product_identities row is keyed
    /// per capture, session, epoch and profile version, and it points at an observation.
    /// </summary>
    private const string ProductSchema = """
CREATE TABLE product_storage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),version INTEGER NOT NULL,checksum TEXT NOT NULL,scope_json TEXT NOT NULL);
CREATE TABLE product_captures(capture_id TEXT PRIMARY KEY,consent_id TEXT NOT NULL,generation TEXT NOT NULL,active INTEGER NOT NULL CHECK(active IN (0,1)),body TEXT NOT NULL);
CREATE TABLE product_identities(capture_id TEXT NOT NULL REFERENCES product_captures(capture_id),game_session_id TEXT NOT NULL,epoch TEXT NOT NULL,
    profile_id TEXT NOT NULL,profile_version INTEGER NOT NULL,event_id TEXT NOT NULL REFERENCES observations(event_id),
    PRIMARY KEY(capture_id,game_session_id,epoch,profile_id,profile_version));
""";

    private const int MaximumPending = 10_000;
    private const int MaximumOutbox = 100_000;
    public const int MaximumProductObservations = 100_000;
    public const int MaximumProductCaptures = 10_000;
    public const long MaximumProductRetainedBytes = 512L * 1024 * 1024;
    public const int MaximumProductSnapshotCharacters = 10_000;
    public const int MaximumProductSnapshotResources = 10_000;
    public const long MaximumProductSnapshotBytes = 16L * 1024 * 1024;
    public const int MaximumProductCombats = 10_000;
    public const int MaximumProductCombatBatches = 10_000;
    public const int MaximumProductCombatCandidates = 10_000;
    /// <summary>
    /// The compressed limit is one MiB above the plain limit, which leaves room for data that grows
    /// when compressed.
    /// </summary>
    public const int MaximumProductCombatCandidatePlainBytes = 128 * 1024 * 1024;
    private const int MaximumProductCombatCandidateCompressedBytes = 129 * 1024 * 1024;
    private const long MaximumProductCombatInvalidationBytes = 32L * 1024 * 1024;
    public const int MaximumProductCombatInvalidations = 10_000;
    private const int MaximumCombatMetadataBytes = 16 * 1024;
    private const int MaximumCombatSourceBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Stored combat payloads may exceed the source limit by 64 KiB.
    /// </summary>
    private const int MaximumCombatStoredBytes = MaximumCombatSourceBytes + 64 * 1024;
    private const int MaximumProductCombatBatchBytes = 2 * 1024 * 1024;
    private bool _combatCandidateRevocationPending;
    /// <summary>
    /// True once invalidation persistence has failed or a candidate revocation is pending; either
    /// one alone is enough.
    /// </summary>
    private bool ProductCombatSendingStopped => CombatInvalidationPersistenceFailed || _combatCandidateRevocationPending;
    private bool _combatInvalidationFailureOverflow;
    /// <summary>
    /// The UNIQUE(capture_id,encounter_id,revision) key lets each revision of an encounter be
    /// stored once per capture. The CHECK keeps grant_attempt between 0 and 9.
    /// </summary>
    private const string ProductCombatSchema = """
CREATE TABLE product_combat_storage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),version INTEGER NOT NULL,checksum TEXT NOT NULL,generation_floor TEXT);
CREATE TABLE product_combats(operation_id TEXT PRIMARY KEY,capture_id TEXT NOT NULL REFERENCES product_captures(capture_id),
    consent_id TEXT NOT NULL,generation TEXT NOT NULL,encounter_id TEXT NOT NULL,revision INTEGER NOT NULL CHECK(revision>0),
    source_hash TEXT NOT NULL,request_json TEXT NOT NULL,sha256 TEXT NOT NULL,compressed BLOB NOT NULL,
    state TEXT NOT NULL CHECK(state IN ('PENDING','COMMITTED','QUARANTINED')),
    grant_attempt INTEGER NOT NULL CHECK(grant_attempt BETWEEN 0 AND 9),last_reason TEXT,combat_id TEXT,version_id TEXT,
    UNIQUE(capture_id,encounter_id,revision));
CREATE INDEX product_combats_pending ON product_combats(state);
""";

    /// <summary>
    /// Fragment for the combat alias `c`. It drops a combat when a candidate with the same id is
    /// QUARANTINED, or when its capture has a row in the stops table.
    /// </summary>
    private const string ProductCombatCandidateNotStopped = """
NOT EXISTS(SELECT 1 FROM product_combat_candidates candidate WHERE candidate.candidate_id=c.operation_id AND candidate.state='QUARANTINED')
AND NOT EXISTS(SELECT 1 FROM product_combat_candidate_stops stop WHERE stop.capture_id=c.capture_id)
""";

    /// <summary>
    /// A candidate batch row may have NULL capture and consent only when both counts are zero.
    /// Members use positions 0 to 15, so a batch holds at most 16 candidates, and the same
    /// candidate appears only once in a batch.
    /// </summary>
    private const string ProductCombatCandidateSchema = """
CREATE TABLE product_combat_candidate_storage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),version INTEGER NOT NULL,checksum TEXT NOT NULL);
CREATE TABLE product_combat_candidates(candidate_id TEXT NOT NULL PRIMARY KEY,capture_id TEXT NOT NULL REFERENCES product_captures(capture_id),
    consent_id TEXT NOT NULL,generation TEXT NOT NULL,encounter_id TEXT NOT NULL,revision INTEGER NOT NULL CHECK(revision>0),
    accepted_character_id TEXT NOT NULL,authorization_json TEXT NOT NULL,source_hash TEXT NOT NULL,compressed_sha256 TEXT NOT NULL,
    uncompressed_size INTEGER NOT NULL CHECK(uncompressed_size>0),compressed_size INTEGER NOT NULL CHECK(compressed_size>0),
    hit_count INTEGER NOT NULL CHECK(hit_count BETWEEN 0 AND 200000),compressed BLOB NOT NULL,
    state TEXT NOT NULL CHECK(state IN ('WAITING','STAGED','QUARANTINED')),reason TEXT,UNIQUE(capture_id,encounter_id,revision));
CREATE INDEX product_combat_candidates_waiting ON product_combat_candidates(state);
CREATE TABLE product_combat_candidate_batches(batch_key TEXT NOT NULL PRIMARY KEY CHECK(length(batch_key)=64 AND batch_key NOT GLOB '*[^0-9a-f]*'),
    capture_id TEXT REFERENCES product_captures(capture_id),consent_id TEXT,candidate_count INTEGER NOT NULL CHECK(candidate_count BETWEEN 0 AND 16),
    unconfirmed_count INTEGER NOT NULL CHECK(unconfirmed_count BETWEEN 0 AND 16),CHECK(candidate_count+unconfirmed_count<=16),
    CHECK((capture_id IS NULL AND consent_id IS NULL AND candidate_count=0 AND unconfirmed_count=0) OR (capture_id IS NOT NULL AND consent_id IS NOT NULL)));
CREATE TABLE product_combat_candidate_members(batch_key TEXT NOT NULL REFERENCES product_combat_candidate_batches(batch_key),
    position INTEGER NOT NULL CHECK(position BETWEEN 0 AND 15),candidate_id TEXT NOT NULL REFERENCES product_combat_candidates(candidate_id),
    PRIMARY KEY(batch_key,position),UNIQUE(batch_key,candidate_id));
CREATE TABLE product_combat_candidate_stops(capture_id TEXT NOT NULL PRIMARY KEY REFERENCES product_captures(capture_id),consent_id TEXT NOT NULL);
""";

    /// <summary>
    /// Column order is read by ordinal. The byte lengths come before each text column, so a reader
    /// can check sizes before it parses request_json or receipt_json.
    /// </summary>
    private const string CombatInvalidationColumns = """
SELECT operation_id,capture_id,encounter_id,generation,through_revision,source_hash,request_hash,
    LENGTH(CAST(request_json AS BLOB)),request_json,state,LENGTH(CAST(receipt_json AS BLOB)),receipt_json,reason
FROM product_combat_invalidations
""";
    /// <summary>
    /// Fragment for the alias `c`. It hides a combat revision covered by an invalidation for the
    /// same capture, encounter and generation. For example, through_revision 3 hides revisions 1 to
    /// 3 but not revision 4.
    /// </summary>
    private const string ProductCombatNotInvalidated = """
NOT EXISTS(SELECT 1 FROM product_combat_invalidations i WHERE i.capture_id=c.capture_id AND i.encounter_id=c.encounter_id
    AND i.generation=c.generation AND i.through_revision>=c.revision)
""";
    private const string ProductCombatInvalidationSchema = """
CREATE TABLE product_combat_invalidation_storage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),version INTEGER NOT NULL,checksum TEXT NOT NULL);
CREATE TABLE product_combat_invalidations(operation_id TEXT NOT NULL PRIMARY KEY,capture_id TEXT NOT NULL REFERENCES product_captures(capture_id),
    encounter_id TEXT NOT NULL,generation TEXT NOT NULL,through_revision INTEGER NOT NULL CHECK(through_revision BETWEEN 1 AND 2147483647),
    source_hash TEXT NOT NULL,request_json TEXT NOT NULL,request_hash TEXT NOT NULL,
    state TEXT NOT NULL CHECK(state IN ('PENDING','APPLIED','QUARANTINED')),receipt_json TEXT,reason TEXT,
    UNIQUE(capture_id,encounter_id,generation,through_revision));
CREATE INDEX product_combat_invalidations_pending ON product_combat_invalidations(state);
""";

    /// <summary>
    /// Hits are stored in chunks of at most 128, at offsets that are multiples of 128. Up to 200000
    /// hits need at most ceil(200000/128) = 1563 chunks, which is the chunk_count ceiling. When
    /// foreign keys are enforced, deleting a product_combats row cascades to its hit set and its
    /// hits.
    /// </summary>
    private const string ProductCombatHitSchema = """
CREATE TABLE product_combat_hit_storage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),version INTEGER NOT NULL,checksum TEXT NOT NULL);
CREATE TABLE product_combat_hit_sets(report_operation_id TEXT PRIMARY KEY REFERENCES product_combats(operation_id) ON DELETE CASCADE,
    source_hash TEXT NOT NULL,total_count INTEGER NOT NULL CHECK(total_count BETWEEN 0 AND 200000),
    chunk_count INTEGER NOT NULL CHECK(chunk_count BETWEEN 1 AND 1563));
CREATE TABLE product_combat_hits(operation_id TEXT PRIMARY KEY,
    report_operation_id TEXT NOT NULL REFERENCES product_combat_hit_sets(report_operation_id) ON DELETE CASCADE,
    hit_offset INTEGER NOT NULL CHECK(hit_offset>=0 AND hit_offset%128=0),hit_count INTEGER NOT NULL CHECK(hit_count BETWEEN 0 AND 128),
    request_json TEXT NOT NULL,sha256 TEXT NOT NULL,compressed BLOB NOT NULL,
    state TEXT NOT NULL CHECK(state IN ('PENDING','COMMITTED','QUARANTINED')),
    grant_attempt INTEGER NOT NULL CHECK(grant_attempt BETWEEN 0 AND 9),last_reason TEXT,hit_id TEXT,version_id TEXT,
    UNIQUE(report_operation_id,hit_offset));
CREATE INDEX product_combat_hits_pending ON product_combat_hits(state,report_operation_id,hit_offset);
""";

    /// <summary>
    /// One delivery row per hit set, removed with it by cascade. The request and manifest columns
    /// stay NULL until they are filled.
    /// </summary>
    private const string ProductCombatHitDeliverySchema = """
CREATE TABLE product_combat_hit_delivery_storage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),version INTEGER NOT NULL,checksum TEXT NOT NULL);
CREATE TABLE product_combat_hit_delivery(report_operation_id TEXT PRIMARY KEY REFERENCES product_combat_hit_sets(report_operation_id) ON DELETE CASCADE,
    request_json TEXT,request_hash TEXT,manifest_sha256 TEXT,state TEXT NOT NULL CHECK(state IN ('PENDING','COMMITTED','QUARANTINED')),last_reason TEXT);
CREATE INDEX product_combat_hit_delivery_pending ON product_combat_hit_delivery(state);
""";

    /// <summary>
    /// A batch key is 64 lowercase hex characters, and accepted plus unconfirmed is at most 16, the
    /// same as the C# checks in StageProductCombatBatch.
    /// </summary>
    private const string ProductCombatBatchSchema = """
CREATE TABLE product_combat_batch_storage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),version INTEGER NOT NULL,checksum TEXT NOT NULL);
CREATE TABLE product_combat_batches(batch_key TEXT NOT NULL PRIMARY KEY CHECK(length(batch_key)=64 AND batch_key NOT GLOB '*[^0-9a-f]*'),
    capture_id TEXT NOT NULL REFERENCES product_captures(capture_id),consent_id TEXT NOT NULL,
    accepted_count INTEGER NOT NULL CHECK(accepted_count BETWEEN 0 AND 16),
    unconfirmed_count INTEGER NOT NULL CHECK(unconfirmed_count BETWEEN 0 AND 16),
    CHECK(accepted_count+unconfirmed_count<=16));
""";

    private void InitializeProductCombatBatchStorage(SqliteTransaction tx)
    {
        const string tracking = "product_combat_batch_storage";
        // A missing tracking table means first setup. A batches table that exists without tracking
        // is refused, so an unknown table is not adopted.
        if (Scalar(tx, $"SELECT 1 FROM sqlite_master WHERE type='table' AND name='{tracking}'") is null) {
            ContractJson.Require(
                Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_batches'") is null,
                "PRODUCT_COMBAT_BATCH_SCHEMA_UNTRACKED");
            Execute(tx, ProductCombatBatchSchema);
            Execute(tx, $$"""INSERT INTO {{tracking}} VALUES(1,1,$checksum)""",
                ("$checksum", ContractJson.Hash(ProductCombatBatchSchema)));
        }
        // Runs on both fresh and existing databases, so a dropped data table is caught even when
        // the tracking row is still there.
        ContractJson.Require(Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_batches'") is not null,
            "PRODUCT_COMBAT_BATCH_SCHEMA_MISMATCH");
        using var command = Command(tx, $"SELECT version,checksum FROM {tracking} WHERE singleton=1");
        using var rows = command.ExecuteReader();
        // Any change to the ProductCombatBatchSchema text changes its hash. Databases created from
        // the old text then fail with PRODUCT_COMBAT_BATCH_SCHEMA_MISMATCH.
        ContractJson.Require(
            rows.Read() && rows.GetInt32(0) == 1 && rows.GetString(1) == ContractJson.Hash(ProductCombatBatchSchema),
            "PRODUCT_COMBAT_BATCH_SCHEMA_MISMATCH");
    }

    /// <summary>
    /// Stages up to 16 combat snapshots under one caller key and returns accepted and unconfirmed
    /// counts. The last value is true only when the key already existed and its stored counts are
    /// replayed without writing.
    /// </summary>
    public ProductCombatBatchResult StageProductCombatBatch(
        string batchKey,
        Guid captureId,
        Guid consentId,
        IReadOnlyList<CombatHitSnapshot> snapshots,
        CancellationToken authorizationStopped = default)
    {
        RequireProductStore();
        ArgumentNullException.ThrowIfNull(snapshots);
        authorizationStopped.ThrowIfCancellationRequested();
        // Uppercase hex is rejected, which matches the schema CHECK on batch_key.
        ContractJson.Require(
            batchKey is { Length: 64 } && batchKey.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'),
            "PRODUCT_COMBAT_BATCH_KEY");
        ContractJson.Require(captureId != Guid.Empty && consentId != Guid.Empty, "PRODUCT_CAPTURE_SCOPE");
        ContractJson.Require(snapshots.Count <= 16, "PRODUCT_COMBAT_BATCH_LIMIT");
        // The checks and the staging loop all work on this array copy, so the length is checked
        // again on the copy.
        var items = snapshots.ToArray();
        ContractJson.Require(
            items.Length <= 16 && items.All(item => item is not null && item.Report is not null) &&
            items.Select(item => item.Report.EncounterId).Distinct().Count() == items.Length,
            "PRODUCT_COMBAT_BATCH_ENCOUNTERS");
        lock (_gate) {
            using var tx = _db.BeginTransaction();
            // The authorization returned for the active capture must belong to the requested
            // capture before anything is read or written.
            var authorization = RequireActiveProductCapture(tx, captureId, consentId);
            ContractJson.Require(authorization.CaptureId == captureId, "PRODUCT_CAPTURE_SCOPE");
            // Candidate batches and combat batches share one key space, so a key already used for
            // candidates is refused here.
            ContractJson.Require(
                Scalar(tx, "SELECT 1 FROM product_combat_candidate_batches WHERE batch_key=$key",
                    ("$key", batchKey)) is null,
                "PRODUCT_COMBAT_BATCH_KIND_CONFLICT");
            // The LEFT JOIN turns a missing capture row into NULLs in columns 4 to 6, which the
            // IsDBNull checks below reject.
            const string existing = """
SELECT b.capture_id,b.consent_id,b.accepted_count,b.unconfirmed_count,c.consent_id,
    LENGTH(CAST(c.body AS BLOB)),c.body
FROM product_combat_batches b LEFT JOIN product_captures c ON c.capture_id=b.capture_id WHERE b.batch_key=$key
""";
            using (var command = Command(tx, existing, ("$key", batchKey)))
            using (var rows = command.ExecuteReader()) {
                if (rows.Read()) {
                    // The stored batch must still point at a capture whose consent matches the one
                    // recorded with the batch, and that capture's body must be at most 8192 bytes
                    // before it is parsed. A changed or missing capture row, or a caller with
                    // another capture or consent, stops the replay instead of returning counts
                    // under a different consent.
                    ContractJson.Require(
                        (Guid.TryParseExact(rows.GetString(0), "D", out var seenCapture) && seenCapture != Guid.Empty) &
                        Guid.TryParseExact(rows.GetString(1), "D", out var seenConsent) && seenConsent != Guid.Empty &&
                        !rows.IsDBNull(4) && rows.GetString(4) == rows.GetString(1) && !rows.IsDBNull(5) &&
                        rows.GetInt64(5) <= 8192, "PRODUCT_COMBAT_BATCH_SCOPE");
                    var seenAuthorization = ContractJson.Deserialize<ProductCaptureAuthorization>(
                        rows.GetString(6), 8192);
                    seenAuthorization.Validate();
                    ContractJson.Require(
                        seenAuthorization.CaptureId == seenCapture && seenAuthorization.ConsentId == seenConsent &&
                        seenCapture == captureId && seenConsent == consentId,
                        "PRODUCT_COMBAT_BATCH_SCOPE");
                    var accepted = rows.GetInt32(2);
                    var unconfirmed = rows.GetInt32(3);
                    // The stored counts are checked again against the same bounds as the table
                    // CHECK before they are returned.
                    ContractJson.Require(
                        accepted is >= 0 and <= 16 && unconfirmed is >= 0 and <= 16 && accepted + unconfirmed <= 16,
                        "PRODUCT_COMBAT_BATCH_RESULT");
                    authorizationStopped.ThrowIfCancellationRequested();
                    // Replay returns here without Commit, so the transaction is disposed with
                    // nothing written.
                    return new(accepted, unconfirmed, true);
                }
            }
            var stagedCount = 0;
            var unconfirmedCount = 0;
            foreach (var snapshot in items) {
                authorizationStopped.ThrowIfCancellationRequested();
                // A null result counts as unconfirmed and any other result as staged. For example,
                // with 5 snapshots of which 2 return null, the result is accepted 3 and
                // unconfirmed 2.
                if (StageProductCombatInTransaction(tx, snapshot.Report, snapshot, authorization,
                    authorizationStopped, out var replayed) is null)
                    unconfirmedCount++;
                else
                    stagedCount++;
            }
            authorizationStopped.ThrowIfCancellationRequested();
            // Recording the counts under the key lets a later call with the same key take the
            // replay path above.
            Execute(tx, """
INSERT INTO product_combat_batches(batch_key,capture_id,consent_id,accepted_count,unconfirmed_count)
VALUES($key,$capture,$consent,$accepted,$unconfirmed)
""",
                ("$key", batchKey), ("$capture", captureId.ToString()), ("$consent", consentId.ToString()),
                ("$accepted", stagedCount), ("$unconfirmed", unconfirmedCount));
            // These limits run after the insert and before Commit, so they measure the tables
            // including the new batch row.
            CheckProductRetention(tx);
            ContractJson.Require(
                Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM product_combat_batches")) <= MaximumProductCombatBatches,
                "PRODUCT_COMBAT_BATCH_CAPACITY");
            // The size estimate is the byte length of key, capture and consent plus 40 per row,
            // plus 64 overall. With a 64-character key and two 36-character GUID strings a row
            // costs 176 bytes. 10000 rows then cost 1760064 bytes, which is under 2 MiB, so the
            // row-count limit is reached first.
            ContractJson.Require(Convert.ToInt64(Scalar(tx,
                "SELECT COALESCE(SUM(LENGTH(CAST(batch_key || capture_id || consent_id AS BLOB))+40),0)+64\nFROM product_combat_batches")) <=
                MaximumProductCombatBatchBytes, "PRODUCT_COMBAT_BATCH_CAPACITY");
            // Cancellation is checked one last time before Commit; throwing here disposes the
            // transaction uncommitted, so none of the staged rows are kept.
            authorizationStopped.ThrowIfCancellationRequested();
            tx.Commit();
            return new(stagedCount, unconfirmedCount, false);
        }
    }

    private void InitializeProductCombatCandidateStorage(SqliteTransaction tx)
    {
        const string tracking = "product_combat_candidate_storage";
        if (Scalar(tx, $"SELECT 1 FROM sqlite_master WHERE type='table' AND name='{tracking}'") is null) {
            // If any of the four candidate tables exists without a tracking row, setup is refused
            // rather than mixing new tables with old ones.
            foreach (var name in new[] { "product_combat_candidates", "product_combat_candidate_batches",
                "product_combat_candidate_members", "product_combat_candidate_stops" }) {
                ContractJson.Require(Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$table",
                    ("$table", name)) is null, "PRODUCT_COMBAT_CANDIDATE_SCHEMA_UNTRACKED");
            }
            Execute(tx, ProductCombatCandidateSchema);
            Execute(tx, "INSERT INTO product_combat_candidate_storage VALUES(1,1,$hash)",
                ("$hash", ContractJson.Hash(ProductCombatCandidateSchema)));
        }
        // All four tables must exist on every open, not only after they are first created.
        foreach (var name in new[] { "product_combat_candidates", "product_combat_candidate_batches",
            "product_combat_candidate_members", "product_combat_candidate_stops" }) {
            ContractJson.Require(Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$table",
                ("$table", name)) is not null, "PRODUCT_COMBAT_CANDIDATE_SCHEMA_MISMATCH");
        }
        using var command = Command(tx, $"SELECT version,checksum FROM {tracking} WHERE singleton=1");
        using var rows = command.ExecuteReader();
        // The tracking row must hold version 1 and the hash of the current candidate schema text;
        // an edited schema text fails on databases created from the older text.
        ContractJson.Require(rows.Read() && rows.GetInt32(0) == 1 &&
            rows.GetString(1) == ContractJson.Hash(ProductCombatCandidateSchema),
            "PRODUCT_COMBAT_CANDIDATE_SCHEMA_MISMATCH");
    }
}
