/*
 * Manages product capture in SQLite, with every public entry point serialized on `_gate`.
 * Authorizations are stored in `product_captures` with an active flag. A generation floor, kept in
 * the singleton `product_combat_storage` row, only ever rises, and raising it deactivates or
 * quarantines pending work from any other generation. Ingest accepts events only for an active
 * capture owned by the given consent, and `ProjectProductEvent` turns confirmed resource
 * observations into `PRODUCT_RESOURCE` outbox rows. Row-count and byte budgets are checked inside
 * each writing transaction before commit. Leasing then hands out outbox rows that fit a byte
 * budget.
 */
using Microsoft.Data.Sqlite;
using System.Text;

namespace Companion.Core;

public sealed partial class CompanionStore
{
    /// <summary>
    /// Strict UTF-8 encoding: the first flag disables the byte-order mark, and the second makes
    /// decoding throw on invalid bytes instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding CombatCandidateUtf8 = new(false, true);
    /// <summary>
    /// Registers a capture authorization, or treats it as a replay when the same capture id is
    /// already stored with an identical serialized body and is still active. A replay writes no new
    /// row but still reapplies the generation floor.
    /// </summary>
    public void BeginProductCapture(ProductCaptureAuthorization authorization)
    {
        RequireProductStore();
        authorization.Validate();
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            // The floor is null until some generation has been recorded. Generations are compared
            // as unsigned numbers through `U64`, so "10" counts as newer than "9".
            string? floor = ProductGenerationFloor(transaction);
            ContractJson.Require(floor is null ||
                ContractJson.U64(authorization.Generation) >= ContractJson.U64(floor),
                "PRODUCT_GENERATION_STALE");
            bool replay = false;
            using (var command = Command(transaction,
                "SELECT body,active FROM product_captures WHERE capture_id=$capture",
                ("$capture", authorization.CaptureId.ToString())))
            using (var reader = command.ExecuteReader())
                if (reader.Read())
                {
                    // Replay needs an exact match of the serialized body and active=1, so a
                    // stopped capture cannot be restarted under the same id, and the same id
                    // cannot be reused with different fields.
                    ContractJson.Require(reader.GetString(0) ==
                        ContractJson.Serialize(authorization) && reader.GetInt32(1) == 1,
                        "PRODUCT_CAPTURE_ALREADY_CLOSED_OR_CHANGED");
                    replay = true;
                }
            if (replay)
            {
                // Reapplying the floor on replay deactivates captures of other generations again,
                // in case any were activated since the first call.
                InvalidateProductGenerationInside(transaction, authorization.Generation);
                transaction.Commit();
                return;
            }
            // A fresh capture id must not already own observations; otherwise old data would be
            // attributed to the new authorization.
            ContractJson.Require(Scalar(transaction,
                "SELECT 1 FROM observations WHERE capture_id=$capture LIMIT 1",
                ("$capture", authorization.CaptureId.ToString())) is null,
                "PRODUCT_CAPTURE_ALREADY_OBSERVED");
            // The capacity check counts every stored capture, stopped ones included, because
            // stopping only clears the active flag.
            ContractJson.Require(Convert.ToInt64(Scalar(transaction,
                "SELECT COUNT(*) FROM product_captures")) < MaximumProductCaptures,
                "PRODUCT_CAPTURE_CAPACITY");
            Execute(transaction,
                "INSERT INTO product_captures(capture_id,consent_id,generation,active,body) VALUES($capture,$consent,$generation,1,$body)",
                ("$capture", authorization.CaptureId.ToString()), ("$consent", authorization.ConsentId.ToString()),
                ("$generation", authorization.Generation), ("$body", ContractJson.Serialize(authorization)));
            // The authorization's generation is at least the floor, so it becomes the effective
            // floor and the row just inserted stays active, while captures of any other generation
            // are switched off.
            InvalidateProductGenerationInside(transaction, authorization.Generation);
            // If the retention check throws, `Commit` is never reached. Disposing the transaction
            // then rolls back the insert and the floor change.
            CheckProductRetention(transaction);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Only original, consent-scoped events pass: synthetic events, an empty consent id and events
    /// flagged `PENDING_RESOLVED` are rejected before the lock is taken.
    /// </summary>
    public IngestResult IngestProduct(DomainEvent input, Guid consentId)
    {
        RequireProductStore();
        input.Validate();
        ContractJson.Require(!input.Synthetic && consentId != Guid.Empty &&
            !input.QualityFlags.Contains("PENDING_RESOLVED", StringComparer.Ordinal),
            "PRODUCT_ORIGINAL_REQUIRED");
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            string? captureBody = Scalar(transaction,
                "SELECT body FROM product_captures WHERE capture_id=$capture",
                ("$capture", input.CaptureId.ToString())) as string;
            // The capture must exist and belong to this consent, whether or not it is active; a
            // mismatch throws `PRODUCT_CAPTURE_SCOPE`.
            ContractJson.Require(captureBody is not null &&
                ContractJson.Deserialize<ProductCaptureAuthorization>(captureBody).ConsentId == consentId,
                "PRODUCT_CAPTURE_SCOPE");
            // For a known but stopped capture, nothing is written and null is returned rather than
            // an `IngestResult`, so callers must treat null as "capture no longer active".
            if (Convert.ToInt64(Scalar(transaction,
                "SELECT active FROM product_captures WHERE capture_id=$capture",
                ("$capture", input.CaptureId.ToString()))) == 0)
            {
                transaction.Commit();
                return null!;
            }
            // Rereads the active row and validates the stored authorization, so a corrupt body
            // throws here before anything is written.
            RequireActiveProductCapture(transaction, input.CaptureId, consentId);
            // Event types outside these four are reported as RECORDED with no task transitions.
            // They are not stored, and the retention check is not run for them.
            if (input.EventType is not (EventType.IdentityBindingConfirmed or EventType.IdentityObserved
                or EventType.ResourceObserved or EventType.StreamClosed))
            {
                transaction.Commit();
                return new(IngestOutcome.RECORDED, input, Array.Empty<TaskTransition>());
            }
            var result = IngestInside(transaction, input, false);
            CheckProductRetention(transaction);
            transaction.Commit();
            return result;
        }
    }

