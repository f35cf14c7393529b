/*
 * Reads, checks and encodes stored combat candidates, and moves per-report hit delivery through
 * the product_combat_hit_delivery table. A candidate read rebuilds everything from its row: the
 * authorization JSON must round-trip, the gzip body must hash and expand to the recorded sizes,
 * and the decoded snapshot must match the row's encounter, revision and hit count.
 * EncodeCombatCandidate produces that body, size and hash in one pass. For delivery,
 * InitializeProductCombatHitDeliveryStorage creates or checks the table.
 * PrepareNextProductCombatHitDelivery picks one pending report and fixes its manifest, and
 * SetProductCombatHitDeliveryState then records an outcome tied to that manifest's hash.
 */
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Companion.Core;

public sealed partial class CompanionStore : IDisposable
{
    /// <summary>
    /// Loads a capture's stored authorization and active flag. The row must exist, belong to the
    /// given consent and hold at most 8192 bytes. Column 3 casts the body to BLOB so the limit
    /// counts bytes rather than characters, and it is checked before the JSON is parsed.
    /// </summary>
    private (ProductCaptureAuthorization Scope, bool Active) ReadCombatCandidateAuthorization(
        SqliteTransaction tx,
        Guid capture,
        Guid consent)
    {
        using SqliteCommand c = Command(tx,
            "SELECT consent_id,generation,active,LENGTH(CAST(body AS BLOB)),body FROM product_captures WHERE capture_id=$capture",
            ("$capture", capture.ToString("D")));
        using SqliteDataReader r = c.ExecuteReader();
        ContractJson.Require(r.Read() && r.GetString(0) == consent.ToString("D") && r.GetInt64(3) <= 8192,
            "PRODUCT_CAPTURE_SCOPE");
        ProductCaptureAuthorization scope = ContractJson.Deserialize<ProductCaptureAuthorization>(r.GetString(4), 8192);
        scope.Validate();
        // The body must re-serialize to exactly the stored text, so any formatting change or extra
        // field is rejected. Active must be 0 or 1, and only 1 is reported as active.
        bool matches = scope.CaptureId == capture && scope.ConsentId == consent && scope.Generation == r.GetString(1) &&
            ContractJson.Serialize(scope) == r.GetString(4) && r.GetInt32(2) is 0 or 1;
        ContractJson.Require(matches, "PRODUCT_CAPTURE_SCOPE");
        return (scope, r.GetInt32(2) == 1);
    }

    /// <summary>
    /// True when any stop row exists for the capture. The delivery query in
    /// PrepareNextProductCombatHitDelivery excludes stopped captures with the same table.
    /// </summary>
    private bool CombatCandidateCaptureStopped(SqliteTransaction tx, Guid capture)
    {
        return Scalar(tx,
            "SELECT 1 FROM product_combat_candidate_stops WHERE capture_id=$capture",
            ("$capture", capture.ToString("D"))) != null;
    }

    /// <summary>
    /// The candidate id doubles as the combat operation id and the delivery report id, so one
    /// reason quarantines all three. Each update only touches rows still in WAITING, STAGED or
    /// PENDING, so repeating the call keeps an earlier reason and leaves committed rows alone.
    /// </summary>
    private void QuarantineCombatCandidate(SqliteTransaction tx, string id, string reason)
    {
        Execute(tx,
            "UPDATE product_combat_candidates SET state='QUARANTINED',reason=$reason WHERE candidate_id=$id AND state IN ('WAITING','STAGED')",
            ("$reason", reason), ("$id", id));
        Execute(tx,
            "UPDATE product_combats SET state='QUARANTINED',last_reason=$reason WHERE operation_id=$id AND state='PENDING'",
            ("$reason", reason), ("$id", id));
        QuarantineProductCombatHitDelivery(tx, id, reason);
    }

