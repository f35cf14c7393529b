/*
 * Keeps a local SQLite journal of per-window damage summaries and the sync requests that carry
 * them outward, with one exclusive lock file per database and one monitor that serialises calls.
 * Save turns raw participant damage into a salted, hashed snapshot in windows and, while the
 * window's authorization still holds, parks a sync request on it as a candidate with a rising
 * queue order. The release methods move candidates into deliveries as PENDING in that order;
 * ReadPending hands out the oldest, and Acknowledge or Quarantine settle it. Stop, generation and
 * end-release calls close windows, turn parked candidates into quarantined deliveries and keep
 * later releases away from them.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Companion.Core;

/// <summary>
/// Owns one SQLite connection and one lock-file stream from construction until Dispose, which
/// releases both.
/// </summary>
public sealed class ReferenceDpsJournal : IDisposable
{
    /// <summary>
    /// Version 1 layout. The storage table can hold only the row with singleton=1; deliveries
    /// allows one row per window and revision; the partial index covers only windows that currently
    /// carry a candidate.
    /// </summary>
    private const string Schema = "CREATE TABLE reference_dps_storage(singleton INTEGER PRIMARY KEY CHECK(singleton=1),version INTEGER NOT NULL,\n    checksum TEXT NOT NULL,scope_json TEXT NOT NULL,generation_floor TEXT,queue_sequence INTEGER NOT NULL);\nCREATE TABLE windows(window_id TEXT PRIMARY KEY,capture_id TEXT NOT NULL,salt BLOB NOT NULL,revision INTEGER NOT NULL,\n    summary_json TEXT NOT NULL,content_hash TEXT NOT NULL,consent_id TEXT,generation TEXT,sync_open INTEGER NOT NULL CHECK(sync_open IN (0,1)),\n    candidate_json TEXT,candidate_order INTEGER);\nCREATE INDEX reference_windows_capture ON windows(capture_id);\nCREATE INDEX reference_windows_candidates ON windows(candidate_order) WHERE candidate_json IS NOT NULL;\nCREATE TABLE deliveries(operation_id TEXT PRIMARY KEY,window_id TEXT NOT NULL REFERENCES windows(window_id),revision INTEGER NOT NULL,\n    generation TEXT NOT NULL,request_json TEXT NOT NULL,state TEXT NOT NULL CHECK(state IN ('PENDING','COMMITTED','QUARANTINED')),\n    receipt_json TEXT,reason TEXT,UNIQUE(window_id,revision));\nCREATE INDEX reference_deliveries_pending ON deliveries(state);\nCREATE TABLE stopped_captures(capture_id TEXT PRIMARY KEY,reason TEXT NOT NULL);";
    /// <summary>
    /// Batch keys must be exactly 64 lowercase hex characters, the same rule
    /// ReleaseScheduledCandidates and HasReleasedScheduledBatch check before any query.
    /// </summary>
    private const string ScheduledReleaseSchema = "CREATE TABLE release_batches(batch_key TEXT NOT NULL PRIMARY KEY CHECK(length(batch_key)=64 AND batch_key NOT GLOB '*[^0-9a-f]*'));";
    /// <summary>
    /// A capture recorded here is refused by Save from then on; PENDING rows are drained by
    /// ReleaseEndedCandidates and then kept as RELEASED.
    /// </summary>
    private const string EndReleaseSchema = "CREATE TABLE ended_captures(capture_id TEXT NOT NULL PRIMARY KEY,state TEXT NOT NULL CHECK(state IN ('PENDING','RELEASED')));\nCREATE INDEX reference_ended_pending ON ended_captures(state);";
    private const string LocalMetadataSchema = "ALTER TABLE windows ADD COLUMN local_metadata_json TEXT;";
    /// <summary>
    /// The stored checksum for each version is the hash of the cumulative schema text, so changing
    /// any of these strings makes the constructor reject every existing database of that version.
    /// </summary>
    private const string V2Schema = Schema + "\n" + ScheduledReleaseSchema;
    private const string V3Schema = V2Schema + "\n" + EndReleaseSchema;
    private const string FinalSchema = V3Schema + "\n" + LocalMetadataSchema;

    /// <summary>
    /// Byte limits are checked with LENGTH(CAST(... AS BLOB)) in SQL before any stored JSON is
    /// deserialised.
    /// </summary>
    private const int SummaryBytes = 65_536;
    private const int SyncRequestBytes = 262_144;
    private const int LocalMetadataBytes = 262_144;
    private const int MaximumParticipants = 128;
    private const int MaximumPageSize = 100;
    /// <summary>
    /// Equals 2^53, so every accepted damage value and running total is an integer a double holds
    /// exactly.
    /// </summary>
    private const ulong MaxDamage = 9_007_199_254_740_992UL;

    /// <summary>
    /// Every read and write on the shared connection runs under this lock; Monitor is re-entrant,
    /// so Save can call StopCapture while holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly SqliteConnection _db;
    /// <summary>
    /// Held open with FileShare.None for the journal's lifetime, so another opener of the same lock
    /// file is refused while this instance lives.
    /// </summary>
    private readonly FileStream _writer;
    /// <summary>
    /// Set only inside Dispose under the lock; Command checks it so any query after disposal throws
    /// ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    public ProductStorageScope Scope { get; }

    public ReferenceDpsJournal(
        string databasePath,
        ProductStorageScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // The normalised scope is what gets serialised and compared byte for byte with the stored
        // scope_json on every open.
        Scope = scope.Normalize();
        // Relative paths are rejected before GetFullPath, so the result never depends on the
        // current directory.
        ContractJson.Require(Path.IsPathFullyQualified(databasePath), "REFERENCE_DPS_LOCAL_PATH");
        databasePath = Path.GetFullPath(databasePath);
        // The database, its lock file and SQLite's WAL and shared-memory files are all checked,
        // since a link or network location on any of them would move data off the checked path.
        foreach (var path in new[] { databasePath, databasePath + ".writer.lock", databasePath + "-wal", databasePath + "-shm" })
        {
            CheckPath(path);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // The lock file is opened before the connection, so a second instance fails here before
        // touching the database.
        _writer = new FileStream(databasePath + ".writer.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        try
        {
            _db.Open();
            // Foreign keys must be on for the deliveries.window_id reference to be enforced;
            // synchronous=FULL with WAL makes each commit durable before it returns.
            Execute(null, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;");
            using var tx = _db.BeginTransaction();
            // No storage table means a new database; any other user table means a foreign file and
            // opening fails instead of adding tables to it.
            if (Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='reference_dps_storage'") is null)
            {
                ContractJson.Require(Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'")) == 0,
                    "REFERENCE_DPS_FOREIGN_DATABASE");
                // A new database is created at version 1 and then carried to version 4 by the same
                // upgrade steps an old database takes, all within this transaction.
                Execute(tx, Schema);
                Execute(tx, "INSERT INTO reference_dps_storage VALUES(1,1,$hash,$scope,NULL,0)",
                    new("$hash", ContractJson.Hash(Schema)),
                    new("$scope", ContractJson.Serialize(Scope)));
            }
            long version;
            using (var command = Command(tx, "SELECT version,checksum,scope_json FROM reference_dps_storage WHERE singleton=1"))
            using (var reader = command.ExecuteReader())
            {
                ContractJson.Require(reader.Read(), "REFERENCE_DPS_STORAGE_SCOPE_VERSION");
                version = reader.GetInt64(0);
                // Unknown versions map to null and fail the check below, as does any checksum or
                // scope that differs from what this code would write.
                var expectedSchema = version switch
                {
                    1 => Schema,
                    2 => V2Schema,
                    3 => V3Schema,
                    4 => FinalSchema,
                    _ => null,
                };
                ContractJson.Require(
                    expectedSchema is not null && reader.GetString(1) == ContractJson.Hash(expectedSchema)
                        && reader.GetString(2) == ContractJson.Serialize(Scope),
                    "REFERENCE_DPS_STORAGE_SCOPE_VERSION");
            }
            // The upgrade steps fall through: a version 2 database runs the version 2 and 3 steps,
            // ending at version 4 with the hash of FinalSchema.
            if (version == 1)
            {
                Execute(tx, ScheduledReleaseSchema);
                Execute(tx, "UPDATE reference_dps_storage SET version=2,checksum=$hash WHERE singleton=1",
                    ("$hash", ContractJson.Hash(V2Schema)));
                version = 2;
            }
            if (version == 2)
            {
                Execute(tx, EndReleaseSchema);
                Execute(tx, "UPDATE reference_dps_storage SET version=3,checksum=$hash WHERE singleton=1",
                    ("$hash", ContractJson.Hash(V3Schema)));
                version = 3;
            }
            if (version == 3)
            {
                Execute(tx, LocalMetadataSchema);
                Execute(tx, "UPDATE reference_dps_storage SET version=4,checksum=$hash WHERE singleton=1",
                    ("$hash", ContractJson.Hash(FinalSchema)));
            }
            // Creation, checks and every upgrade commit together; an exception before this leaves
            // the file as it was.
            tx.Commit();
        }
        catch
        {
            // On any failure both handles are released before rethrowing, because the caller never
            // receives an instance to dispose.
            _db.Dispose();
            _writer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stores the snapshot for input.WindowId and returns what is stored: the existing snapshot
    /// when the content hash is unchanged, otherwise a new one with the next revision. On success
    /// it also parks a fresh sync request as the window's candidate; on lost authorization it stops
    /// the window, and on cancellation the whole capture.
    /// </summary>
    public ReferenceDpsSummary Save(
        ReferenceDpsInput input,
        ProductCaptureAuthorization? authorization,
        CancellationToken authorizationStopped = default,
        ReferenceDpsLocalMetadata? localMetadata = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Allows zero to 128 participants, each non-null with a positive actor id and damage at
        // most MaxDamage, and no actor id twice.
        ContractJson.Require(
            input.Participants is { Length: <= MaximumParticipants } inputRows
                && inputRows.All(p => p is not null && p.ActorId > 0 && p.Damage <= MaxDamage)
                && inputRows.Select(p => p.ActorId).Distinct().Count() == inputRows.Length,
            "REFERENCE_DPS_INPUT_PARTICIPANTS");
        if (localMetadata is not null)
        {
            // The copy is what gets validated against this input, serialised and looked up per
            // participant below.
            localMetadata = localMetadata.Copy();
            localMetadata.ValidateFor(input);
        }
        var localMetadataJson = localMetadata is null
            ? null
            : ContractJson.Serialize(localMetadata);
        if (authorization is not null)
        {
            // Authorization is checked and tied to the input's capture before the lock is taken.
            authorization.Validate();
            ContractJson.Require(authorization.CaptureId == input.CaptureId,
                "REFERENCE_DPS_CAPTURE_AUTHORIZATION");
        }
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            // Ended captures are closed for good: Save throws for them whether or not
            // authorization is given.
            ContractJson.Require(Scalar(tx,
                "SELECT 1 FROM ended_captures WHERE capture_id=$capture",
                ("$capture", input.CaptureId.ToString("D"))) is null,
                "REFERENCE_DPS_CAPTURE_ENDED");
            // The authorization's generation may raise the floor first, quarantining other
            // generations before this window is judged.
            var authorized = authorization is not null && !authorizationStopped.IsCancellationRequested;
            if (authorized)
            {
                InvalidateGenerationInside(tx, authorization!.Generation);
            }
            var generation = Scalar(tx, "SELECT generation_floor FROM reference_dps_storage WHERE singleton=1") as string;
            // After any raise the authorization must match the floor exactly. Example: floor "5",
            // authorization "3" leaves the floor at 5 and this save unauthorized.
            authorized &= generation is null || authorization?.Generation == generation;
            authorized &= Scalar(tx,
                "SELECT 1 FROM stopped_captures WHERE capture_id=$id",
                ("$id", input.CaptureId.ToString("D"))) is null;
            // The fresh salt is used only for a new window; an existing row replaces it with its
            // stored 32-byte salt.
            var salt = RandomNumberGenerator.GetBytes(32);
            ReferenceDpsSummary? old = null;
            string? oldHash = null;
            string? consent = null;
            string? storedGeneration = null;
            var open = false;
            using (var command = Command(tx,
                "SELECT salt,LENGTH(CAST(summary_json AS BLOB)),summary_json,content_hash,consent_id,generation,sync_open FROM windows WHERE window_id=$id",
                ("$id", input.WindowId.ToString("D"))))
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    // The stored size is checked before the summary is parsed.
                    ContractJson.Require(reader.GetInt64(1) <= SummaryBytes, "REFERENCE_DPS_STORED_SIZE");
                    salt = (byte[])reader.GetValue(0);
                    ContractJson.Require(salt.Length == 32, "REFERENCE_DPS_PRIVATE_SALT");
                    old = ReadSummary(reader.GetString(2));
                    oldHash = reader.GetString(3);
                    consent = reader.IsDBNull(4) ? null : reader.GetString(4);
                    storedGeneration = reader.IsDBNull(5) ? null : reader.GetString(5);
                    open = reader.GetInt64(6) == 1;
                }
            }
            // Participants are summed in ascending actor order. Damage never exceeds MaxDamage, so
            // the subtraction cannot underflow; with total MaxDamage-10 and damage 20 the check
            // fails before total can pass MaxDamage.
            ulong total = 0;
            var rows = input.Participants.OrderBy(p => p.ActorId).Select(p =>
            {
                ContractJson.Require(total <= MaxDamage - p.Damage, "REFERENCE_DPS_DAMAGE");
                total += p.Damage;
                // The participant id is the first 16 bytes of HMAC-SHA256 over the actor id with
                // the window's salt, so one actor keeps one id across saves of the window while
                // the raw actor id is never written to the summary; ReadLocalMetadata recomputes
                // it the same way.
                var digest = HMACSHA256.HashData(salt, Encoding.UTF8.GetBytes("actor:" + p.ActorId.ToString(CultureInfo.InvariantCulture)));
                var id = new Guid(digest.AsSpan(0, 16));
                // Single throws unless the metadata holds exactly one row for each actor.
                var metadata = localMetadata?.Participants.Single(row => row.ActorId == p.ActorId);
                // An identity is attached only when the label differs from the fixed label built
                // from the actor id.
                var identity = metadata is not null && metadata.Label != $"场景单位 {p.ActorId}"
                    ? new ReferenceDpsObservedIdentity(
                        metadata.Label,
                        "TW",
                        metadata.ServerId,
                        metadata.ServerId is { } serverId ? TaiwanServers.Display(serverId, "TW") : null,
                        metadata.JobCode,
                        metadata.JobName,
                        metadata.IsSelf,
                        metadata.IsParty)
                    : null;
                // A save with the same observation time as the stored snapshot reuses the stored
                // identities, so repeating an observation with equal damage hashes to the stored
                // content.
                if (old is not null && input.ObservedAtUtc == old.ObservedAtUtc)
                {
                    identity = old.Participants.SingleOrDefault(row => row.ParticipantId == id)?.ObservedIdentity;
                }
                return new ReferenceDpsParticipant(
                    id,
                    p.Damage.ToString(CultureInfo.InvariantCulture),
                    identity);
            }).ToArray();
            // Built with revision "1" and quality flags sorted ordinally, so the hash below
            // reflects content only, not revision or flag order.
            var snapshot = new ReferenceDpsSummary(
                "a2.reference-dps/1",
                input.WindowId,
                input.CaptureId,
                input.GameSessionId,
                "1",
                input.ParserVersion,
                input.UpstreamCommit,
                input.ProfileId,
                input.ProfileVersion,
                input.WindowStartedAtUtc,
                input.ObservedAtUtc,
                input.DurationMs?.ToString(CultureInfo.InvariantCulture),
                input.Frozen,
                input.QualityFlags?.Order(StringComparer.Ordinal).ToArray(),
                rows,
                total.ToString(CultureInfo.InvariantCulture));
            snapshot.Validate();
            var hash = ContractJson.Hash(ContractJson.Serialize(snapshot));
            if (old is not null)
            {
                // Identity fields of a window cannot change between saves.
                ContractJson.Require(
                    old.WindowId == snapshot.WindowId && old.CaptureId == snapshot.CaptureId
                    && old.GameSessionId == snapshot.GameSessionId && old.ParserVersion == snapshot.ParserVersion
                    && old.UpstreamCommit == snapshot.UpstreamCommit && old.ProfileId == snapshot.ProfileId
                    && old.ProfileVersion == snapshot.ProfileVersion
                    && old.WindowStartedAtUtc == snapshot.WindowStartedAtUtc, "REFERENCE_DPS_WINDOW_CHANGED");
                // Observation time may not move back, and a frozen window cannot become unfrozen.
                ContractJson.Require(snapshot.ObservedAtUtc >= old.ObservedAtUtc
                    && (!old.Frozen || snapshot.Frozen), "REFERENCE_DPS_WINDOW_REGRESSION");
                // The stored hash is rechecked with the revision reset to "1", the same form the
                // new hash uses.
                ContractJson.Require(
                    ContractJson.Hash(ContractJson.Serialize(old with { Revision = "1" })) == oldHash,
                    "REFERENCE_DPS_STORED_HASH");
                if (hash == oldHash)
                {
                    snapshot = old;
                }
                else
                {
                    // Every durable replacement needs its own monotonic snapshot
                    // key. Duplicate observations retain the existing delivery.
                    var oldRevision = ReferenceDpsSummary.Positive(old.Revision);
                    ContractJson.Require(oldRevision < long.MaxValue, "REFERENCE_DPS_REVISION_EXHAUSTED");
                    snapshot = snapshot with
                    {
                        Revision = (oldRevision + 1).ToString(CultureInfo.InvariantCulture),
                    };
                }
                // An existing window stays authorized only if it is still open and the
                // authorization's consent and generation equal the stored ones, so a window first
                // saved unauthorized (sync_open=0) never becomes authorized later.
                authorized &= open && consent == authorization?.ConsentId.ToString("D")
                    && storedGeneration == authorization?.Generation;
            }
            else
            {
                // A new window records consent and generation only when authorized, and sync_open
                // follows the same flag.
                consent = authorized ? authorization!.ConsentId.ToString("D") : null;
                storedGeneration = authorized ? authorization!.Generation : null;
                Execute(tx,
                    "INSERT INTO windows(window_id,capture_id,salt,revision,summary_json,content_hash,consent_id,generation,sync_open)\nVALUES($id,$capture,$salt,1,$json,$hash,$consent,$generation,$open)",
                    new("$id", input.WindowId.ToString("D")),
                    new("$capture", input.CaptureId.ToString("D")),
                    new("$salt", salt),
                    new("$json", ContractJson.Serialize(snapshot)),
                    new("$hash", hash),
                    new("$consent", consent),
                    new("$generation", storedGeneration),
                    new("$open", authorized ? 1 : 0));
            }
            if (old is not null && hash != oldHash)
            {
                Execute(tx,
                    "UPDATE windows SET revision=$revision,summary_json=$json,content_hash=$hash WHERE window_id=$id",
                    new("$revision", ReferenceDpsSummary.Positive(snapshot.Revision)),
                    new("$json", ContractJson.Serialize(snapshot)),
                    new("$hash", hash),
                    new("$id", input.WindowId.ToString("D")));
            }
            // When content is unchanged the stored metadata is kept whatever this call passed;
            // when it is new or changed, a null localMetadata clears the stored value.
            if (old is null || hash != oldHash)
            {
                Execute(tx,
                    "UPDATE windows SET local_metadata_json=$metadata WHERE window_id=$id",
                    new("$metadata", localMetadataJson),
                    new("$id", input.WindowId.ToString("D")));
            }
            // Stopping the window here also turns any parked candidate into a quarantined delivery
            // and quarantines its pending deliveries, even when content was unchanged.
            if (!authorized || authorizationStopped.IsCancellationRequested)
            {
                StopWindowInside(tx, input.WindowId, "STATISTICS_AUTHORIZATION_STOPPED");
            }
            else if (old is null || hash != oldHash)
            {
                var summaryJson = ContractJson.Serialize(snapshot);
                // Each queued request gets a new operation id and carries the exact summary JSON
                // together with its hash.
                var request = new ReferenceDpsSyncRequest(
                    "a2.reference-dps-sync/1",
                    Guid.NewGuid(),
                    "product-statistics-v1",
                    storedGeneration,
                    input.WindowId,
                    snapshot.Revision,
                    ContractJson.Hash(summaryJson),
                    summaryJson);
                request.Validate();
                // The global queue_sequence rises by one per queued request and becomes the
                // candidate's order, so release follows queueing order across windows.
                var sequence = Convert.ToInt64(Scalar(tx,
                    "SELECT queue_sequence FROM reference_dps_storage WHERE singleton=1"));
                ContractJson.Require(sequence < long.MaxValue, "REFERENCE_DPS_QUEUE_SEQUENCE_EXHAUSTED");
                Execute(tx, "UPDATE reference_dps_storage SET queue_sequence=$next WHERE singleton=1",
                    ("$next", sequence + 1));
                // This overwrites any candidate already on the window, so only the latest revision
                // waits for release.
                Execute(tx,
                    "UPDATE windows SET candidate_json=$json,candidate_order=$order WHERE window_id=$id",
                    new("$json", ContractJson.Serialize(request)),
                    new("$order", sequence + 1),
                    new("$id", input.WindowId.ToString("D")));
            }
            // Cancellation seen here stops the whole capture in this transaction.
            if (authorizationStopped.IsCancellationRequested)
            {
                StopCaptureInside(tx, input.CaptureId, "STATISTICS_AUTHORIZATION_STOPPED");
            }
            tx.Commit();
            if (authorizationStopped.IsCancellationRequested)
            {
                // A cancellation that arrives after the in-transaction check but before this point
                // is still recorded, in its own transaction; the duplicate insert into
                // stopped_captures is ignored.
                StopCapture(input.CaptureId, "STATISTICS_AUTHORIZATION_STOPPED");
            }
            return snapshot;
        }
    }

    /// <summary>
    /// Releases every eligible candidate, or only those of one capture; an empty capture id is
    /// rejected rather than read as all.
    /// </summary>
    public int ReleaseCandidates(
        Guid? captureId = null,
        CancellationToken authorizationStopped = default)
    {
        ContractJson.Require(captureId is null || captureId.Value != Guid.Empty,
            "REFERENCE_DPS_RELEASE_CAPTURE");
        return ReleaseCandidatesInside(captureId, batchKey: null, authorizationStopped);
    }

    /// <summary>
    /// A given batch key releases once; calling again with it returns 0 without releasing.
    /// </summary>
    public int ReleaseScheduledCandidates(
        string batchKey,
        CancellationToken authorizationStopped = default)
    {
        ContractJson.Require(batchKey is not null && batchKey.Length == 64
            && batchKey.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'),
            "REFERENCE_DPS_RELEASE_BATCH_KEY");
        return ReleaseCandidatesInside(captureId: null, batchKey, authorizationStopped);
    }

    public bool HasReleasedScheduledBatch(string batchKey)
    {
        ContractJson.Require(batchKey is not null && batchKey.Length == 64
            && batchKey.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'),
            "REFERENCE_DPS_RELEASE_BATCH_KEY");
        lock (_gate)
        {
            return Scalar(null, "SELECT 1 FROM release_batches WHERE batch_key=$key",
                ("$key", batchKey)) is not null;
        }
    }

    /// <summary>
    /// Records the capture as PENDING only if it has at least one open, consented, unstopped window
    /// of the current generation floor; a capture already recorded is ignored. From then on Save
    /// refuses that capture.
    /// </summary>
    public void RequestEndRelease(Guid captureId)
    {
        ContractJson.Require(captureId != Guid.Empty, "REFERENCE_DPS_RELEASE_CAPTURE");
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            Execute(tx,
                """
                INSERT OR IGNORE INTO ended_captures(capture_id,state)
                SELECT $capture,'PENDING' WHERE EXISTS(
                    SELECT 1 FROM windows w JOIN reference_dps_storage s ON s.singleton=1
                    WHERE w.capture_id=$capture AND w.sync_open=1 AND w.generation=s.generation_floor
                        AND w.consent_id IS NOT NULL
                        AND NOT EXISTS(SELECT 1 FROM stopped_captures stop WHERE stop.capture_id=w.capture_id))
                """,
                ("$capture", captureId.ToString("D")));
            tx.Commit();
        }
    }

    /// <summary>
    /// Releases the candidates of every pending ended capture and marks each RELEASED, all in one
    /// transaction; cancellation at any step throws and rolls the whole pass back. With nothing
    /// pending it returns 0 without opening a transaction.
    /// </summary>
    public int ReleaseEndedCandidates(CancellationToken authorizationStopped = default)
    {
        authorizationStopped.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (Scalar(null,
                    "SELECT 1 FROM ended_captures WHERE state='PENDING' LIMIT 1") is null)
            {
                authorizationStopped.ThrowIfCancellationRequested();
                return 0;
            }
            using var tx = _db.BeginTransaction();
            var released = 0;
            // Each pass marks the row it read as RELEASED, so the next query moves on and the loop
            // ends when none remain.
            while (Scalar(tx,
                    "SELECT capture_id FROM ended_captures WHERE state='PENDING' ORDER BY rowid LIMIT 1")
                as string is { } text)
            {
                authorizationStopped.ThrowIfCancellationRequested();
                // A stored capture id that is not a non-empty GUID in D format fails the whole
                // pass.
                ContractJson.Require(Guid.TryParseExact(text, "D", out var captureId)
                    && captureId != Guid.Empty, "REFERENCE_DPS_RELEASE_CAPTURE");
                released = checked(released + ReleaseEligibleCandidates(
                    tx,
                    captureId,
                    authorizationStopped));
                Execute(tx,
                    "UPDATE ended_captures SET state='RELEASED' WHERE capture_id=$capture AND state='PENDING'",
                    ("$capture", text));
            }
            authorizationStopped.ThrowIfCancellationRequested();
            tx.Commit();
            return released;
        }
    }

    /// <summary>
    /// The batch key is recorded in the same transaction as the release, so if the release throws
    /// the key stays unused and a retry can run.
    /// </summary>
    private int ReleaseCandidatesInside(
        Guid? captureId,
        string? batchKey,
        CancellationToken authorizationStopped)
    {
        authorizationStopped.ThrowIfCancellationRequested();
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            if (batchKey is not null)
            {
                if (Scalar(tx,
                        "SELECT 1 FROM release_batches WHERE batch_key=$key",
                        ("$key", batchKey)) is not null)
                {
                    authorizationStopped.ThrowIfCancellationRequested();
                    tx.Commit();
                    return 0;
                }
                Execute(tx, "INSERT INTO release_batches(batch_key) VALUES($key)",
                    ("$key", batchKey));
            }
            var released = ReleaseEligibleCandidates(tx, captureId, authorizationStopped);
            authorizationStopped.ThrowIfCancellationRequested();
            tx.Commit();
            return released;
        }
    }

    /// <summary>
    /// Moves eligible candidates one at a time, lowest candidate_order first, into PENDING
    /// deliveries and clears them from their windows, until the query finds none; returns how many
    /// moved. Eligible means a candidate exists, the window is open and consented, its generation
    /// equals the floor and its capture is not stopped.
    /// </summary>
    private int ReleaseEligibleCandidates(
        SqliteTransaction tx,
        Guid? captureId,
        CancellationToken authorizationStopped)
    {
        var released = 0;
        while (true)
        {
            authorizationStopped.ThrowIfCancellationRequested();
            ReferenceDpsDelivery? delivery = null;
            using (var command = Command(tx,
                       "SELECT w.window_id,w.capture_id,w.revision,w.generation,w.consent_id,\n    LENGTH(CAST(w.candidate_json AS BLOB)),w.candidate_json,\n    LENGTH(CAST(w.summary_json AS BLOB)),w.summary_json,w.content_hash,w.candidate_order,s.queue_sequence\nFROM windows w JOIN reference_dps_storage s ON s.singleton=1\nWHERE w.candidate_json IS NOT NULL AND w.sync_open=1 AND w.generation=s.generation_floor\n    AND w.consent_id IS NOT NULL AND ($capture IS NULL OR w.capture_id=$capture)\n    AND NOT EXISTS(SELECT 1 FROM stopped_captures stop WHERE stop.capture_id=w.capture_id)\nORDER BY w.candidate_order LIMIT 1",
                       ("$capture", captureId?.ToString("D"))))
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    // Both stored JSON sizes are checked before parsing.
                    ContractJson.Require(reader.GetInt64(5) <= SyncRequestBytes
                        && reader.GetInt64(7) <= SummaryBytes,
                        "REFERENCE_DPS_STORED_SIZE");
                    var requestJson = reader.GetString(6);
                    var request = ContractJson.Deserialize<ReferenceDpsSyncRequest>(
                        requestJson, SyncRequestBytes);
                    request.Validate();
                    var snapshot = ReadSummary(request.SnapshotJson);
                    // The candidate must agree with its window row: window, capture, revision,
                    // generation, a non-empty consent, identical summary JSON and stored hash, and
                    // an order between 1 and the current queue_sequence.
                    ContractJson.Require(
                        request.WindowId.ToString("D") == reader.GetString(0)
                        && snapshot.CaptureId.ToString("D") == reader.GetString(1)
                        && ReferenceDpsSummary.Positive(request.Revision) == reader.GetInt64(2)
                        && request.Generation == reader.GetString(3)
                        && Guid.TryParseExact(reader.GetString(4), "D", out var consent)
                        && consent != Guid.Empty
                        && request.SnapshotJson == reader.GetString(8)
                        && ContractJson.Hash(ContractJson.Serialize(snapshot with { Revision = "1" })) == reader.GetString(9)
                        && !reader.IsDBNull(10) && reader.GetInt64(10) > 0
                        && reader.GetInt64(10) <= reader.GetInt64(11),
                        "REFERENCE_DPS_CANDIDATE_SCOPE");
                    delivery = new ReferenceDpsDelivery(request, requestJson);
                }
            }
            if (delivery is null)
            {
                break;
            }
            authorizationStopped.ThrowIfCancellationRequested();
            var next = delivery.Request;
            // deliveries is unique on window and revision, so an insert for a revision already
            // delivered throws and the caller's transaction is not committed.
            Execute(tx,
                "INSERT INTO deliveries(operation_id,window_id,revision,generation,request_json,state) VALUES($op,$id,$revision,$generation,$json,'PENDING')",
                new("$op", next.OperationId.ToString("D")),
                new("$id", next.WindowId.ToString("D")),
                new("$revision", ReferenceDpsSummary.Positive(next.Revision)),
                new("$generation", next.Generation),
                new("$json", delivery.RequestJson));
            authorizationStopped.ThrowIfCancellationRequested();
            // The clear matches the exact JSON just read and must affect one row, so a candidate
            // replaced in between is reported instead of lost.
            using (var remove = Command(tx,
                "UPDATE windows SET candidate_json=NULL,candidate_order=NULL WHERE window_id=$id AND candidate_json=$json",
                new("$id", next.WindowId.ToString("D")),
                new("$json", delivery.RequestJson)))
            {
                ContractJson.Require(remove.ExecuteNonQuery() == 1, "REFERENCE_DPS_CANDIDATE_CHANGED");
            }
            released = checked(released + 1);
        }
        return released;
    }

    /// <summary>
    /// Returns the oldest PENDING delivery without changing it, so the same one comes back until it
    /// is acknowledged or quarantined; null when none is pending.
    /// </summary>
    public ReferenceDpsDelivery? ReadPending()
    {
        lock (_gate)
        {
            return ReadDelivery(null, "SELECT LENGTH(CAST(request_json AS BLOB)),request_json FROM deliveries WHERE state='PENDING' ORDER BY rowid LIMIT 1");
        }
    }

    public void Acknowledge(
        ReferenceDpsDelivery delivery,
        ReferenceDpsSyncReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        ArgumentNullException.ThrowIfNull(receipt);
        // The receipt is checked against the request before the lock is taken.
        receipt.Validate(delivery.Request);
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            var (state, terminal) = RequireDelivery(tx, delivery);
            // A quarantined delivery cannot be acknowledged; acknowledging a committed one again
            // returns without writing, keeping the first receipt.
            ContractJson.Require(state is "PENDING" or "COMMITTED", "REFERENCE_DPS_TERMINAL_CONFLICT");
            var terminalJson = ContractJson.Serialize(receipt);
            if (state == "COMMITTED")
            {
                tx.Commit();
                return;
            }
            Execute(tx,
                "UPDATE deliveries SET state='COMMITTED',receipt_json=$receipt WHERE operation_id=$op",
                new("$receipt", terminalJson),
                new("$op", delivery.Request.OperationId.ToString("D")));
            // Only the newest committed revision per window is kept. Example: with revisions 2 and
            // 3 committed, acknowledging revision 4 deletes both.
            Execute(tx, "DELETE FROM deliveries WHERE window_id=$id AND state='COMMITTED' AND revision<$revision",
                new("$id", delivery.Request.WindowId.ToString("D")),
                new("$revision", ReferenceDpsSummary.Positive(delivery.Request.Revision)));
            tx.Commit();
        }
    }

    /// <summary>
    /// Moves a PENDING delivery to QUARANTINED; repeating with the same reason is allowed, and any
    /// other reason or a committed delivery throws. With stopWindow the window is also closed and
    /// its candidate quarantined.
    /// </summary>
    public void Quarantine(ReferenceDpsDelivery delivery, string reason, bool stopWindow = false)
    {
        Reason(reason);
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            var (state, terminal) = RequireDelivery(tx, delivery);
            ContractJson.Require(state == "PENDING"
                || (state == "QUARANTINED" && terminal == reason),
                "REFERENCE_DPS_TERMINAL_CONFLICT");
            Execute(tx, "UPDATE deliveries SET state='QUARANTINED',reason=$reason WHERE operation_id=$op",
                new("$reason", reason),
                new("$op", delivery.Request.OperationId.ToString("D")));
            if (stopWindow)
            {
                StopWindowInside(tx, delivery.Request.WindowId, reason);
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Stops one capture: records it in stopped_captures, quarantines its candidate and pending
    /// deliveries, and closes its windows.
    /// </summary>
    public void StopCapture(Guid captureId, string reason = "STATISTICS_AUTHORIZATION_STOPPED")
    {
        ContractJson.Require(captureId != Guid.Empty, "REFERENCE_DPS_CAPTURE");
        Reason(reason);
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            StopCaptureInside(tx, captureId, reason);
            tx.Commit();
        }
    }

    /// <summary>
    /// Records every capture that has a window as stopped, quarantines every candidate and pending
    /// delivery, and closes every window. Captures with no window are not recorded.
    /// </summary>
    public void StopSynchronization(string reason = "STATISTICS_AUTHORIZATION_STOPPED")
    {
        Reason(reason);
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            Execute(tx, "INSERT OR IGNORE INTO stopped_captures(capture_id,reason) SELECT DISTINCT capture_id,$reason FROM windows",
                ("$reason", reason));
            // Candidates are copied into deliveries before the next statement clears them;
            // reversed, they would be lost.
            PreserveCandidatesInside(tx, "1=1", reason);
            Execute(tx, "UPDATE windows SET sync_open=0,candidate_json=NULL,candidate_order=NULL");
            Execute(tx, "UPDATE deliveries SET state='QUARANTINED',reason=$reason WHERE state='PENDING'",
                ("$reason", reason));
            tx.Commit();
        }
    }

    /// <summary>
    /// Raises the generation floor when the given generation is higher; Positive rejects a value
    /// that is not a positive number before the lock is taken.
    /// </summary>
    public void InvalidateGeneration(string generation)
    {
        ReferenceDpsSummary.Positive(generation);
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            InvalidateGenerationInside(tx, generation);
            tx.Commit();
        }
    }

    /// <summary>
    /// Pages summaries newest first by rowid, which follows first insertion and not later updates.
    /// The cursor window must exist under the same capture filter. Example: cursor at rowid 120 and
    /// limit 50 returns rowids below 120, highest first, at most 50.
    /// </summary>
    public IReadOnlyList<ReferenceDpsSummary> ReadWindows(
        Guid? captureId = null,
        Guid? beforeWindowId = null,
        int limit = 50)
    {
        ContractJson.Require(limit is >= 1 and <= MaximumPageSize
            && (captureId is null || captureId.Value != Guid.Empty)
            && (beforeWindowId is null || beforeWindowId.Value != Guid.Empty), "REFERENCE_DPS_PAGE");
        lock (_gate)
        {
            long? before = null;
            if (beforeWindowId is Guid cursor)
            {
                var anchor = Scalar(null,
                    "SELECT rowid FROM windows WHERE window_id=$id AND ($capture IS NULL OR capture_id=$capture)",
                    new("$id", cursor.ToString("D")), new("$capture", captureId?.ToString("D")));
                ContractJson.Require(anchor is not null, "REFERENCE_DPS_PAGE_CURSOR");
                before = Convert.ToInt64(anchor);
            }
            using var command = Command(null,
                "SELECT window_id,capture_id,LENGTH(CAST(summary_json AS BLOB)),summary_json FROM windows\nWHERE ($capture IS NULL OR capture_id=$capture) AND ($before IS NULL OR rowid<$before) ORDER BY rowid DESC LIMIT $limit",
                new("$capture", captureId?.ToString("D")),
                new("$before", before),
                new("$limit", limit));
            using var reader = command.ExecuteReader();
            var rows = new List<ReferenceDpsSummary>();
            while (reader.Read())
            {
                ContractJson.Require(reader.GetInt64(2) <= SummaryBytes, "REFERENCE_DPS_STORED_SIZE");
                var summary = ReadSummary(reader.GetString(3));
                ContractJson.Require(summary.WindowId.ToString("D") == reader.GetString(0)
                    && summary.CaptureId.ToString("D") == reader.GetString(1), "REFERENCE_DPS_STORED_SCOPE");
                rows.Add(summary);
            }
            return rows;
        }
    }

    /// <summary>
    /// Returns null when the window does not exist, has a different revision than expectedRevision,
    /// or has no stored metadata; otherwise validates the metadata against the stored summary
    /// before returning it.
    /// </summary>
    public ReferenceDpsLocalMetadata? ReadLocalMetadata(
        Guid observationId,
        long? expectedRevision = null)
    {
        ContractJson.Require(
            observationId != Guid.Empty && (expectedRevision is null || expectedRevision.Value > 0),
            "REFERENCE_DPS_LOCAL_WINDOW");
        lock (_gate)
        {
            using var command = Command(null,
                """
                SELECT LENGTH(CAST(local_metadata_json AS BLOB)),local_metadata_json,salt,
                    LENGTH(CAST(summary_json AS BLOB)),summary_json FROM windows
                WHERE window_id=$id AND ($revision IS NULL OR revision=$revision)
                """,
                new("$id", observationId.ToString("D")),
                new("$revision", expectedRevision));
            using var reader = command.ExecuteReader();
            if (!reader.Read() || reader.IsDBNull(1))
            {
                return null;
            }
            ContractJson.Require(
                reader.GetInt64(0) <= LocalMetadataBytes
                    && reader.GetInt64(3) <= SummaryBytes,
                "REFERENCE_DPS_LOCAL_STORED_SIZE");
            var local = ContractJson.Deserialize<ReferenceDpsLocalMetadata>(
                reader.GetString(1), LocalMetadataBytes);
            local.Validate();
            var summary = ReadSummary(reader.GetString(4));
            var salt = (byte[])reader.GetValue(2);
            ContractJson.Require(
                summary.WindowId == observationId && salt.Length == 32
                    && local.Participants.Length == summary.Participants.Length,
                "REFERENCE_DPS_LOCAL_STORED_SCOPE");
            // Per-participant DPS values are only accepted when the summary's duration is known.
            ContractJson.Require(
                summary.DurationMs is not null
                    || local.Participants.All(row => row.Dps is null),
                "REFERENCE_DPS_LOCAL_DURATION_UNKNOWN");
            // Each metadata row must map, by the same salted HMAC as Save, to a participant with
            // equal damage, tying metadata to the summary without storing actor ids in it.
            foreach (var row in local.Participants)
            {
                var digest = HMACSHA256.HashData(
                    salt,
                    Encoding.UTF8.GetBytes("actor:" + row.ActorId.ToString(CultureInfo.InvariantCulture)));
                var participantId = new Guid(digest.AsSpan(0, 16));
                ContractJson.Require(
                    summary.Participants.Any(source =>
                        source.ParticipantId == participantId
                        && ContractJson.U64(source.Damage) == row.Damage),
                    "REFERENCE_DPS_LOCAL_STORED_PARTICIPANT");
            }
            return local;
        }
    }

    /// <summary>
    /// Counts windows, pending and quarantined deliveries, waiting candidates and pending ended
    /// captures, in that order.
    /// </summary>
    public ReferenceDpsJournalStatus ReadStatus()
    {
        lock (_gate)
        {
            return new(
                Convert.ToInt64(Scalar(null, "SELECT COUNT(*) FROM windows")),
                Convert.ToInt64(Scalar(null, "SELECT COUNT(*) FROM deliveries WHERE state='PENDING'")),
                Convert.ToInt64(Scalar(null, "SELECT COUNT(*) FROM deliveries WHERE state='QUARANTINED'")),
                Convert.ToInt64(Scalar(null, "SELECT COUNT(*) FROM windows WHERE candidate_json IS NOT NULL")),
                Convert.ToInt64(Scalar(null, "SELECT COUNT(*) FROM ended_captures WHERE state='PENDING'")));
        }
    }

    /// <summary>
    /// Compares generations numerically through Positive: an equal or lower generation changes
    /// nothing. Example: floor "7", incoming "8" sets floor 8 and closes every window of another
    /// non-null generation, quarantining its candidate and pending deliveries; windows with no
    /// generation are untouched.
    /// </summary>
    private void InvalidateGenerationInside(SqliteTransaction tx, string incoming)
    {
        var incomingSequence = ReferenceDpsSummary.Positive(incoming);
        var current = Scalar(tx, "SELECT generation_floor FROM reference_dps_storage WHERE singleton=1") as string;
        if (current is not null && ReferenceDpsSummary.Positive(current) >= incomingSequence)
        {
            return;
        }
        Execute(tx, "UPDATE reference_dps_storage SET generation_floor=$generation WHERE singleton=1", ("$generation", incoming));
        PreserveCandidatesInside(tx, "generation IS NOT NULL AND generation!=$generation",
            "PRODUCT_GENERATION_CHANGED",
            ("$generation", incoming));
        Execute(tx, "UPDATE windows SET sync_open=0,candidate_json=NULL,candidate_order=NULL WHERE generation IS NOT NULL AND generation!=$generation",
            ("$generation", incoming));
        Execute(tx,
            "UPDATE deliveries SET state='QUARANTINED',reason='PRODUCT_GENERATION_CHANGED' WHERE state='PENDING' AND generation!=$generation",
            ("$generation", incoming));
    }

    /// <summary>
    /// Candidates are preserved before windows clear them, and deliveries are matched through the
    /// capture's windows because deliveries hold no capture id.
    /// </summary>
    private void StopCaptureInside(SqliteTransaction tx, Guid capture, string reason)
    {
        Execute(tx, "INSERT OR IGNORE INTO stopped_captures(capture_id,reason) VALUES($capture,$reason)", new("$capture", capture.ToString("D")), new("$reason", reason));
        PreserveCandidatesInside(tx, "capture_id=$capture", reason, ("$capture", capture.ToString("D")));
        Execute(tx, "UPDATE windows SET sync_open=0,candidate_json=NULL,candidate_order=NULL WHERE capture_id=$capture", ("$capture", capture.ToString("D")));
        Execute(tx, "UPDATE deliveries SET state='QUARANTINED',reason=$reason WHERE state='PENDING' AND window_id IN (SELECT window_id FROM windows WHERE capture_id=$capture)", new("$capture", capture.ToString("D")), new("$reason", reason));
    }

    private void StopWindowInside(SqliteTransaction tx, Guid window, string reason)
    {
        // Same order as the capture stop: preserve the candidate, then close the window, then
        // quarantine its pending deliveries.
        PreserveCandidatesInside(tx, "window_id=$id", reason, ("$id", window.ToString("D")));
        Execute(tx, "UPDATE windows SET sync_open=0,candidate_json=NULL,candidate_order=NULL WHERE window_id=$id", ("$id", window.ToString("D")));
        Execute(tx, "UPDATE deliveries SET state='QUARANTINED',reason=$reason WHERE window_id=$id AND state='PENDING'", new("$id", window.ToString("D")), new("$reason", reason));
    }

    /// <summary>
    /// Copies each matching window's candidate into deliveries as QUARANTINED with the given
    /// reason, reading operation id, revision and generation out of the candidate JSON. The
    /// predicate is spliced into the SQL text while the values go in as parameters, and $reason is
    /// appended to the caller's parameters.
    /// </summary>
    private void PreserveCandidatesInside(SqliteTransaction tx, string predicate, string reason, params (string Name, object? Value)[] parameters)
    {
        Execute(tx, $"""
            INSERT INTO deliveries(operation_id,window_id,revision,generation,request_json,state,reason)
            SELECT json_extract(candidate_json,'$.operation_id'),window_id,
                CAST(json_extract(candidate_json,'$.revision') AS INTEGER),json_extract(candidate_json,'$.generation'),
                candidate_json,'QUARANTINED',$reason FROM windows WHERE candidate_json IS NOT NULL AND ({predicate})
            """, [.. parameters, ("$reason", reason)]);
    }

    /// <summary>
    /// Reads one row of size then request JSON; the size is checked before parsing, and the raw
    /// JSON is kept alongside the parsed request.
    /// </summary>
    private ReferenceDpsDelivery? ReadDelivery(SqliteTransaction? tx, string sql)
    {
        using var command = Command(tx, sql);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        ContractJson.Require(reader.GetInt64(0) <= SyncRequestBytes, "REFERENCE_DPS_STORED_SIZE");
        var rawJson = reader.GetString(1);
        var request = ContractJson.Deserialize<ReferenceDpsSyncRequest>(
            rawJson,
            SyncRequestBytes);
        request.Validate();
        return new ReferenceDpsDelivery(request, rawJson);
    }

    /// <summary>
    /// Confirms the caller's delivery is unaltered, by re-serialising the request to its carried
    /// JSON, and matches the stored row byte for byte; returns the stored state and reason.
    /// </summary>
    private (string State, string? ReceiptJson) RequireDelivery(
        SqliteTransaction tx,
        ReferenceDpsDelivery delivery)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        delivery.Request.Validate();
        ContractJson.Require(
            ContractJson.Serialize(delivery.Request) == delivery.RequestJson,
            "REFERENCE_DPS_DELIVERY_CHANGED");
        using var command = Command(tx,
            "SELECT LENGTH(CAST(request_json AS BLOB)),request_json,state,reason FROM deliveries WHERE operation_id=$op",
            ("$op", delivery.Request.OperationId.ToString("D")));
        using var reader = command.ExecuteReader();
        ContractJson.Require(reader.Read() && reader.GetInt64(0) <= SyncRequestBytes
            && reader.GetString(1) == delivery.RequestJson, "REFERENCE_DPS_DELIVERY_MISMATCH");
        return (reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3));
    }

    private static ReferenceDpsSummary ReadSummary(string json)
    {
        var summary = ContractJson.Deserialize<ReferenceDpsSummary>(json, SummaryBytes);
        summary.Validate();
        return summary;
    }

    /// <summary>
    /// Reasons must be 1 to 100 ASCII letters, digits or underscores.
    /// </summary>
    private static void Reason(string reason) =>
        ContractJson.Require(reason is { Length: > 0 and <= 100 }
            && reason.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'), "REFERENCE_DPS_REASON");

    /// <summary>
    /// Rejects UNC-style paths, network drives on Windows, and a reparse point on the path or any
    /// existing ancestor; parts that do not exist yet are skipped, so a not-yet-created database
    /// passes.
    /// </summary>
    private static void CheckPath(string path)
    {
        ContractJson.Require(!path.StartsWith(@"\\", StringComparison.Ordinal), "REFERENCE_DPS_LOCAL_PATH");
        if (OperatingSystem.IsWindows())
        {
            ContractJson.Require(new DriveInfo(Path.GetPathRoot(path)!).DriveType != DriveType.Network,
                "REFERENCE_DPS_LOCAL_PATH");
        }
        for (string? item = path; item is not null; item = Path.GetDirectoryName(item))
        {
            try
            {
                ContractJson.Require((File.GetAttributes(item) & FileAttributes.ReparsePoint) == 0,
                    "REFERENCE_DPS_LINK_PATH");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Null parameter values are sent as DBNull; every query goes through here, so use after
    /// Dispose throws.
    /// </summary>
    private SqliteCommand Command(SqliteTransaction? tx, string sql, params (string Name, object? Value)[] parameters)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var command = _db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    private void Execute(SqliteTransaction? tx, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(tx, sql, parameters);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Both no row and a SQL NULL come back as null, so callers test a single case.
    /// </summary>
    private object? Scalar(SqliteTransaction? tx, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(tx, sql, parameters);
        var value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// Safe to call more than once; the flag is set before disposing, under the same lock as every
    /// query.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _db.Dispose();
            _writer.Dispose();
        }
    }
}