    /// <summary>
    /// True only when the capture exists, belongs to the given consent and is still active.
    /// </summary>
    public bool IsProductCaptureActive(Guid captureId, Guid consentId)
    {
        RequireProductStore();
        lock (_gate) return Scalar(null,
            "SELECT 1 FROM product_captures WHERE capture_id=$capture AND consent_id=$consent AND active=1",
            ("$capture", captureId.ToString()), ("$consent", consentId.ToString())) is not null;
    }

    /// <summary>
    /// The scope check runs first so that a wrong consent throws rather than silently updating zero
    /// rows. Stopping an already stopped capture succeeds and changes nothing.
    /// </summary>
    public void StopProductCapture(Guid captureId, Guid consentId)
    {
        RequireProductStore();
        lock (_gate)
        {
            ContractJson.Require(Scalar(null,
                "SELECT 1 FROM product_captures WHERE capture_id=$capture AND consent_id=$consent",
                ("$capture", captureId.ToString()), ("$consent", consentId.ToString())) is not null,
                "PRODUCT_CAPTURE_SCOPE");
            Execute(null, "UPDATE product_captures SET active=0 WHERE capture_id=$capture AND consent_id=$consent",
                ("$capture", captureId.ToString()), ("$consent", consentId.ToString()));
        }
    }

    /// <summary>
    /// Deactivates every active capture regardless of consent or generation, without touching the
    /// generation floor.
    /// </summary>
    public void StopProductCaptures()
    {
        RequireProductStore();
        lock (_gate) Execute(null, "UPDATE product_captures SET active=0 WHERE active=1");
    }

