/*
 * Records and enforces requests to invalidate stored combat data for one capture and encounter
 * once a report flags its identity as invalidated. Staging checks the report and its capture's
 * consent in one SQLite transaction. It then reuses an existing invalidation, returns null when no
 * stored revision is affected, or inserts a PENDING invalidation and quarantines the affected
 * combats, hits, deliveries and candidates. Pending invalidations are handed out in insertion
 * order and end as APPLIED with a receipt or QUARANTINED with a reason. Synchronization checks use
 * each scope's highest invalidated revision to hold back covered combats, and every public method
 * runs under _gate.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Companion.Core;
public sealed partial class CompanionStore : IDisposable
{
    /// <summary>
    /// Creates the schema only when the tracking table is absent, then requires tracking version 1
    /// and a checksum equal to the hash of ProductCombatInvalidationSchema. Any edit to that schema
    /// text therefore makes existing databases fail with
    /// PRODUCT_COMBAT_INVALIDATION_SCHEMA_MISMATCH.
    /// </summary>
    private void InitializeProductCombatInvalidationStorage(SqliteTransaction tx)
    {
        if (Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_invalidation_storage'") is null)
        {
            // An invalidations table without a tracking table was not created by this path, so it
            // is refused rather than silently adopted.
            ContractJson.Require(Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_invalidations'") is null,
                "PRODUCT_COMBAT_INVALIDATION_SCHEMA_UNTRACKED");
            Execute(tx, ProductCombatInvalidationSchema);
            Execute(tx, "INSERT INTO product_combat_invalidation_storage VALUES(1,1,$hash)", ("$hash", ContractJson.Hash(ProductCombatInvalidationSchema)));
        }
        ContractJson.Require(Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_invalidations'") is not null,
            "PRODUCT_COMBAT_INVALIDATION_SCHEMA_MISMATCH");
        using var check = Command(tx, "SELECT version,checksum FROM product_combat_invalidation_storage WHERE singleton=1");
        using var reader = check.ExecuteReader();
        ContractJson.Require(reader.Read() && reader.GetInt32(0) == 1 && reader.GetString(1) == ContractJson.Hash(ProductCombatInvalidationSchema),
            "PRODUCT_COMBAT_INVALIDATION_SCHEMA_MISMATCH");
    }
    /// <summary>
    /// Returns the invalidation that covers the report's revision, or null when no stored combat or
    /// candidate revision is at or below it. All reads and writes share one transaction under
    /// _gate.
    /// </summary>
    public ProductCombatInvalidation StageProductCombatInvalidation(CombatReport report, Guid captureId,
        Guid consentId, CancellationToken cancellationToken = default)
    {
        RequireProductStore();
        ArgumentNullException.ThrowIfNull(report);
        // Only real, non-synthetic reports qualify. Each one must have a positive revision, no
        // self participant, and the identity-invalidated flag matched ordinally.
        ContractJson.Require(captureId != Guid.Empty && consentId != Guid.Empty && report.EncounterId != Guid.Empty && report.Revision > 0 && !report.Synthetic
            && report.Participants is not null && report.Participants.All(value => value is not null && !value.IsSelf)
            && report.Quality?.Flags?.Contains(ProductCombatInvalidation.IdentityInvalidatedReason, StringComparer.Ordinal) is true,
            "PRODUCT_COMBAT_INVALIDATION_SOURCE");
        // Key for _failedCombatInvalidations, which records failed attempts per capture and
        // encounter.
        var scope = (captureId, report.EncounterId);
        // Set only when the capture row is missing or belongs to another consent, so such failures
        // are kept out of _failedCombatInvalidations.
        bool returnStored = false;
        lock (_gate)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                report.Validate();
                // The source hash is the SHA-256 of the report serialized with
                // ContractJson.Options. It is streamed into the hasher and ends as 64 lowercase
                // hex characters, the form ReadCombatInvalidation later demands.
                using var hasher = SHA256.Create();
                using (var stream = new CryptoStream(Stream.Null, hasher, CryptoStreamMode.Write))
                {
                    JsonSerializer.Serialize(stream, report, ContractJson.Options);
                    // The final block must be flushed before hasher.Hash is read below; otherwise
                    // the digest is not complete.
                    stream.FlushFinalBlock();
                }
                string sourceHash = Convert.ToHexStringLower(hasher.Hash!);
                using var tx = _db.BeginTransaction();
                ProductCaptureAuthorization captureAuthorization;
                // The body's byte length is selected alongside it so bodies over 8192 bytes are
                // rejected before deserialization.
                using (var owner = Command(tx, "SELECT consent_id,generation,LENGTH(CAST(body AS BLOB)),body FROM product_captures WHERE capture_id=$capture",
                    ("$capture", captureId.ToString("D"))))
                using (var reader = owner.ExecuteReader())
                {
                    if (!reader.Read() || reader.GetString(0) != consentId.ToString("D"))
                    {
                        returnStored = true;
                        throw new InvalidDataException("数据校验失败：PRODUCT_CAPTURE_SCOPE");
                    }
                    ContractJson.Require(reader.GetInt64(2) <= 8192, "PRODUCT_CAPTURE_SCOPE");
                    captureAuthorization = ContractJson.Deserialize<ProductCaptureAuthorization>(reader.GetString(3), 8192);
                    captureAuthorization.Validate();
                    // The deserialized authorization must agree with the row's capture, consent
                    // and generation columns, or the scope is refused.
                    ContractJson.Require(captureAuthorization.CaptureId == captureId && captureAuthorization.ConsentId == consentId
                        && captureAuthorization.Generation == reader.GetString(1), "PRODUCT_CAPTURE_SCOPE");
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Shared parameters for the lookups, insert and quarantine below. $through is the
                // report revision and $generation is the capture's current generation.
                var id = new[] { ("$capture", (object)captureId.ToString("D")), ("$encounter", report.EncounterId.ToString("D")), ("$generation", captureAuthorization.Generation),
                    ("$through", report.Revision) };
                // A previous staging of this exact revision is replayed only if the report hashes
                // identically. Different content under the same revision is a conflict.
                var existing = ReadCombatInvalidation(tx,
                    "capture_id=$capture AND encounter_id=$encounter AND generation=$generation AND through_revision=$through", id);
                if (existing is not null)
                {
                    ContractJson.Require(existing.SourceHash == sourceHash, "PRODUCT_COMBAT_INVALIDATION_REVISION_CONFLICT");
                    return CommitCombatInvalidation(tx, scope, existing.Request, cancellationToken);
                }
                // Highest combat or candidate revision at or below the report's. Null means
                // nothing is exposed, so the transaction commits with no new row and the caller
                // gets null.
                var unsafeRevision = Scalar(tx, "SELECT MAX(revision) FROM (\n    SELECT revision FROM product_combats\n    WHERE capture_id=$capture AND encounter_id=$encounter AND generation=$generation AND revision<=$through\n    UNION ALL SELECT revision FROM product_combat_candidates\n    WHERE capture_id=$capture AND encounter_id=$encounter AND generation=$generation AND revision<=$through)", id);
                if (unsafeRevision is null)
                {
                    return CommitCombatInvalidation(tx, scope, null, cancellationToken);
                }
                // The newest stored invalidation for the scope, of any revision. Example: stored
                // through 5 and highest exposed revision 4 means a revision 7 report reuses the
                // stored request and inserts nothing.
                var stored = ReadCombatInvalidation(tx, "capture_id=$capture AND encounter_id=$encounter AND generation=$generation", id);
                if (stored is not null && stored.Request.ThroughRevision >= Convert.ToInt32(unsafeRevision))
                {
                    return CommitCombatInvalidation(tx, scope, stored.Request, cancellationToken);
                }
                var source = new ProductCombatInvalidation(CombatInvalidationOperation(captureId, report.EncounterId,
                    captureAuthorization.Generation, report.Revision), captureAuthorization.Generation, captureId, report.EncounterId, report.Revision,
                    ProductCombatInvalidation.IdentityInvalidatedReason);
                source.Validate();
                string json = ContractJson.Serialize(source);
                ContractJson.Require(Encoding.UTF8.GetByteCount(json) <= ProductCombatInvalidation.MaximumBytes,
                    "PRODUCT_COMBAT_INVALIDATION_SIZE");
                // Inserted as PENDING; request_hash lets ReadCombatInvalidation detect a changed
                // request_json.
                Execute(tx, "INSERT INTO product_combat_invalidations(operation_id,capture_id,encounter_id,generation,through_revision,source_hash,\n    request_json,request_hash,state) VALUES($operation,$capture,$encounter,$generation,$through,$source,$json,$hash,'PENDING')",
                    [.. id, ("$operation", source.OperationId.ToString("D")), ("$source", sourceHash), ("$json", json),
                        ("$hash", ContractJson.Hash(json))]);
                // Only PENDING combats, hits and deliveries and WAITING or STAGED candidates up to
                // $through are quarantined. Hits and deliveries are matched through combats in
                // range whatever the combat's state, so the order of these statements does not
                // affect them.
                Execute(tx, "UPDATE product_combats SET state='QUARANTINED',last_reason='PRODUCT_COMBAT_IDENTITY_INVALIDATED'\nWHERE state='PENDING' AND capture_id=$capture AND encounter_id=$encounter AND generation=$generation AND revision<=$through;\nUPDATE product_combat_hits SET state='QUARANTINED',last_reason='PRODUCT_COMBAT_IDENTITY_INVALIDATED'\nWHERE state='PENDING' AND report_operation_id IN (SELECT operation_id FROM product_combats\n    WHERE capture_id=$capture AND encounter_id=$encounter AND generation=$generation AND revision<=$through);\nUPDATE product_combat_hit_delivery SET state='QUARANTINED',last_reason='PRODUCT_COMBAT_IDENTITY_INVALIDATED'\nWHERE state='PENDING' AND report_operation_id IN (SELECT operation_id FROM product_combats\n    WHERE capture_id=$capture AND encounter_id=$encounter AND generation=$generation AND revision<=$through);\nUPDATE product_combat_candidates SET state='QUARANTINED',reason='PRODUCT_COMBAT_IDENTITY_INVALIDATED'\nWHERE state IN ('WAITING','STAGED') AND capture_id=$capture AND encounter_id=$encounter AND generation=$generation AND revision<=$through;",
                    id);
                // Capacity is checked after the insert and inside the transaction, so a breach
                // rolls the new row back. Each row counts its text columns plus 4352 bytes, and
                // the total adds 64. Example: 1000 bytes of text gives 5352 + 64 = 5416.
                ContractJson.Require(Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM product_combat_invalidations")) <= MaximumProductCombatInvalidations
                    && Convert.ToInt64(Scalar(tx, "SELECT COALESCE(SUM(LENGTH(CAST(operation_id || capture_id || encounter_id || generation || source_hash\n    || request_json || request_hash AS BLOB))+4096+256),0)+64 FROM product_combat_invalidations")) <= MaximumProductCombatInvalidationBytes, "PRODUCT_COMBAT_INVALIDATION_CAPACITY");
                return CommitCombatInvalidation(tx, scope, source, cancellationToken);
            }
            catch
            {
                // Keeps the highest failed revision per scope. New scopes are added only while
                // fewer than 10000 are tracked; past that, only the overflow flag records the
                // failure.
                if (!returnStored)
                {
                    if (_failedCombatInvalidations.ContainsKey(scope) || _failedCombatInvalidations.Count < 10000)
                        _failedCombatInvalidations[scope] = Math.Max(_failedCombatInvalidations.GetValueOrDefault(scope), report.Revision);
                    else _combatInvalidationFailureOverflow = true;
                }
                // The transaction was disposed uncommitted when the try block exited, so its
                // writes are discarded before the exception propagates.
                throw;
            }
        }
    }
    /// <summary>
    /// Commits the staging transaction. A scope with a recorded failure is cleared only when every
    /// combat and candidate row in it, up to the failed revision, is covered in its own generation
    /// by an invalidation reaching its revision. Rows written earlier in this transaction count
    /// toward that coverage.
    /// </summary>
    private ProductCombatInvalidation CommitCombatInvalidation(SqliteTransaction tx, (Guid CaptureId, Guid EncounterId) scope,
        ProductCombatInvalidation? result, CancellationToken token)
    {
        bool clean = _failedCombatInvalidations.TryGetValue(scope, out int convergedRevision)
            && Scalar(tx, "SELECT 1 FROM product_combats c WHERE c.capture_id=$capture AND c.encounter_id=$encounter\n    AND c.revision<=$through AND NOT EXISTS(SELECT 1 FROM product_combat_invalidations i WHERE i.capture_id=c.capture_id AND i.encounter_id=c.encounter_id\n    AND i.generation=c.generation AND i.through_revision>=c.revision) LIMIT 1", ("$capture", scope.CaptureId.ToString("D")),
                ("$encounter", scope.EncounterId.ToString("D")), ("$through", convergedRevision)) is null
            && Scalar(tx, "SELECT 1 FROM product_combat_candidates c WHERE c.capture_id=$capture AND c.encounter_id=$encounter\n    AND c.revision<=$through AND NOT EXISTS(SELECT 1 FROM product_combat_invalidations i WHERE i.capture_id=c.capture_id AND i.encounter_id=c.encounter_id\n    AND i.generation=c.generation AND i.through_revision>=c.revision) LIMIT 1", ("$capture", scope.CaptureId.ToString("D")),
                ("$encounter", scope.EncounterId.ToString("D")), ("$through", convergedRevision)) is null;
        // Cancellation here happens before commit, so nothing is stored and the caller's catch
        // records the scope as failed.
        token.ThrowIfCancellationRequested();
        tx.Commit();
        // Removal follows the commit so a failed commit leaves the failure entry in place.
        if (clean) _failedCombatInvalidations.Remove(scope);
        return result!;
    }
    /// <summary>
    /// Returns up to maximum (1 to 16) PENDING requests in insertion order. Each row is fully
    /// revalidated, so one corrupt row makes the whole read throw.
    /// </summary>
    public IReadOnlyList<ProductCombatInvalidation> ReadPendingProductCombatInvalidations(int maximum = 8)
    {
        RequireProductStore();
        ContractJson.Require(maximum is >= 1 and <= 16, "PRODUCT_COMBAT_INVALIDATION_READ_LIMIT");
        lock (_gate)
        {
            using var cmd = Command(null, "SELECT operation_id,capture_id,encounter_id,generation,through_revision,source_hash,request_hash,\n    LENGTH(CAST(request_json AS BLOB)),request_json,state,LENGTH(CAST(receipt_json AS BLOB)),receipt_json,reason\nFROM product_combat_invalidations WHERE state='PENDING' ORDER BY rowid LIMIT $maximum", ("$maximum", maximum));
            using var reader = cmd.ExecuteReader();
            var result = new List<ProductCombatInvalidation>();
            while (reader.Read())
                result.Add(ReadCombatInvalidation(reader).Request);
            return result;
        }
    }
    /// <summary>
    /// Moves a PENDING invalidation to APPLIED once the receipt validates against the stored
    /// request. Repeating the identical receipt commits without change, while a different receipt
    /// or a QUARANTINED row is refused.
    /// </summary>
    public void AcknowledgeProductCombatInvalidation(ProductCombatInvalidationReceipt receipt)
    {
        RequireProductStore();
        ArgumentNullException.ThrowIfNull(receipt);
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            var stored = ReadCombatInvalidation(tx, "operation_id=$id", ("$id", receipt.OperationId.ToString("D")));
            ContractJson.Require(stored is not null, "PRODUCT_COMBAT_INVALIDATION_RECEIPT_MISSING");
            receipt.Validate(stored!.Request);
            string json = ContractJson.Serialize(receipt);
            // The 4096-byte limit matches the stored receipt size that ReadCombatInvalidation
            // enforces.
            ContractJson.Require(Encoding.UTF8.GetByteCount(json) <= 4096
                && (stored.State == "PENDING" || (stored.State == "APPLIED" && stored.ReceiptJson == json)),
                "PRODUCT_COMBAT_INVALIDATION_TERMINAL_CONFLICT");
            if (stored.State == "PENDING")
                Execute(tx, "UPDATE product_combat_invalidations SET state='APPLIED',receipt_json=$receipt WHERE operation_id=$id",
                    ("$receipt", json), ("$id", receipt.OperationId.ToString("D")));
            tx.Commit();
        }
    }
    /// <summary>
    /// Reasons must be 1 to 100 ASCII letters, digits or underscores. A PENDING row or one already
    /// quarantined with the same reason is accepted, and an APPLIED row is refused.
    /// </summary>
    public void QuarantineProductCombatInvalidation(Guid operationId, string reason)
    {
        RequireProductStore();
        ContractJson.Require(operationId != Guid.Empty && reason is not null && reason.Length is > 0 and <= 100
            && reason.All(static c => char.IsAsciiLetterOrDigit(c) || c == '_'), "PRODUCT_COMBAT_INVALIDATION_REASON");
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            var stored = ReadCombatInvalidation(tx, "operation_id=$id", ("$id", operationId.ToString("D")));
            ContractJson.Require(stored is not null && (stored.State == "PENDING" || (stored.State == "QUARANTINED" && stored.Reason == reason)), "PRODUCT_COMBAT_INVALIDATION_TERMINAL_CONFLICT");
            Execute(tx, "UPDATE product_combat_invalidations SET state='QUARANTINED',reason=$reason WHERE operation_id=$id",
                ("$reason", reason), ("$id", operationId.ToString("D")));
            tx.Commit();
        }
    }
    public bool CanSynchronizeProductCombat(Guid reportOperationId)
    {
        RequireProductStore();
        ContractJson.Require(reportOperationId != Guid.Empty, "PRODUCT_COMBAT_SCOPE");
        // Runs without a transaction; the query reads committed state under _gate.
        lock (_gate) return CanSynchronizeProductCombatInside(null, reportOperationId);
    }
    /// <summary>
    /// Counts rows per state. States with no rows are absent from the dictionary rather than
    /// reported as zero.
    /// </summary>
    public IReadOnlyDictionary<string, long> ProductCombatInvalidationQueueStatus()
    {
        RequireProductStore();
        lock (_gate)
        {
            using var cmd = Command(null, "SELECT state,COUNT(*) FROM product_combat_invalidations GROUP BY state");
            using var reader = cmd.ExecuteReader();
            var result = new Dictionary<string, long>();
            while (reader.Read()) result.Add(reader.GetString(0), reader.GetInt64(1));
            return result;
        }
    }
    /// <summary>
    /// True only when sending is not stopped and the combat is PENDING or COMMITTED in the current
    /// generation floor. It must also have no invalidation reaching its revision, not be a
    /// quarantined candidate, and its capture must have no candidate stop.
    /// </summary>
    private bool CanSynchronizeProductCombatInside(SqliteTransaction? tx, Guid operationId) => !ProductCombatSendingStopped
        && Scalar(tx, "SELECT 1 FROM product_combats c WHERE c.operation_id=$id AND c.state IN ('PENDING','COMMITTED')\n    AND c.generation=(SELECT generation_floor FROM product_combat_storage WHERE singleton=1)\n    AND NOT EXISTS(SELECT 1 FROM product_combat_invalidations i WHERE i.capture_id=c.capture_id AND i.encounter_id=c.encounter_id\n    AND i.generation=c.generation AND i.through_revision>=c.revision) AND NOT EXISTS(SELECT 1 FROM product_combat_candidates candidate WHERE candidate.candidate_id=c.operation_id AND candidate.state='QUARANTINED')\nAND NOT EXISTS(SELECT 1 FROM product_combat_candidate_stops stop WHERE stop.capture_id=c.capture_id)", ("$id", operationId.ToString("D"))) is not null;
    /// <summary>
    /// Resolves a hit to its parent report combat, then applies that report's synchronization
    /// checks. An unknown hit or hash mismatch fails with PRODUCT_COMBAT_HIT_RECEIPT_MISMATCH.
    /// </summary>
    private void RequireSynchronizableCombatHit(SqliteTransaction tx, Guid operationId, string sha256)
    {
        var reportId = Scalar(tx, "SELECT report_operation_id FROM product_combat_hits WHERE operation_id=$id AND sha256=$sha",
            ("$id", operationId.ToString("D")), ("$sha", sha256)) as string;
        ContractJson.Require(reportId is not null && Guid.TryParseExact(reportId, "D", out _), "PRODUCT_COMBAT_HIT_RECEIPT_MISMATCH");
        RequireCombatSynchronizationOpen(tx, Guid.Parse(reportId!));
    }
    /// <summary>
    /// Unlike CanSynchronizeProductCombatInside, this does not check combat state or generation
    /// floor. It fails on a missing combat or hash mismatch and throws the stopped exception when
    /// an invalidation, capture stop, quarantine or global stop applies.
    /// </summary>
    private void RequireCombatSynchronizationOpen(SqliteTransaction tx, Guid operationId, string? sha256 = null)
    {
        using var owner = Command(tx, "SELECT capture_id,encounter_id,generation,revision,sha256 FROM product_combats WHERE operation_id=$id",
            ("$id", operationId.ToString("D")));
        using var reader = owner.ExecuteReader();
        ContractJson.Require(reader.Read() && (sha256 is null || reader.GetString(4) == sha256), "PRODUCT_COMBAT_RECEIPT_MISMATCH");
        var capture = Guid.Parse(reader.GetString(0));
        var encounter = Guid.Parse(reader.GetString(1));
        string generation = reader.GetString(2);
        int revision = reader.GetInt32(3);
        // The reader is released here so the queries below run without it still open on the
        // transaction.
        reader.Dispose();
        if (ProductCombatSendingStopped || ProductCombatInvalidationFloor(tx, capture, encounter, generation) >= revision
            || CombatCandidateCaptureStopped(tx, capture) || Scalar(tx, "SELECT 1 FROM product_combat_candidates WHERE candidate_id=$id AND state='QUARANTINED'",
                ("$id", operationId.ToString("D"))) is not null)
            throw new ProductCombatSynchronizationStoppedException();
    }
    /// <summary>
    /// Highest invalidated revision for the scope and generation, 0 when none. Example:
    /// invalidations through 3 and 7 give 7, so a combat at revision 7 is stopped and revision 8 is
    /// not.
    /// </summary>
    private int ProductCombatInvalidationFloor(SqliteTransaction? tx, Guid capture, Guid encounter, string generation) =>
        Convert.ToInt32(Scalar(tx, "SELECT COALESCE(MAX(through_revision),0) FROM product_combat_invalidations\nWHERE capture_id=$capture AND encounter_id=$encounter AND generation=$generation",
            ("$capture", capture.ToString("D")), ("$encounter", encounter.ToString("D")), ("$generation", generation)));
    /// <summary>
    /// The predicate is spliced into the SQL as text while values go in as parameters. With several
    /// matches, the highest through_revision wins.
    /// </summary>
    private CombatInvalidationEntry? ReadCombatInvalidation(SqliteTransaction? tx, string predicate, params (string, object?)[] parameters)
    {
        using var cmd = Command(tx, "SELECT operation_id,capture_id,encounter_id,generation,through_revision,source_hash,request_hash,\n    LENGTH(CAST(request_json AS BLOB)),request_json,state,LENGTH(CAST(receipt_json AS BLOB)),receipt_json,reason\nFROM product_combat_invalidations WHERE " + predicate + " ORDER BY through_revision DESC LIMIT 1", parameters);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadCombatInvalidation(reader) : null;
    }
    private static CombatInvalidationEntry ReadCombatInvalidation(SqliteDataReader reader)
    {
        // Size limits are checked from the selected lengths before any JSON is parsed.
        ContractJson.Require(reader.GetInt64(7) <= ProductCombatInvalidation.MaximumBytes
            && (reader.IsDBNull(10) || reader.GetInt64(10) <= 4096),
            "PRODUCT_COMBAT_INVALIDATION_STORED_SIZE");
        string json = reader.GetString(8);
        var request = ContractJson.Deserialize<ProductCombatInvalidation>(json, ProductCombatInvalidation.MaximumBytes); request.Validate();
        // The stored row must match its own JSON exactly. That covers recomputed operation id,
        // each key column, request hash and byte-identical reserialization, plus a 64-character
        // lowercase hex source hash.
        ContractJson.Require(request.OperationId == CombatInvalidationOperation(request.CaptureId, request.EncounterId, request.Generation, request.ThroughRevision)
            && request.OperationId.ToString("D") == reader.GetString(0) && request.CaptureId.ToString("D") == reader.GetString(1) && request.EncounterId.ToString("D") == reader.GetString(2)
            && request.Generation == reader.GetString(3) && request.ThroughRevision == reader.GetInt32(4) && ContractJson.Hash(json) == reader.GetString(6)
            && ContractJson.Serialize(request) == json && reader.GetString(5) is { Length: 64 } source && source.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'),
            "PRODUCT_COMBAT_INVALIDATION_STORED_SCOPE");
        string state = reader.GetString(9), sourceHash = reader.GetString(5);
        string? receipt = reader.IsDBNull(11) ? null : reader.GetString(11), reason = reader.IsDBNull(12) ? null : reader.GetString(12);
        // PENDING rows have neither receipt nor reason. APPLIED rows need a receipt and no reason,
        // and QUARANTINED rows need a 1 to 100 character reason and no receipt.
        ContractJson.Require(state is "PENDING" or "APPLIED" or "QUARANTINED" && (state == "APPLIED" ? receipt is not null && reason is null : receipt is null)
            && (state == "QUARANTINED" ? reason is { Length: > 0 and <= 100 } : reason is null),
            "PRODUCT_COMBAT_INVALIDATION_STORED_STATE");
        // A stored receipt is revalidated against the request it acknowledges on every read.
        if (receipt is not null) ContractJson.Deserialize<ProductCombatInvalidationReceipt>(receipt, 4096).Validate(request);
        return new CombatInvalidationEntry(request, sourceHash, state, receipt, reason);
    }
    /// <summary>
    /// The id is derived from the capture and a key joining encounter, generation and the
    /// invariant-culture revision, e.g.
    /// "combat-invalidation:&lt;encounter&gt;:&lt;generation&gt;:12". Stored rows are checked
    /// against this recomputation on read.
    /// </summary>
    private static Guid CombatInvalidationOperation(Guid capture, Guid encounter, string generation, int revision) =>
        TaskEngine.StableId(capture, "combat-invalidation:" + encounter.ToString("D") + ":" + generation + ":" + revision.ToString(CultureInfo.InvariantCulture));
}
