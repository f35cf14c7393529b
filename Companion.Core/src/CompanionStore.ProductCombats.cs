/*
 * Keeps a SQLite-backed queue of combat reports tied to product captures. Initialization creates
 * or verifies the combat schema. Staging checks a report against its capture's authorization and
 * inserts a PENDING row. The sending side reads pending rows, records each row's terminal state,
 * and advances a per-row grant-attempt counter. Every public entry point calls RequireProductStore
 * and works under _gate. Writers open their own transaction, and a row leaves PENDING only once,
 * so repeating an identical terminal update is accepted without change.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Companion.Core;

public sealed partial class CompanionStore
{
    /// <summary>
    /// Runs inside the caller's transaction. The combat schema is created only when the
    /// product_combat_storage metadata table is absent. Whether newly created or already present,
    /// the stored version must be 1 and the stored checksum must equal the hash of
    /// ProductCombatSchema. Any edit to that schema text therefore makes existing databases fail
    /// with PRODUCT_COMBAT_SCHEMA_MISMATCH.
    /// </summary>
    private void InitializeProductCombatStorage(SqliteTransaction tx)
    {
        if (Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_storage'") is null)
        {
            // With no metadata table, none of these tables may already exist; if one does,
            // initialization refuses with PRODUCT_COMBAT_SCHEMA_UNTRACKED rather than creating the
            // schema over it.
            foreach (var table in new[] { "product_combats", "product_combat_hit_storage", "product_combat_hit_sets", "product_combat_hits", "product_combat_hit_delivery_storage", "product_combat_hit_delivery", "product_combat_batch_storage", "product_combat_batches", "product_combat_invalidation_storage", "product_combat_invalidations", "product_combat_candidate_storage", "product_combat_candidates", "product_combat_candidate_batches", "product_combat_candidate_members", "product_combat_candidate_stops" })
                ContractJson.Require(Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$table",
                    ("$table", table)) is null, "PRODUCT_COMBAT_SCHEMA_UNTRACKED");
            Execute(tx, ProductCombatSchema);
            // generation_floor is the highest existing capture generation compared as an integer,
            // so text values "3" and "12" give 12 rather than "3". With no captures, MAX yields
            // NULL and no floor is recorded.
            Execute(tx, """
INSERT INTO product_combat_storage(singleton,version,checksum,generation_floor)
SELECT 1,1,$checksum,CAST(MAX(CAST(generation AS INTEGER)) AS TEXT) FROM product_captures
""", ("$checksum", ContractJson.Hash(ProductCombatSchema)));
        }

        ContractJson.Require(Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combats'") is not null, "PRODUCT_COMBAT_SCHEMA_MISMATCH");
        using (var metadata = Command(tx, "SELECT version,checksum FROM product_combat_storage WHERE singleton=1"))
        using (var reader = metadata.ExecuteReader())
            ContractJson.Require(reader.Read() && reader.GetInt32(0) == 1 && reader.GetString(1) == ContractJson.Hash(ProductCombatSchema),
                "PRODUCT_COMBAT_SCHEMA_MISMATCH");

        InitializeProductCombatHitStorage(tx);
        InitializeProductCombatHitDeliveryStorage(tx);
        InitializeProductCombatBatchStorage(tx);
        InitializeProductCombatInvalidationStorage(tx);
        InitializeProductCombatCandidateStorage(tx);

        // Whenever a floor was recorded at creation, it is passed to
        // InvalidateProductGenerationInside on every initialization, not just the first.
        var floor = ProductGenerationFloor(tx);
        if (floor is not null) InvalidateProductGenerationInside(tx, floor);
    }

    /// <summary>
    /// Stages a report with no hit snapshot, so only the report package is stored.
    /// </summary>
    public ProductCombatInit? StageProductCombat(CombatReport report, Guid captureId, Guid consentId, CancellationToken authorizationStopped = default)
    {
        return StageProductCombatInside(report, null, captureId, consentId, authorizationStopped);
    }

    public ProductCombatInit? StageProductCombat(CombatHitSnapshot snapshot, Guid captureId, Guid consentId, CancellationToken authorizationStopped = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The snapshot's own report is the one staged; a null snapshot throws before any store or
        // scope check.
        return StageProductCombatInside(snapshot.Report, snapshot, captureId, consentId, authorizationStopped);
    }

    /// <summary>
    /// Returns null, committing an otherwise empty transaction, when the capture is inactive or
    /// when no accepted character is found. Cancellation is checked before the lock and again just
    /// before commit; a cancel at that point leaves the insert uncommitted when the transaction is
    /// disposed.
    /// </summary>
    private ProductCombatInit? StageProductCombatInside(CombatReport report, CombatHitSnapshot? snapshot, Guid captureId, Guid consentId, CancellationToken authorizationStopped)
    {
        RequireProductStore();
        ArgumentNullException.ThrowIfNull(report);
        ContractJson.Require(captureId != Guid.Empty && consentId != Guid.Empty, "PRODUCT_CAPTURE_SCOPE");
        authorizationStopped.ThrowIfCancellationRequested();
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            var capture = Scalar(tx, "SELECT body FROM product_captures WHERE capture_id=$capture", ("$capture", captureId.ToString())) as string;
            // The capture must exist and its stored consent must match before its active flag is
            // read. An unknown capture or a wrong consent therefore throws instead of returning
            // null.
            ContractJson.Require(capture is not null && ContractJson.Deserialize<ProductCaptureAuthorization>(capture).ConsentId == consentId, "PRODUCT_CAPTURE_SCOPE");
            if (Convert.ToInt64(Scalar(tx, "SELECT active FROM product_captures WHERE capture_id=$capture", ("$capture", captureId.ToString()))!) is 0) { tx.Commit(); return null; }
            var authorization = RequireActiveProductCapture(tx, captureId, consentId);
            ContractJson.Require(authorization.CaptureId == captureId, "PRODUCT_CAPTURE_SCOPE");
            var result = StageProductCombatInTransaction(
                tx,
                report,
                snapshot,
                authorization,
                authorizationStopped,
                out var inserted);
            // Retention runs only after a new row is written; a replay of an already stored
            // revision returns early with inserted still false.
            if (inserted) CheckProductRetention(tx);
            authorizationStopped.ThrowIfCancellationRequested();
            tx.Commit();
            return result;
        }
    }

    /// <summary>
    /// Every return path leaves inserted false except the final insert.
    /// </summary>
    private ProductCombatInit? StageProductCombatInTransaction(
        SqliteTransaction tx,
        CombatReport report,
        CombatHitSnapshot? snapshot,
        ProductCaptureAuthorization authorization,
        CancellationToken authorizationStopped,
        out bool inserted)
    {
        inserted = false;
        authorizationStopped.ThrowIfCancellationRequested();
        var captureId = authorization.CaptureId;
        var consentId = authorization.ConsentId;
        ContractJson.Require(!CombatCandidateCaptureStopped(tx, captureId), "PRODUCT_COMBAT_CANDIDATE_AUTHORIZATION_STOPPED");
        report.Validate();
        // Synthetic reports have no durable domain event identity, so production gets a powerless refusal.
        ContractJson.Require(!report.Synthetic, "PRODUCT_COMBAT_SYNTHETIC");
        // The revision must be above the invalidation floor for this capture, encounter and
        // generation. For example, a floor of 4 rejects revisions 1 to 4 and accepts 5.
        var identityFloor = ProductCombatInvalidationFloor(
            tx,
            captureId,
            report.EncounterId,
            authorization.Generation);
        ContractJson.Require(report.Revision > identityFloor,
            "PRODUCT_COMBAT_IDENTITY_INVALIDATED");
        var raw = ContractJson.Serialize(report);
        // The limit counts UTF-8 bytes of the serialized report, not characters.
        ContractJson.Require(Encoding.UTF8.GetByteCount(raw) <= MaximumCombatSourceBytes, "PRODUCT_COMBAT_SOURCE_LIMIT");
        var sourceHash = ContractJson.Hash(raw);
        var hitSourceHash = snapshot is null ? null : CombatHitSourceHash(snapshot);
        // If a candidate row already holds this revision, only a hit snapshot whose hit source
        // hash and serialized authorization both match may proceed. A plain report, whose
        // hitSourceHash is null, always conflicts here.
        using (var existingSource = Command(tx, """
SELECT source_hash,authorization_json FROM product_combat_candidates
WHERE capture_id=$capture AND encounter_id=$encounter AND revision=$revision
""", ("$capture", captureId.ToString("D")), ("$encounter", report.EncounterId.ToString("D")),
            ("$revision", report.Revision)))
        using (var reader = existingSource.ExecuteReader())
        {
            if (reader.Read())
            {
                ContractJson.Require(
                    hitSourceHash is not null
                    && reader.GetString(0) == hitSourceHash
                    && reader.GetString(1) == ContractJson.Serialize(authorization),
                    "PRODUCT_COMBAT_CANDIDATE_REVISION_CONFLICT");
            }
        }
        // Replay check: an existing row for the same capture, encounter and revision must carry
        // the same source hash and the same hit-set hash. Both hashes are null when neither side
        // has hits. On a match, the stored request is returned and nothing is inserted.
        using (var existing = Command(tx, """
SELECT c.source_hash,c.request_json,h.source_hash FROM product_combats c
LEFT JOIN product_combat_hit_sets h ON h.report_operation_id=c.operation_id
WHERE c.capture_id=$capture AND c.encounter_id=$encounter AND c.revision=$revision
""", ("$capture", captureId.ToString()), ("$encounter", report.EncounterId.ToString()), ("$revision", report.Revision)))
        using (var reader = existing.ExecuteReader())
            if (reader.Read())
            {
                ContractJson.Require(reader.GetString(0) == sourceHash, "PRODUCT_COMBAT_REVISION_CONFLICT");
                ContractJson.Require((reader.IsDBNull(2) ? null : reader.GetString(2)) == hitSourceHash,
                    "PRODUCT_COMBAT_HIT_REVISION_CONFLICT");
                var response = ContractJson.Deserialize<ProductCombatInit>(reader.GetString(1), MaximumCombatMetadataBytes);
                authorizationStopped.ThrowIfCancellationRequested();
                return response;
            }

        // SingleOrDefault throws when more than one participant is marked as self. No self
        // participant, or an empty character id, stages nothing and returns null.
        var characterTarget = report.Participants.SingleOrDefault(participant => participant.IsSelf)?.CharacterId;
        if (characterTarget is not { } localCharacter || localCharacter == Guid.Empty) return null;

        var sceneCharacter = AcceptedCombatCharacter(tx, captureId, report.Context.SceneEpochId, localCharacter, report.ProfileId);
        if (sceneCharacter is null) return null;
        // The self participant's character becomes the accepted id, which can differ from the
        // reported one when the match came through the original identity claim. sourceHash was
        // computed above from the report before this substitution.
        report = report with
        {
            Participants = report.Participants.Select(participant => participant.IsSelf
                ? participant with { CharacterId = sceneCharacter }
                : participant).ToArray(),
        };

        // The revision must exceed the highest stored revision for the encounter. With 3 and 5
        // stored, 5 was already handled as a replay above, 4 fails as stale, and 6 passes.
        var latestRevision = Scalar(tx, "SELECT MAX(revision) FROM product_combats WHERE capture_id=$capture AND encounter_id=$encounter",
            ("$capture", captureId.ToString()), ("$encounter", report.EncounterId.ToString()));
        ContractJson.Require(latestRevision is null || report.Revision > Convert.ToInt32(latestRevision),
            "PRODUCT_COMBAT_REVISION_STALE");
        // The highest COMMITTED revision above the invalidation floor is handed to the package as
        // revisionFenceRisk; it is null when there is none.
        var receiptRisk = Scalar(tx, """
SELECT MAX(revision) FROM product_combats WHERE capture_id=$capture AND encounter_id=$encounter AND state='COMMITTED' AND revision>$floor
""", ("$capture", captureId.ToString()), ("$encounter", report.EncounterId.ToString()), ("$floor", identityFloor));
        var revisionFenceRisk = receiptRisk is null ? (int?)null : Convert.ToInt32(receiptRisk);
        // Only one PENDING row per encounter is allowed, so a newer revision is refused until the
        // previous one leaves PENDING.
        ContractJson.Require(Scalar(tx, """
SELECT 1 FROM product_combats WHERE capture_id=$capture AND encounter_id=$encounter AND state='PENDING' LIMIT 1
""", ("$capture", captureId.ToString()), ("$encounter", report.EncounterId.ToString())) is null,
            "PRODUCT_COMBAT_PREVIOUS_UNCONFIRMED");

        // With a snapshot, the hit package is built from the character-substituted report and its
        // Report part is stored; otherwise a plain package is created.
        var hitPackage = snapshot is null ? null : ProductCombatPackage.CreateWithHits(
            snapshot with { Report = report }, captureId, authorization.Generation, revisionFenceRisk);
        var package = hitPackage?.Report ?? ProductCombatPackage.Create(
            report, captureId, authorization.Generation, revisionFenceRisk);
        var compressed = package.CopyCompressedBytes();
        var requestJson = ContractJson.Serialize(package.Request);
        ContractJson.Require(Encoding.UTF8.GetByteCount(requestJson) <= MaximumCombatMetadataBytes
            && compressed.Length <= MaximumCombatStoredBytes, "PRODUCT_COMBAT_STORED_LIMIT");
        authorizationStopped.ThrowIfCancellationRequested();
        // New rows start PENDING with grant_attempt 0, which makes them eligible for
        // ReadPendingProductCombats.
        Execute(tx, """
INSERT INTO product_combats(operation_id,capture_id,consent_id,generation,encounter_id,revision,source_hash,
    request_json,sha256,compressed,state,grant_attempt)
VALUES($operation,$capture,$consent,$generation,$encounter,$revision,$source,$request,$sha,$compressed,'PENDING',0)
""", ("$operation", package.Request.OperationId.ToString()), ("$capture", captureId.ToString()),
            ("$consent", consentId.ToString()), ("$generation", authorization.Generation),
            ("$encounter", report.EncounterId.ToString()), ("$revision", report.Revision),
            ("$source", sourceHash), ("$request", requestJson), ("$sha", package.Request.Sha256), ("$compressed", compressed));
        // Hits are saved against this package with the hit source hash; the replay check above
        // finds them by report_operation_id.
        if (hitPackage is not null) SaveProductCombatHits(tx, hitPackage, hitSourceHash!, snapshot!.Hits.Length);
        inserted = true;
        return package.Request;
    }

    /// <summary>
    /// Scans identity events for the capture and scene epoch whose epoch binding is CONFIRMED. The
    /// effective event must have the same profile and confirmed ownership with a character. A row
    /// matches when either the original payload's character or the effective owner equals
    /// localCharacter. All matches must name one character, otherwise
    /// PRODUCT_COMBAT_CHARACTER_CONFLICT; with no match the result is null.
    /// </summary>
    private Guid? AcceptedCombatCharacter(SqliteTransaction tx, Guid captureId, Guid sceneEpoch, Guid localCharacter,
        string profileId)
    {
        Guid? fallback = null;
        using var query = Command(tx, """
SELECT o.original_json,o.effective_json FROM observations o
JOIN epoch_bindings b ON b.game_session_id=o.game_session_id AND b.epoch=o.epoch AND b.state='CONFIRMED'
WHERE o.capture_id=$capture AND o.epoch=$epoch AND o.event_type IN ('IdentityObserved','IdentityBindingConfirmed')
""", ("$capture", captureId.ToString()), ("$epoch", sceneEpoch.ToString()));
        using var reader = query.ExecuteReader();
        while (reader.Read())
        {
            // Effective decides accepted state; original can still supply the identity claim.
            var evt = ContractJson.Deserialize<DomainEvent>(reader.GetString(1));
            if (evt.ProfileId != profileId || evt.Ownership.State is not OwnershipState.CONFIRMED || evt.Ownership.CharacterId is not { } cid) continue;
            if (JsonSerializer.Deserialize<IdentityEvidence>(ContractJson.Deserialize<DomainEvent>(reader.GetString(0)).Payload, ContractJson.Options)!.CharacterId != localCharacter && cid != localCharacter)
                continue;
            ContractJson.Require(fallback is null || fallback == cid, "PRODUCT_COMBAT_CHARACTER_CONFLICT");
            fallback = cid;
        }
        return fallback;
    }

    /// <summary>
    /// Reads outside any transaction. It returns an empty list once sending is stopped. Otherwise
    /// it returns up to maximum PENDING rows, skipping rows invalidated through their revision,
    /// rows whose candidate is QUARANTINED, and rows from captures with a stop. Rows waiting with
    /// LEGACY_COS_WAITING, or with INLINE_SCHEMA_WAITING when deferInline is set, are sorted after
    /// all others; ties keep insertion order.
    /// </summary>
    public IReadOnlyList<ProductCombatQueueItem> ReadPendingProductCombats(int maximum = 8, bool deferInline = false)
    {
        RequireProductStore();
        ContractJson.Require(maximum is >= 1 and <= 16, "PRODUCT_COMBAT_READ_LIMIT");
        lock (_gate)
        {
            if (ProductCombatSendingStopped) return [];
            var response = new List<ProductCombatQueueItem>();
            using var query = Command(null, """
SELECT LENGTH(CAST(request_json AS BLOB)),LENGTH(compressed),request_json,compressed,last_reason,grant_attempt,
    operation_id,capture_id,generation,encounter_id,revision,sha256
FROM product_combats c WHERE state='PENDING' AND NOT EXISTS(SELECT 1 FROM product_combat_invalidations i WHERE i.capture_id=c.capture_id AND i.encounter_id=c.encounter_id
    AND i.generation=c.generation AND i.through_revision>=c.revision) AND NOT EXISTS(SELECT 1 FROM product_combat_candidates candidate WHERE candidate.candidate_id=c.operation_id AND candidate.state='QUARANTINED')
AND NOT EXISTS(SELECT 1 FROM product_combat_candidate_stops stop WHERE stop.capture_id=c.capture_id)
ORDER BY CASE WHEN last_reason='LEGACY_COS_WAITING'
    OR ($deferInline=1 AND last_reason='INLINE_SCHEMA_WAITING') THEN 1 ELSE 0 END,rowid LIMIT $maximum
""", ("$maximum", maximum), ("$deferInline", deferInline ? 1 : 0));
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                // Sizes are measured in SQL before deserializing; request_json is cast to BLOB so
                // its length is in bytes.
                ContractJson.Require(reader.GetInt64(0) <= MaximumCombatMetadataBytes && reader.GetInt64(1) <= MaximumCombatStoredBytes, "PRODUCT_COMBAT_STORED_LIMIT");
                var request = ContractJson.Deserialize<ProductCombatInit>(reader.GetString(2), MaximumCombatMetadataBytes);
                // The stored JSON must agree with its indexed columns. A single inconsistent row
                // throws and fails the whole read instead of being skipped.
                ContractJson.Require(request.OperationId.ToString() == reader.GetString(6) && request.CaptureId.ToString() == reader.GetString(7)
                    && request.Generation == reader.GetString(8) && request.EncounterId.ToString() == reader.GetString(9)
                    && request.Revision == reader.GetInt32(10) && request.Sha256 == reader.GetString(11), "PRODUCT_COMBAT_STORED_SCOPE");
                var package = ProductCombatPackage.Restore(request, (byte[])reader.GetValue(3));
                response.Add(new ProductCombatQueueItem(package, ProductCombatQueueState.PENDING,
                    reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetInt32(5), null, null));
            }
            return response;
        }
    }

    /// <summary>
    /// Counts rows per stored state; states with no rows are absent from the result.
    /// </summary>
    public IReadOnlyDictionary<string, long> ProductCombatQueueStatus()
    {
        RequireProductStore();
        lock (_gate)
        {
            using var query = Command(null, "SELECT state,COUNT(*) FROM product_combats GROUP BY state");
            using var reader = query.ExecuteReader();
            var response = new Dictionary<string, long>();
            while (reader.Read()) response.Add(reader.GetString(0), reader.GetInt64(1));
            return response;
        }
    }

    /// <summary>
    /// COMMITTED requires a non-empty combat id and no reason. Its version id must be non-blank, at
    /// most 512 characters, not the text "null" in any case, and free of control characters. Every
    /// other state forbids both ids. A reason must be 1 to 100 ASCII letters, digits or
    /// underscores.
    /// </summary>
    public void SetProductCombatState(Guid operationId, string sha256, ProductCombatQueueState state,
        string? reason = null, Guid? combatId = null, string? versionId = null)
    {
        RequireProductStore();
        ContractJson.Require(Enum.IsDefined(state), "PRODUCT_COMBAT_STATE");
        ContractJson.Require(sha256 is not null, "PRODUCT_COMBAT_RECEIPT_MISMATCH");
        ContractJson.Require(
            (state is not ProductCombatQueueState.COMMITTED || (combatId is { } id && id != Guid.Empty && !string.IsNullOrWhiteSpace(versionId)
                && versionId.Length <= 512 && !string.Equals(versionId, "null", StringComparison.OrdinalIgnoreCase) && !versionId.Any(char.IsControl)
                && reason is null))
            && (state is ProductCombatQueueState.COMMITTED || (combatId is null && versionId is null)),
            "PRODUCT_COMBAT_RECEIPT");
        if (reason is not null)
        {
            var length = reason.Length;
            ContractJson.Require(length > 0 && length <= 100 && reason.All(value => char.IsAsciiLetterOrDigit(value) || value == '_'),
                "PRODUCT_COMBAT_REASON");
        }
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            RequireCombatSynchronizationOpen(tx, operationId, sha256);
            using (var terminal = Command(tx, "SELECT state,last_reason,combat_id,version_id FROM product_combats WHERE operation_id=$id AND sha256=$sha",
                ("$id", operationId.ToString()), ("$sha", sha256)))
            using (var reader = terminal.ExecuteReader())
            {
                ContractJson.Require(reader.Read(), "PRODUCT_COMBAT_RECEIPT_MISMATCH");
                // A row already out of PENDING accepts only the identical state, reason, combat id
                // and version, and returns without committing; anything else is a terminal
                // conflict. Passing PENDING for a pending row is allowed and just records
                // last_reason, which the read ordering uses.
                if (reader.GetString(0) is not "PENDING")
                {
                    var sameTerminalState = reader.GetString(0) == state.ToString()
                        && (reader.IsDBNull(1) ? null : reader.GetString(1)) == reason
                        && (reader.IsDBNull(2) ? null : reader.GetString(2)) == combatId?.ToString()
                        && (reader.IsDBNull(3) ? null : reader.GetString(3)) == versionId;
                    ContractJson.Require(sameTerminalState, "PRODUCT_COMBAT_TERMINAL_CONFLICT");
                    return;
                }
            }
            Execute(tx, """
UPDATE product_combats SET state=$state,last_reason=$reason,combat_id=$combat,version_id=$version WHERE operation_id=$id AND sha256=$sha
""", ("$state", state.ToString()), ("$reason", reason), ("$combat", combatId?.ToString()), ("$version", versionId),
                ("$id", operationId.ToString()), ("$sha", sha256));
            // Quarantining a report also quarantines its hit delivery with a parent reason.
            if (state == ProductCombatQueueState.QUARANTINED)
                QuarantineProductCombatHitDelivery(tx, operationId.ToString(), "PRODUCT_COMBAT_PARENT_QUARANTINED");
            // Retention is checked after every state change before commit.
            CheckProductRetention(tx);
            tx.Commit();
        }
    }

    // Compare-and-swap advancement is the only way to turn a token attempt number into the next one.
    public int AdvanceProductCombatGrant(Guid operationId, string sha256, int expectedAttempt)
    {
        RequireProductStore();
        // expectedAttempt ranges from 0 to 8, so the highest value ever returned is 9.
        ContractJson.Require(expectedAttempt is >= 0 and < 9, "PRODUCT_COMBAT_GRANT_LIMIT");
        ContractJson.Require(sha256 is not null, "PRODUCT_COMBAT_GRANT_SCOPE");
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            RequireCombatSynchronizationOpen(tx, operationId, sha256);
            var current = Scalar(tx,
                "SELECT grant_attempt FROM product_combats WHERE operation_id=$id AND sha256=$sha AND state='PENDING'",
                ("$id", operationId.ToString()), ("$sha", sha256));
            ContractJson.Require(current is not null, "PRODUCT_COMBAT_GRANT_SCOPE");
            var stored = Convert.ToInt32(current);
            // Accepting stored == expected + 1 makes a retried advance return the same result. For
            // example, stored 2 with expected 2 updates to 3 and returns 3. A retry with expected
            // 2 then finds stored 3, writes nothing and returns 3. Expected 1 with stored 3
            // conflicts.
            ContractJson.Require(stored == expectedAttempt || stored == expectedAttempt + 1,
                "PRODUCT_COMBAT_GRANT_CONFLICT");
            var next = expectedAttempt + 1;
            // The grant_attempt=$previous condition keeps the update a compare-and-swap within the
            // transaction.
            if (stored == expectedAttempt) Execute(tx, """
UPDATE product_combats SET grant_attempt=$next WHERE operation_id=$id AND sha256=$sha AND grant_attempt=$previous AND state='PENDING'
""", ("$next", next), ("$id", operationId.ToString()), ("$sha", sha256), ("$previous", expectedAttempt));
            tx.Commit();
            return next;
        }
    }
}