    /// <summary>
    /// Rebuilds a WAITING candidate and rejects it unless every stored column agrees with the
    /// decoded content. The checks run from cheap to costly: row sizes and state, then the
    /// authorization and compressed-body hash, then bounded decompression, then the plain hash, and
    /// finally the snapshot fields.
    /// </summary>
    private CombatCandidate ReadCombatCandidate(SqliteTransaction tx, string id)
    {
        string combatCapture, consent, generation, encounter, evidenceHash, sourceHash, authorization;
        int revision, hits;
        Guid accepted;
        long uncompressed, compressed;
        byte[] storedBody;
        using (SqliteCommand c = Command(tx,
            "SELECT capture_id,consent_id,generation,encounter_id,revision,accepted_character_id,LENGTH(CAST(authorization_json AS BLOB)),\n" +
            "    authorization_json,source_hash,compressed_sha256,uncompressed_size,compressed_size,hit_count,LENGTH(compressed),compressed,state,reason\n" +
            "FROM product_combat_candidates WHERE candidate_id=$id", ("$id", id)))
        using (SqliteDataReader r = c.ExecuteReader())
        {
            // All sizes are checked before any blob is read. The authorization must be at most
            // 8192 bytes, both sizes positive and under their maxima, the recorded compressed size
            // equal to the blob's real length, and the hit count between 0 and 200000. The state
            // must be WAITING with a null reason, so a staged or quarantined candidate fails here.
            ContractJson.Require(r.Read() && r.GetInt64(6) <= 8192 && r.GetInt64(10) > 0 &&
            r.GetInt64(10) <= MaximumProductCombatCandidatePlainBytes && r.GetInt64(11) > 0 &&
            r.GetInt64(11) <= MaximumProductCombatCandidateCompressedBytes && r.GetInt64(11) == r.GetInt64(13) &&
            r.GetInt32(12) is >= 0 and <= 200000 && r.GetString(15) == "WAITING" && r.IsDBNull(16),
                "PRODUCT_COMBAT_CANDIDATE_STORED_SIZE");
            combatCapture = r.GetString(0);
            consent = r.GetString(1);
            generation = r.GetString(2);
            encounter = r.GetString(3);
            revision = r.GetInt32(4);
            // Guid.Parse throws on a malformed id; an all-empty id parses and is rejected at the
            // scope check below.
            accepted = Guid.Parse(r.GetString(5));
            authorization = r.GetString(7);
            sourceHash = r.GetString(8);
            evidenceHash = r.GetString(9);
            uncompressed = r.GetInt64(10);
            compressed = r.GetInt64(11);
            hits = r.GetInt32(12);
            storedBody = (byte[])r.GetValue(14);
        }

        ProductCaptureAuthorization scope = ContractJson.Deserialize<ProductCaptureAuthorization>(authorization, 8192);
        scope.Validate();
        // evidenceHash (compressed_sha256) is compared with ProductCombatPackage.Hash of the
        // compressed bytes. sourceHash is checked later against the decompressed bytes.
        ContractJson.Require(scope.CaptureId.ToString("D") == combatCapture &&
            scope.ConsentId.ToString("D") == consent && scope.Generation == generation &&
            ContractJson.Serialize(scope) == authorization && accepted != Guid.Empty &&
            storedBody.LongLength == compressed && ProductCombatPackage.Hash(storedBody) == evidenceHash,
            "PRODUCT_COMBAT_CANDIDATE_STORED_SCOPE");

        byte[] body;
        using (MemoryStream compressedSource = new(storedBody, false))
        using (GZipStream unzip = new(compressedSource, CompressionMode.Decompress))
        using (MemoryStream plain = new())
        {
            // Decompresses in 64 KiB reads, and each read is checked before it is kept. The
            // running total must stay within both the recorded uncompressed size and the global
            // maximum, so a body that expands past its claim fails early. Example: recorded size
            // 100000, first read 65536, second read 65536 gives 131072 > 100000 and throws.
            byte[] buffer = new byte[65536];
            int read;
            while ((read = unzip.Read(buffer, 0, buffer.Length)) != 0)
            {
                ContractJson.Require(plain.Length + read <= uncompressed &&
                    plain.Length + read <= MaximumProductCombatCandidatePlainBytes,
                    "PRODUCT_COMBAT_CANDIDATE_EXPANSION");
                plain.Write(buffer, 0, read);
            }
            // Output shorter than the recorded size is rejected as well.
            ContractJson.Require(plain.Length == uncompressed, "PRODUCT_COMBAT_CANDIDATE_EXPANSION");
            body = plain.ToArray();
        }

        ContractJson.Require(Convert.ToHexStringLower(SHA256.HashData(body)) == sourceHash,
            "PRODUCT_COMBAT_CANDIDATE_SOURCE_HASH");
        CombatHitSnapshot snapshot = ContractJson.Deserialize<CombatHitSnapshot>(CombatCandidateUtf8.GetString(body),
            MaximumProductCombatCandidatePlainBytes);
        ProductCombatHitPackage.ValidateSnapshot(snapshot);
        // The snapshot must not be synthetic, and its encounter, revision and hit count must match
        // the row. CombatHitSourceHash of the snapshot must also equal the stored hash, and the
        // row id must re-derive from capture, encounter and revision. The serialized report must
        // fit MaximumCombatSourceBytes, with exactly one self participant carrying a non-empty
        // character id.
        ContractJson.Require(!snapshot.Report.Synthetic && snapshot.Report.EncounterId.ToString("D") == encounter &&
            snapshot.Report.Revision == revision && snapshot.Hits.Length == hits &&
            CombatHitSourceHash(snapshot) == sourceHash && id == CombatCandidateId(scope.CaptureId,
                snapshot.Report.EncounterId, revision).ToString("D") &&
            Encoding.UTF8.GetByteCount(ContractJson.Serialize(snapshot.Report)) <= MaximumCombatSourceBytes &&
            snapshot.Report.Participants.Count(value => value.IsSelf && value.CharacterId is Guid participant &&
                participant != Guid.Empty) == 1, "PRODUCT_COMBAT_CANDIDATE_CONTENT");
        return new CombatCandidate(scope, accepted, snapshot);
    }