    public void InvalidateProductGeneration(string currentGeneration)
    {
        RequireProductStore();
        // The generation format is validated before the lock is taken, so malformed input never
        // opens a transaction.
        ProductCaptureAuthorization.ValidateGeneration(currentGeneration);
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            InvalidateProductGenerationInside(transaction, currentGeneration);
            transaction.Commit();
        }
    }

    private string? ProductGenerationFloor(SqliteTransaction tx)
    {
        string? floor = Scalar(tx,
            "SELECT generation_floor FROM product_combat_storage WHERE singleton=1") as string;
        // A stored floor is revalidated on every read, so a malformed value in the table throws
        // instead of being compared.
        if (floor is not null) ProductCaptureAuthorization.ValidateGeneration(floor);
        return floor;
    }

    /// <summary>
    /// The effective floor is the numeric maximum of the stored and incoming generations. For
    /// example, stored "7" with incoming "5" keeps "7", and every capture, combat and candidate
    /// whose generation is not "7" is switched off or quarantined.
    /// </summary>
    private void InvalidateProductGenerationInside(SqliteTransaction tx, string incomingGeneration)
    {
        string? existingFloor = ProductGenerationFloor(tx);
        string effectiveFloor = existingFloor is not null &&
            ContractJson.U64(existingFloor) > ContractJson.U64(incomingGeneration)
            ? existingFloor : incomingGeneration;
        Execute(tx,
            "UPDATE product_combat_storage SET generation_floor=$generation WHERE singleton=1",
            ("$generation", effectiveFloor));
        // Only rows in the pending states (PENDING, or WAITING and STAGED for candidates) are
        // quarantined; finished rows keep their state.
        Execute(tx,
            "UPDATE product_captures SET active=0 WHERE active=1 AND generation!=$generation",
            ("$generation", effectiveFloor));
        Execute(tx,
            "UPDATE product_combats SET state='QUARANTINED',last_reason='PRODUCT_GENERATION_CHANGED' WHERE state='PENDING' AND generation!=$generation",
            ("$generation", effectiveFloor));
        // Hits and deliveries carry no generation of their own, so they follow the generation of
        // the combat row named by their `report_operation_id`.
        Execute(tx,
            """
            UPDATE product_combat_hits SET state='QUARANTINED',last_reason='PRODUCT_GENERATION_CHANGED'
            WHERE state='PENDING' AND report_operation_id IN (SELECT operation_id FROM product_combats WHERE generation!=$generation)
            """,
            ("$generation", effectiveFloor));
        Execute(tx,
            """
            UPDATE product_combat_hit_delivery SET state='QUARANTINED',last_reason='PRODUCT_GENERATION_CHANGED'
            WHERE state='PENDING' AND report_operation_id IN (SELECT operation_id FROM product_combats WHERE generation!=$generation)
            """,
            ("$generation", effectiveFloor));
        Execute(tx,
            "UPDATE product_combat_candidates SET state='QUARANTINED',reason='PRODUCT_GENERATION_CHANGED' WHERE state IN ('WAITING','STAGED') AND generation!=$generation",
            ("$generation", effectiveFloor));
    }

    /// <summary>
    /// When `consentId` is null the scope check is skipped; `ProjectProductEvent` relies on that
    /// because it only knows the capture id.
    /// </summary>
    private ProductCaptureAuthorization RequireActiveProductCapture(
        SqliteTransaction tx,
        Guid captureId,
        Guid? consentId = null)
    {
        string? body = Scalar(tx,
            "SELECT body FROM product_captures WHERE capture_id=$capture AND active=1",
            ("$capture", captureId.ToString())) as string;
        ContractJson.Require(body is not null, "PRODUCT_CAPTURE_INACTIVE");
        var capture = ContractJson.Deserialize<ProductCaptureAuthorization>(body);
        capture.Validate();
        ContractJson.Require(consentId is null || consentId == capture.ConsentId,
            "PRODUCT_CAPTURE_SCOPE");
        return capture;
    }

    /// <summary>
    /// Only events with CONFIRMED ownership are projected. Identity events record which event is
    /// the accepted identity for a capture, session, epoch, profile and version. Resource events of
    /// a known kind are paired with that identity and queued in the outbox.
    /// </summary>
    private void ProjectProductEvent(
        SqliteTransaction tx,
        DomainEvent effective,
        Guid? resolvedFromEventId)
    {
        if (effective.EventType is not (EventType.IdentityBindingConfirmed or EventType.IdentityObserved
            or EventType.ResourceObserved))
            return;
        if (effective.Ownership.State != OwnershipState.CONFIRMED) return;
        ProductCaptureAuthorization capture = RequireActiveProductCapture(tx, effective.CaptureId);
        // `ConnectionEpochId.Value` throws if the epoch is null, so confirmed product events must
        // carry an epoch. The same five parameters key both the identity upsert and the lookup
        // below.
        var parameters = new (string Name, object Value)[]
        {
            ("$capture", effective.CaptureId.ToString()),
            ("$session", effective.GameSessionId.ToString()),
            ("$epoch", effective.ConnectionEpochId!.Value.ToString()),
            ("$profile", effective.ProfileId!),
            ("$version", effective.ProfileVersion!)
        };
        if (effective.EventType is EventType.IdentityBindingConfirmed or EventType.IdentityObserved)
        {
            // The upsert keeps one row per key, so a later identity event for the same key
            // replaces the event id that resource payloads will use.
            Execute(tx,
                """
                INSERT INTO product_identities(capture_id,game_session_id,epoch,profile_id,profile_version,event_id)
                VALUES($capture,$session,$epoch,$profile,$version,$event)
                ON CONFLICT(capture_id,game_session_id,epoch,profile_id,profile_version) DO UPDATE SET event_id=excluded.event_id
                """,
                parameters.Append(("$event", effective.EventId.ToString())).ToArray());
            return;
        }
        // Resources of kind UNKNOWN are dropped without creating an outbox row.
        if (effective.EventType != EventType.ResourceObserved ||
            effective.Resource().ResourceKind == ResourceKind.UNKNOWN)
            return;
        string? identity = Scalar(tx,
            """
            SELECT o.effective_json FROM product_identities p JOIN observations o ON o.event_id=p.event_id
            WHERE p.capture_id=$capture AND p.game_session_id=$session AND p.epoch=$epoch
                AND p.profile_id=$profile AND p.profile_version=$version
            """, parameters) as string;
        // A resource observation needs an identity already projected under the same key in this
        // capture; otherwise the whole ingest throws and rolls back.
        ContractJson.Require(identity is not null, "PRODUCT_ACCEPTED_IDENTITY_MISSING");
        DomainEvent accepted = ContractJson.Deserialize<DomainEvent>(identity);
        ProductOwnershipResolution? resolution = null;
        // For an event resolved from an earlier observation, that observation's effective JSON is
        // loaded and embedded as the ownership resolution in the payload.
        if (resolvedFromEventId is not null)
        {
            string? original = Scalar(tx,
                "SELECT effective_json FROM observations WHERE event_id=$id",
                ("$id", resolvedFromEventId.Value.ToString())) as string;
            ContractJson.Require(original is not null, "PRODUCT_ORIGINAL_MISSING");
            resolution = new(ContractJson.Deserialize<DomainEvent>(original));
        }
        string payload = ContractJson.Serialize(ProductObservationPayload.Create(
            capture.Generation, effective, accepted, resolution));
        string hash = ContractJson.Hash(payload);
        var item = new OutboxItem(
            effective.EventId, "PRODUCT_RESOURCE",
            effective.Ownership.CharacterId!.Value.ToString(), payload, hash, 0, "");
        // The size is measured as a one-item batch envelope. An item over 512 KiB is still stored,
        // but as QUARANTINED, and leasing picks only PENDING rows, so it is never sent.
        bool oversized = ProductBatchBytes(new[] { item }) > 512 * 1024;
        Execute(tx,
            """
            INSERT INTO outbox(item_id,kind,aggregate_id,payload,payload_hash,state,attempts,next_attempt,last_reason)
            VALUES($id,'PRODUCT_RESOURCE',$aggregate,$payload,$hash,$state,0,0,$reason)
            """,
            ("$id", item.ItemId.ToString()), ("$aggregate", item.AggregateId), ("$payload", payload),
            ("$hash", hash), ("$state", oversized ? "QUARANTINED" : "PENDING"),
            ("$reason", oversized ? "PRODUCT_ITEM_TOO_LARGE" : null));
    }

    /// <summary>
    /// Two budgets are enforced: row counts per table, then an estimated total byte size. Either
    /// failure throws, and the caller's uncommitted transaction rolls back.
    /// </summary>
    private void CheckProductRetention(SqliteTransaction tx)
    {
        ContractJson.Require(Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM observations")) <= MaximumProductObservations &&
            Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM outbox")) <= MaximumOutbox &&
            Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM product_combats")) <= MaximumProductCombats &&
            Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM product_combat_candidates")) <= MaximumProductCombatCandidates &&
            Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM product_combat_candidate_batches")) <= 10_000 &&
            Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM product_combat_candidate_members")) <= 160_000 &&
            Convert.ToInt64(Scalar(tx, "SELECT COUNT(*) FROM product_combat_candidate_stops")) <= 10_000,
            "PRODUCT_RETAINED_ITEM_CAPACITY");
        // Casting each column to BLOB makes `LENGTH` count bytes instead of characters. `COALESCE`
        // turns an empty table's NULL sum into 0.
        long total = 0;
        foreach ((string table, string column) in new[] {
            ("observations", "original_json || effective_json"),
            ("outbox", "payload"),
            ("characters", "identity_json"),
            ("epoch_bindings", "body"), ("resource_state", "body"),
            ("raw_dependency_refs", "reference_json"), ("product_captures", "body"),
            ("product_storage", "scope_json"), ("product_combat_storage", "checksum") })
            total = checked(total + Convert.ToInt64(Scalar(tx,
                $"SELECT COALESCE(SUM(LENGTH(CAST({column} AS BLOB))),0) FROM {table}")));
        // Each addition is checked, so an overflowing total throws `OverflowException` instead of
        // wrapping below the limit.
        total = checked(total + 20);
        total = checked(total + Convert.ToInt64(Scalar(tx,
            """
            SELECT COALESCE(SUM(LENGTH(compressed)+LENGTH(CAST(request_json || source_hash || operation_id || capture_id
                || consent_id || generation || encounter_id || revision || sha256 AS BLOB))+2248),0)
            FROM product_combats
            """)));
        total = checked(total + Convert.ToInt64(Scalar(tx,
            """
            SELECT COALESCE(SUM(LENGTH(compressed)+LENGTH(CAST(request_json || operation_id || report_operation_id || sha256 AS BLOB))+2248),0)
            FROM product_combat_hits
            """)));
        total = checked(total + Convert.ToInt64(Scalar(tx,
            "SELECT COALESCE(SUM(LENGTH(CAST(report_operation_id || source_hash AS BLOB))+32),0) FROM product_combat_hit_sets")) + 64);
        // Each delivery row counts the larger of its actual `request_json` and a floor that grows
        // with the chunk count. For example, chunk_count 10 gives 8192 + 3200 = 11392 bytes unless
        // the request is longer. The inner join skips deliveries that have no matching hit set.
        total = checked(total + Convert.ToInt64(Scalar(tx,
            """
            SELECT COALESCE(SUM(LENGTH(CAST(d.report_operation_id AS BLOB))
                +MAX(LENGTH(CAST(COALESCE(d.request_json,'') AS BLOB)),8192+320*s.chunk_count)+264),0)
            FROM product_combat_hit_delivery d JOIN product_combat_hit_sets s ON s.report_operation_id=d.report_operation_id
            """)) + 64);
        total = checked(total + Convert.ToInt64(Scalar(tx,
            """
            SELECT COALESCE(SUM(LENGTH(compressed)+LENGTH(CAST(candidate_id || capture_id || consent_id || generation || encounter_id
                || accepted_character_id || authorization_json || source_hash || compressed_sha256 AS BLOB))+512),0)
            FROM product_combat_candidates
            """)) + 64);
        // These three tables are estimated from their key columns plus a fixed 64 bytes per row.
        foreach ((string table, string expression) in new[] {
            ("product_combat_candidate_batches",
                "batch_key || COALESCE(capture_id,'') || COALESCE(consent_id,'')"),
            ("product_combat_candidate_members",
                "batch_key || candidate_id"),
            ("product_combat_candidate_stops", "capture_id || consent_id") })
            total = checked(total + Convert.ToInt64(Scalar(tx,
                $"SELECT COALESCE(SUM(LENGTH(CAST({expression} AS BLOB))+64),0) FROM {table}")));
        ContractJson.Require(total <= MaximumProductRetainedBytes,
            "PRODUCT_RETAINED_BYTE_CAPACITY");
    }

    /// <summary>
    /// Returns the UTF-8 byte count of the serialized sync envelope, which holds a schema tag and a
    /// candidates list whose entries embed each payload as a string, so JSON escaping is counted
    /// too. It is used both to flag single oversized items and to fill a lease up to a byte budget.
    /// </summary>
    private static int ProductBatchBytes(IEnumerable<OutboxItem> items) =>
        Encoding.UTF8.GetByteCount(ContractJson.Serialize(new
        {
            schema = "a2.product-sync/1",
            candidates = items.Select(item => new
            {
                candidate_id = item.ItemId,
                source_hash = item.PayloadHash,
                resource_observation = item.Payload
            }).ToArray()
        }));

    /// <summary>
    /// Expired leases go back to PENDING first. Up to 1000 due items are then scanned in rowid
    /// order, and each is either quarantined as oversized, selected, or skipped if it would
    /// overflow the budget. Scanning continues after a skip, so a later, smaller item can still
    /// fit. The scan stops once `maximumItems` have been selected.
    /// </summary>
    private IReadOnlyList<OutboxItem> LeaseProductOutbox(
        int maximumItems,
        int maximumBytes,
        TimeSpan duration)
    {
        using var transaction = _db.BeginTransaction();
        // The Unix time in milliseconds is compared with both `lease_until` and `next_attempt`, so
        // expiry and retry delays share one clock.
        long now = _clock.UtcNow.ToUnixTimeMilliseconds();
        Execute(transaction,
            "UPDATE outbox SET state='PENDING',lease_token=NULL,lease_until=NULL WHERE state='INFLIGHT' AND lease_until<=$now",
            ("$now", now));
        var selected = new List<OutboxItem>();
        var oversizedItems = new List<Guid>();
        using (var command = Command(transaction,
            "SELECT item_id,aggregate_id,payload,payload_hash,attempts FROM outbox WHERE kind='PRODUCT_RESOURCE' AND state='PENDING' AND next_attempt<=$now ORDER BY rowid LIMIT 1000",
            ("$now", now)))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                int attempts = reader.GetInt32(4);
                // Each selected item gets its attempt count raised by one (held at `int.MaxValue`
                // instead of overflowing) and a fresh random lease token.
                var item = new OutboxItem(Guid.Parse(reader.GetString(0)), "PRODUCT_RESOURCE",
                    reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    attempts == int.MaxValue ? attempts : checked(attempts + 1), Guid.NewGuid().ToString());
                // An item too large to be sent even alone can never fit any batch, so it is
                // quarantined instead of blocking the queue on every lease.
                if (ProductBatchBytes(new[] { item }) > maximumBytes)
                {
                    oversizedItems.Add(item.ItemId);
                    continue;
                }
                if (ProductBatchBytes(selected.Append(item)) <= maximumBytes)
                {
                    selected.Add(item);
                    if (selected.Count == maximumItems) break;
                }
            }
        }
        foreach (Guid itemId in oversizedItems)
            Execute(transaction,
                "UPDATE outbox SET state='QUARANTINED',last_reason='PRODUCT_ITEM_TOO_LARGE',lease_token=NULL,lease_until=NULL WHERE item_id=$id",
                ("$id", itemId.ToString()));
        // The `state='PENDING'` guard leaves a row untouched if its state changed between the scan
        // and this update.
        foreach (OutboxItem item in selected)
            Execute(transaction,
                "UPDATE outbox SET state='INFLIGHT',attempts=$attempts,lease_token=$token,lease_until=$until WHERE item_id=$id AND state='PENDING'",
                ("$attempts", item.Attempts), ("$token", item.LeaseToken),
                ("$until", checked(now + (long)duration.TotalMilliseconds)), ("$id", item.ItemId.ToString()));
        transaction.Commit();
        return selected;
    }

    private sealed record CombatCandidate(
        ProductCaptureAuthorization Authorization,
        Guid AcceptedCharacter,
        CombatHitSnapshot Snapshot);

    /// <summary>
    /// Write-only pass-through stream that checks cancellation and a running byte cap before every
    /// write. `Length` and `Position` report the bytes forwarded so far, and seeking or reading
    /// throws.
    /// </summary>
    private sealed class CombatCandidateWriteStream : Stream
    {
        private readonly Stream target;
        private readonly CancellationToken cancellation;
        private long _length;
        public CombatCandidateWriteStream(Stream target, CancellationToken token)
        { this.target = target; cancellation = token; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;
        public override long Position
        { get => _length; set => throw new NotSupportedException(); }
        public override void Flush() => target.Flush();
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            cancellation.ThrowIfCancellationRequested();
            // The cap is inclusive and checked before forwarding, so the target never receives the
            // chunk that would exceed it. Reaching the limit exactly is allowed.
            ContractJson.Require(_length + buffer.Length <= MaximumProductCombatCandidatePlainBytes,
                "PRODUCT_COMBAT_CANDIDATE_SIZE");
            target.Write(buffer);
            // The length grows only after the target write returns, so a failed write is not
            // counted.
            _length += buffer.Length;
        }
        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