    /// <summary>
    /// Serializes the snapshot once through a chain: the write stream, then a SHA-256 CryptoStream,
    /// then GZip, then memory. The returned hash and length therefore describe the plain JSON while
    /// the body is compressed, matching what ReadCombatCandidate checks. The token is passed to the
    /// write stream.
    /// </summary>
    private static (byte[] Body, long Uncompressed, string SourceHash) EncodeCombatCandidate(
        CombatHitSnapshot snapshot,
        CancellationToken token)
    {
        using MemoryStream output = new();
        using SHA256 sourceHash = SHA256.Create();
        long uncompressed;
        string sourceHashHex;
        // leaveOpen keeps output and sourceHash usable after the inner streams close. Leaving the
        // block disposes GZip and writes its trailer, which is why output.ToArray comes after it.
        using (GZipStream zip = new(output, CompressionLevel.Optimal, true))
        using (CryptoStream source = new(zip, sourceHash, CryptoStreamMode.Write, true))
        using (CombatCandidateWriteStream plain = new(source, token))
        {
            JsonSerializer.Serialize(plain, snapshot, ContractJson.Options);
            plain.Flush();
            // FlushFinalBlock finishes the hash, so sourceHash.Hash is set when read two lines
            // later.
            source.FlushFinalBlock();
            uncompressed = plain.Length;
            sourceHashHex = Convert.ToHexStringLower(sourceHash.Hash!);
        }
        byte[] body = output.ToArray();
        // The compressed limit is only known and checked after the whole snapshot has been
        // compressed.
        ContractJson.Require(body.Length <= MaximumProductCombatCandidateCompressedBytes, "PRODUCT_COMBAT_CANDIDATE_SIZE");
        return (body, uncompressed, sourceHashHex);
    }

    /// <summary>
    /// Builds the stable key "combat:&lt;encounter&gt;:&lt;revision&gt;", for example
    /// "combat:&lt;encounter id&gt;:3", under the capture. The invariant culture keeps the revision
    /// text the same on every locale, so the same inputs always give the same id;
    /// ReadCombatCandidate relies on this to confirm a row's id.
    /// </summary>
    private static Guid CombatCandidateId(Guid capture, Guid encounter, int revision)
    {
        return TaskEngine.StableId(capture, "combat:" + encounter.ToString("D") + ":" +
            revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// If the tracking table is absent, the delivery table must be absent too, so an untracked
    /// delivery table is refused. In that case the schema is created and a singleton row records
    /// version 1 with the schema hash. Every later call checks the version, the hash and that hit
    /// sets and delivery rows pair one to one.
    /// </summary>
    private void InitializeProductCombatHitDeliveryStorage(SqliteTransaction tx)
    {
        if (Scalar(tx,
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_hit_delivery_storage'") == null)
        {
            ContractJson.Require(Scalar(tx,
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_hit_delivery'") == null,
                "PRODUCT_HIT_DELIVERY_SCHEMA_UNTRACKED");
            Execute(tx, ProductCombatHitDeliverySchema);
            Execute(tx, "INSERT INTO product_combat_hit_delivery_storage VALUES(1,1,$hash)",
                ("$hash", ContractJson.Hash(ProductCombatHitDeliverySchema)));
            // Backfills one delivery row per existing hit set joined to its combat. It is PENDING,
            // or QUARANTINED with reason PRODUCT_HIT_PRIOR_QUARANTINED when the combat or any of
            // its hits is already quarantined. A hit set with no combat row gets no delivery row
            // and then fails the pairing check.
            Execute(tx,
                "INSERT INTO product_combat_hit_delivery(report_operation_id,state,last_reason)\n" +
                "SELECT s.report_operation_id,CASE WHEN c.state='QUARANTINED' OR EXISTS(\n" +
                "    SELECT 1 FROM product_combat_hits h WHERE h.report_operation_id=s.report_operation_id AND h.state='QUARANTINED')\n" +
                "    THEN 'QUARANTINED' ELSE 'PENDING' END,\n" +
                "    CASE WHEN c.state='QUARANTINED' OR EXISTS(SELECT 1 FROM product_combat_hits h\n" +
                "        WHERE h.report_operation_id=s.report_operation_id AND h.state='QUARANTINED') THEN 'PRODUCT_HIT_PRIOR_QUARANTINED' ELSE NULL END\n" +
                "FROM product_combat_hit_sets s JOIN product_combats c ON c.operation_id=s.report_operation_id");
        }
        ContractJson.Require(
            Scalar(tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='product_combat_hit_delivery'") != null,
            "PRODUCT_HIT_DELIVERY_SCHEMA_MISMATCH");
        using (SqliteCommand c = Command(tx,
                   "SELECT version,checksum FROM product_combat_hit_delivery_storage WHERE singleton=1"))
        using (SqliteDataReader r = c.ExecuteReader())
            ContractJson.Require(r.Read() && r.GetInt32(0) == 1 &&
                r.GetString(1) == ContractJson.Hash(ProductCombatHitDeliverySchema),
                "PRODUCT_HIT_DELIVERY_SCHEMA_MISMATCH");
        // Two anti-joins catch a hit set without a delivery row or a delivery row without a hit
        // set; either one returns a row and throws.
        ContractJson.Require(Scalar(tx,
            "SELECT 1 FROM product_combat_hit_sets s LEFT JOIN product_combat_hit_delivery d ON d.report_operation_id=s.report_operation_id\n" +
            "WHERE d.report_operation_id IS NULL UNION ALL\n" +
            "SELECT 1 FROM product_combat_hit_delivery d LEFT JOIN product_combat_hit_sets s ON s.report_operation_id=d.report_operation_id\n" +
            "WHERE s.report_operation_id IS NULL LIMIT 1") == null, "PRODUCT_HIT_DELIVERY_SET_MISSING");
    }

    /// <summary>
    /// Returns the next deliverable report with its hit manifest, or null when sending is stopped
    /// or nothing qualifies. The manifest is rebuilt from the hit rows on every call. The first
    /// call saves it and its hash, and later calls must rebuild identical JSON, so the manifest
    /// hash a caller passes to SetProductCombatHitDeliveryState stays fixed.
    /// </summary>
    public ProductCombatHitDeliveryItem? PrepareNextProductCombatHitDelivery(bool deferInline = false)
    {
        RequireProductStore();
        lock (_gate)
        {
            if (ProductCombatSendingStopped) return null;
            using SqliteTransaction tx = _db.BeginTransaction();
            // A report is eligible when delivery is PENDING and the combat COMMITTED. No
            // invalidation may cover its capture, encounter and generation at or beyond its
            // revision, its candidate must not be quarantined, and its capture must not be
            // stopped. With deferInline, INLINE_SCHEMA_WAITING rows and combats whose version_id
            // equals 'sha256:' plus sha256 are skipped. LEGACY_COS_WAITING rows sort after all
            // others, then combat rowid.
            string? reportId = Scalar(tx,
                "SELECT d.report_operation_id FROM product_combat_hit_delivery d JOIN product_combats c ON c.operation_id=d.report_operation_id\n" +
                "WHERE d.state='PENDING' AND c.state='COMMITTED' AND NOT EXISTS(SELECT 1 FROM product_combat_invalidations i WHERE i.capture_id=c.capture_id AND i.encounter_id=c.encounter_id\n" +
                "    AND i.generation=c.generation AND i.through_revision>=c.revision) AND NOT EXISTS(SELECT 1 FROM product_combat_candidates candidate WHERE candidate.candidate_id=c.operation_id AND candidate.state='QUARANTINED')\n" +
                "AND NOT EXISTS(SELECT 1 FROM product_combat_candidate_stops stop WHERE stop.capture_id=c.capture_id)\n" +
                "    AND ($deferInline=0 OR (COALESCE(d.last_reason,'')!='INLINE_SCHEMA_WAITING'\n" +
                "        AND c.version_id!=('sha256:' || c.sha256)))\n" +
                "ORDER BY CASE WHEN d.last_reason='LEGACY_COS_WAITING' THEN 1 ELSE 0 END,c.rowid LIMIT 1",
                ("$deferInline", deferInline ? 1L : 0L)) as string;
            if (reportId == null) { tx.Commit(); return null; }
            ValidateStoredCombatHitSet(reportId, tx);
            string floor = ProductGenerationFloor(tx);
            ProductCombatInit parent;
            Guid report;
            string version;
            string? requestJson, requestHash;
            List<ProductCombatHitManifestChunk> children = new();
            using (SqliteCommand c = Command(tx,
               "SELECT LENGTH(CAST(c.request_json AS BLOB)),c.request_json,c.combat_id,c.version_id,c.generation,c.sha256,\n" +
                "    LENGTH(CAST(d.request_json AS BLOB)),d.request_json,d.request_hash,d.manifest_sha256\n" +
                "FROM product_combats c JOIN product_combat_hit_delivery d ON d.report_operation_id=c.operation_id WHERE c.operation_id=$id",
                ("$id", reportId)))
            using (SqliteDataReader r = c.ExecuteReader())
            {
                // The metadata and any saved manifest are size-checked by byte length before
                // either is parsed.
                ContractJson.Require(r.Read() && r.GetInt64(0) <= MaximumCombatMetadataBytes &&
                    (r.IsDBNull(6) || r.GetInt64(6) <= ProductCombatHitSetInit.MaximumManifestBytes), "PRODUCT_HIT_MANIFEST_SIZE");
                parent = ContractJson.Deserialize<ProductCombatInit>(r.GetString(1), MaximumCombatMetadataBytes);
                parent.Validate();
                // The parent's generation must equal the current generation floor, so a report
                // from an older generation is refused rather than delivered.
                ContractJson.Require(parent.OperationId.ToString() == reportId &&
                    parent.Generation == r.GetString(4) && parent.Sha256 == r.GetString(5) &&
                    parent.Generation == floor && !r.IsDBNull(2) && Guid.TryParseExact(r.GetString(2), "D", out Guid reportParent) &&
                    reportParent != Guid.Empty && !r.IsDBNull(3), "PRODUCT_HIT_MANIFEST_PARENT");
                report = Guid.Parse(r.GetString(2));
                version = r.GetString(3);
                ValidateCombatHitVersion(version);
                string? savedRequest = r.IsDBNull(7) ? null : r.GetString(7);
                string? savedHash = r.IsDBNull(8) ? null : r.GetString(8);
                // Saved request, hash and manifest hash are either all absent or all present. When
                // present, the manifest hash inside the saved JSON must equal the column.
                ContractJson.Require(savedRequest == null
                    ? savedHash == null && r.IsDBNull(9)
                    : savedHash != null && !r.IsDBNull(9) &&
                        ContractJson.Deserialize<ProductCombatHitSetInit>(savedRequest, ProductCombatHitSetInit.MaximumManifestBytes).ManifestSha256 == r.GetString(9),
                    "PRODUCT_HIT_MANIFEST_CHANGED");
                requestJson = savedRequest;
                requestHash = savedHash;
            }

            // -1 marks that no child row has been read yet; after the first, every child must
            // report the same TotalCount.
            int count = -1;
            using (SqliteCommand c = Command(tx,
                "SELECT LENGTH(CAST(request_json AS BLOB)),request_json,operation_id,hit_offset,hit_count,sha256,state\n" +
                "FROM product_combat_hits WHERE report_operation_id=$id ORDER BY hit_offset", ("$id", reportId)))
            using (SqliteDataReader r = c.ExecuteReader())
                while (r.Read())
                {
                    // Rows arrive in hit_offset order, at most 1563 of them, and none may be
                    // quarantined. Each must carry the parent's generation, capture, character,
                    // encounter, revision and report hash, plus its own row's id, offset, count
                    // and hash.
                    ContractJson.Require(children.Count < 1563 && r.GetInt64(0) <= MaximumCombatMetadataBytes &&
                        r.GetString(6) != ProductCombatQueueState.QUARANTINED.ToString(), "PRODUCT_HIT_MANIFEST_CHILD");
                    ProductCombatHitInit request = ContractJson.Deserialize<ProductCombatHitInit>(r.GetString(1),
                        MaximumCombatMetadataBytes);
                    request.Validate();
                    ContractJson.Require(request.ReportOperationId == parent.OperationId &&
                        request.Generation == parent.Generation && request.CaptureId == parent.CaptureId &&
                        request.LocalCharacterId == parent.LocalCharacterId && request.EncounterId == parent.EncounterId &&
                        request.Revision == parent.Revision && request.ReportSha256 == parent.Sha256 &&
                        request.OperationId.ToString() == r.GetString(2) && request.Offset == r.GetInt32(3) &&
                        request.Count == r.GetInt32(4) && request.Sha256 == r.GetString(5) &&
                        (count < 0 || count == request.TotalCount), "PRODUCT_HIT_MANIFEST_CHILD");
                    count = request.TotalCount;
                    children.Add(new ProductCombatHitManifestChunk(request.OperationId, request.Offset, request.Count,
                        request.CompressedSize, request.UncompressedSize, request.Sha256));
                }
            // The manifest id comes from the parent operation id and "hits-manifest", so repeated
            // builds produce the same id and JSON.
            ProductCombatHitSetInit manifest = new(ProductCombatHitSetInit.Version,
                TaskEngine.StableId(parent.OperationId, "hits-manifest"), parent.OperationId, parent.Generation,
                parent.CaptureId, parent.LocalCharacterId, parent.EncounterId, parent.Revision, version, parent.Sha256,
                count, ProductCombatHitSetInit.ManifestHash(children), children.ToArray());
            manifest.Validate();
            string manifestJson = ContractJson.Serialize(manifest);
            // The first build is stored and retention is checked after the write. Any later
            // difference in the rebuilt text throws instead of replacing the saved manifest.
            if (requestJson == null)
            {
                requestJson = manifestJson;
                requestHash = ContractJson.Hash(requestJson);
                Execute(tx,
                    "UPDATE product_combat_hit_delivery SET request_json=$json,request_hash=$hash,manifest_sha256=$manifest WHERE report_operation_id=$id",
                    ("$json", requestJson), ("$hash", requestHash), ("$manifest", manifest.ManifestSha256), ("$id", reportId));
                CheckProductRetention(tx);
            }
            else ContractJson.Require(requestJson == manifestJson && requestHash == ContractJson.Hash(requestJson),
                "PRODUCT_HIT_MANIFEST_CHANGED");
            tx.Commit();
            // The returned hash is recomputed from the JSON being returned.
            return new ProductCombatHitDeliveryItem(report, manifest, requestJson,
                ContractJson.Hash(requestJson));
        }
    }

    /// <summary>
    /// Records an outcome for a report's hit delivery. COMMITTED takes no reason; PENDING and
    /// QUARANTINED need 1–100 ASCII letters, digits or underscores. The manifest hash must match
    /// the one Prepare saved, tying the outcome to that manifest.
    /// </summary>
    public void SetProductCombatHitDeliveryState(Guid reportOperationId, string manifestSha256,
        ProductCombatQueueState state, string? reason = null)
    {
        RequireProductStore();
        ContractJson.Require(state is ProductCombatQueueState.PENDING or ProductCombatQueueState.COMMITTED or
            ProductCombatQueueState.QUARANTINED, "PRODUCT_HIT_DELIVERY_STATE");
        ContractJson.Require(state == ProductCombatQueueState.COMMITTED ? reason == null : reason is { Length: > 0 and <= 100 } &&
            reason.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'), "PRODUCT_HIT_DELIVERY_REASON");
        lock (_gate)
        {
            using SqliteTransaction tx = _db.BeginTransaction();
            string? saved = Scalar(tx,
                "SELECT manifest_sha256 FROM product_combat_hit_delivery WHERE report_operation_id=$id",
                ("$id", reportOperationId.ToString("D"))) as string;
            ContractJson.Require(saved != null && saved == manifestSha256, "PRODUCT_HIT_DELIVERY_RECEIPT_MISMATCH");
            RequireCombatSynchronizationOpen(tx, reportOperationId);
            string floor = ProductGenerationFloor(tx);
            using (SqliteCommand c = Command(tx,
               "SELECT d.state,d.last_reason,d.manifest_sha256,c.state,c.generation FROM product_combat_hit_delivery d\n" +
                "JOIN product_combats c ON c.operation_id=d.report_operation_id WHERE d.report_operation_id=$id",
                ("$id", reportOperationId.ToString())))
            using (SqliteDataReader r = c.ExecuteReader())
            {
                ContractJson.Require(r.Read() && !r.IsDBNull(2) && r.GetString(2) == manifestSha256,
                    "PRODUCT_HIT_DELIVERY_RECEIPT_MISMATCH");
                // A row that already left PENDING accepts only the same state and reason again,
                // returning without writing. So a repeated call is harmless, and a different
                // outcome throws.
                if (r.GetString(0) != ProductCombatQueueState.PENDING.ToString())
                {
                    ContractJson.Require(r.GetString(0) == state.ToString() &&
                        (r.IsDBNull(1) ? null : r.GetString(1)) == reason, "PRODUCT_HIT_DELIVERY_TERMINAL_CONFLICT");
                    return;
                }
                // Commit is allowed only while the combat is still COMMITTED and its generation
                // still equals the floor.
                ContractJson.Require(state != ProductCombatQueueState.COMMITTED || (r.GetString(3) == ProductCombatQueueState.COMMITTED.ToString() &&
                    r.GetString(4) == floor), "PRODUCT_HIT_DELIVERY_SCOPE_CHANGED");
            }
            // Committing revalidates the stored hit set and requires every child hit to be
            // COMMITTED first.
            if (state == ProductCombatQueueState.COMMITTED)
            {
                ValidateStoredCombatHitSet(reportOperationId.ToString(), tx);
                ContractJson.Require(Scalar(tx,
                    "SELECT 1 FROM product_combat_hits WHERE report_operation_id=$id AND state!='COMMITTED' LIMIT 1",
                    ("$id", reportOperationId.ToString())) == null, "PRODUCT_HIT_DELIVERY_CHILD_UNCONFIRMED");
                Execute(tx, "UPDATE product_combat_hit_delivery SET state='COMMITTED',last_reason=NULL WHERE report_operation_id=$id",
                    ("$id", reportOperationId.ToString()));
            }
            else if (state == ProductCombatQueueState.PENDING)
                Execute(tx,
                    "UPDATE product_combat_hit_delivery SET last_reason=$reason WHERE report_operation_id=$id AND state='PENDING'",
                    ("$id", reportOperationId.ToString()), ("$reason", reason));
            else QuarantineProductCombatHitDelivery(tx, reportOperationId.ToString(), reason!);
            CheckProductRetention(tx);
            tx.Commit();
        }
    }

    /// <summary>
    /// Moves the delivery row and its still-pending hits to QUARANTINED, leaving committed hits as
    /// they are. Prepare then no longer selects the report.
    /// </summary>
    private void QuarantineProductCombatHitDelivery(SqliteTransaction tx, string operation, string reason)
    {
        Execute(tx, "UPDATE product_combat_hit_delivery SET state='QUARANTINED',last_reason=$reason WHERE report_operation_id=$id AND state='PENDING'",
            ("$reason", reason), ("$id", operation));
        Execute(tx, "UPDATE product_combat_hits SET state='QUARANTINED',last_reason=$reason WHERE report_operation_id=$id AND state='PENDING'",
            ("$reason", reason), ("$id", operation));
    }

    /// <summary>
    /// Counts delivery rows per state under the gate without a transaction. A state with no rows is
    /// absent from the result, not zero.
    /// </summary>
    public IReadOnlyDictionary<string, long> ProductCombatHitDeliveryStatus()
    {
        RequireProductStore();
        lock (_gate)
        {
            using SqliteCommand c = Command(null,
                "SELECT state,COUNT(*) FROM product_combat_hit_delivery GROUP BY state");
            using SqliteDataReader r = c.ExecuteReader();
            Dictionary<string, long> result = new();
            while (r.Read()) result.Add(r.GetString(0), r.GetInt64(1));
            return result;
        }
    }
}
