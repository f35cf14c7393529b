/*
 * Records incoming domain events in a local SQLite store, keeps them idempotent by event id, and
 * works out which character owns each event. The constructor takes an exclusive lock file, opens
 * the database and applies or checks the single schema migration before any ingest can run. Ingest
 * runs one transaction under a lock. IngestInside stores the observation and resolves ownership,
 * through ObserveIdentity for identity events or ResolveOwnership for everything else. Resource
 * events without a confirmed owner wait in pending_ownership. When an identity is later confirmed
 * for their session and epoch, they are replayed through IngestInside under new ids.
 */
namespace Companion.Core;

using Microsoft.Data.Sqlite;
using System.Text.Json;

public sealed partial class CompanionStore : IDisposable {
  private readonly Dictionary<(Guid CaptureId, Guid CombatId), int>
      _failedCombatInvalidations = [];
  /// <summary>
  /// Serializes Ingest calls on this instance, so that two writers never interleave transactions on
  /// the shared connection.
  /// </summary>
  private readonly object _gate = new();

  /// <summary>
  /// Construction either finishes with a migrated, committed schema or disposes the connection and
  /// the lock file and rethrows. No half-initialized store is ever returned.
  /// </summary>
  public CompanionStore(
      string databasePath, IClock clock, bool analysisOnly = false,
      ProductStorageScope? productScope = null,
      Func<ulong?>? taskObservationThroughNs = null) {
    ProductScope = productScope?.Normalize();
    // A product scope cannot be combined with analysis-only mode. ContractJson.Require rejects
    // that pairing before any file is touched.
    ContractJson.Require(ProductScope is null || !analysisOnly,
                         "PRODUCT_ANALYSIS_MODE");
    databasePath = Path.GetFullPath(databasePath);
    Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
    // FileShare.None makes a second store on the same database path fail to open the lock file
    // while this one holds it.
    _writerLock =
        new FileStream(databasePath + ".writer.lock", FileMode.OpenOrCreate,
                       FileAccess.ReadWrite, FileShare.None);

    _clock = clock;
    _tasks = new TaskEngine(clock, taskObservationThroughNs);
    _analysisOnly = analysisOnly;
    // Pooling is off, so disposing _db really closes the file instead of handing the connection
    // back to a pool.
    _db = new SqliteConnection(new SqliteConnectionStringBuilder {
                                 DataSource = databasePath,
                                 Mode = SqliteOpenMode.ReadWriteCreate,
                                 Pooling = false
                               }.ToString());
    try {
      _db.Open();
      // A database that already has a product_storage table can only be opened with a product
      // scope. Opening it in research mode fails here with PRODUCT_SCOPE_REQUIRED.
      ContractJson.Require(ProductScope is not null ||
                               Scalar(null,
                                      "SELECT 1 FROM sqlite_master WHERE " +
                                      "type='table' AND name='" +
                                      "product_storage'") is null,
                           "PRODUCT_SCOPE_REQUIRED");
      Execute(null,
              "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA " +
              "foreign_keys=ON; PRAGMA busy_timeout=5000;");
      using var transaction = _db.BeginTransaction();
      Execute(transaction,
              "CREATE TABLE IF NOT EXISTS schema_migrations(version INTEGER " +
              "PRIMARY KEY, checksum TEXT NOT NULL, applied_at TEXT NOT " +
              "NULL);");
      var existing = Scalar(
          transaction,
          "SELECT checksum FROM schema_migrations WHERE version=1");
      // An existing version-1 row whose checksum differs from the current Schema hash stops
      // startup rather than running the schema over different tables.
      if (existing is string checksum &&
          checksum != ContractJson.Hash(Schema))
        throw new InvalidDataException("本地数据库版本校验失败，禁止自动覆盖");
      // Any migration version above 1 means a newer client wrote this file, so opening it is
      // refused.
      if (Convert.ToInt64(Scalar(transaction,
                                 "SELECT COALESCE(MAX(version),0) FROM " +
                                 "schema_migrations")) > 1)
        throw new InvalidDataException("本地数据库来自更新版本，请升级客户端");
      // Only a fresh database gets the schema and its migration row. An existing matching one is
      // left as it is.
      if (existing is null) {
        Execute(transaction, Schema);
        Execute(transaction,
                "INSERT INTO schema_migrations VALUES(1,$hash,$at)",
                ("$hash", ContractJson.Hash(Schema)), ("$at", Now()));
      }

      // Product storage is initialized in the same transaction, so the schema and product tables
      // commit or roll back together.
      InitializeProductStorage(transaction);
      transaction.Commit();
    } catch {
      _db.Dispose();
      _writerLock.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Validation runs before the lock is taken. Everything inside, including any pending replays,
  /// commits as one unit. If an exception is thrown, the transaction is disposed without Commit and
  /// rolls back.
  /// </summary>
  public IngestResult Ingest(DomainEvent observation, bool syncAuthorized) {
    RequireResearchStore();
    observation.Validate();
    lock (_gate) {
      using var transaction = _db.BeginTransaction();
      var result = IngestInside(transaction, observation, syncAuthorized);
      transaction.Commit();
      return result;
    }
  }

  /// <summary>
  /// resolvedFromEventId is set only on recursive replays of pending evidence, and it is passed on
  /// to the task or product projection.
  /// </summary>
  private IngestResult IngestInside(SqliteTransaction tx,
                                    DomainEvent input,
                                    bool syncAuthorized,
                                    Guid? resolvedFromEventId = null) {
    var originalJson = ContractJson.Serialize(input);
    // The serialized original event may be at most 524288 UTF-8 bytes (512 KiB). Larger events
    // throw EVENT_SIZE before anything is read or written.
    ContractJson.Require(System.Text.Encoding.UTF8.GetByteCount(originalJson) <=
                             524288,
                         "EVENT_SIZE");
    var originalHash = ContractJson.Hash(originalJson);
    using (var command = Command(
               tx,
               "SELECT original_hash,effective_json FROM observations WHERE " +
                   "event_id=$id",
               ("$id", input.EventId.ToString())))
    using (var reader = command.ExecuteReader()) {
      // Same id and same content returns DUPLICATE together with the stored effective event, so a
      // retry gets the earlier result. Same id with a different hash is an error.
      if (reader.Read()) {
        if (reader.GetString(0) != originalHash)
          throw new InvalidDataException(
              "事件幂等键冲突：同一标识对应不同内容");
        return new IngestResult(
            IngestOutcome.DUPLICATE,
            ContractJson.Deserialize<DomainEvent>(reader.GetString(1)), []);
      }
    }

    IdentityEvidence? acceptedIdentity = null;
    // Identity events decide ownership themselves. All other events look up the binding already
    // recorded for their session and epoch.
    Ownership identityOwnership =
        input.EventType is EventType.IdentityObserved
            or EventType.IdentityBindingConfirmed
            ? ObserveIdentity(tx, input, out acceptedIdentity)
            : ResolveOwnership(tx, input);
    // For an accepted identity, the payload is replaced with the evidence as normalized by
    // ObserveIdentity, for example with the bound sequence range or a reused CharacterId.
    // originalJson still keeps what arrived.
    var effective = input with {
      Ownership = identityOwnership,
      Payload = acceptedIdentity is null
                    ? input.Payload
                    : ContractJson.Element(acceptedIdentity)
    };
    var effectiveJson = ContractJson.Serialize(effective);
    Execute(
        tx,
        "INSERT INTO observations(event_id,capture_id,game_session_id,epoch," +
        "source_sequence,event_type,original_hash,original_json,effective_" +
        "json,created_at) VALUES($id,$capture,$session,$epoch,$seq,$type,$" +
        "hash,$original,$json,$at)",
        ("$id", input.EventId.ToString()),
        ("$capture", input.CaptureId.ToString()),
        ("$session", input.GameSessionId.ToString()),
        ("$epoch",
         input.ConnectionEpochId?.ToString()),
        ("$seq", input.SourceSequence), ("$type", input.EventType.ToString()),
        ("$hash", originalHash), ("$original", originalJson),
        ("$json", effectiveJson), ("$at", Now()));
    // INSERT OR IGNORE lets a raw reference that is already recorded for this event pass without
    // error.
    foreach (var reference in effective.RawRefs) {
      Execute(tx,
              "INSERT OR IGNORE INTO raw_dependency_refs(event_id,chunk_id," +
              "reference_json) VALUES($event,$chunk,$json)",
              ("$event", effective.EventId.ToString()),
              ("$chunk", reference.ChunkId.ToString()),
              ("$json", ContractJson.Serialize(reference)));
    }

    if (effective.EventType == EventType.StreamClosed)
      ApplyStreamClosure(tx, effective);

    var outcome = IngestOutcome.RECORDED;
    if (effective.EventType == EventType.ResourceObserved) {
      // Only resource observations with a confirmed owner change resource state. Every other
      // ownership state parks the event for a later replay.
      if (identityOwnership.State == OwnershipState.CONFIRMED) {
        outcome = UpdateResource(tx, effective);
      } else {
        // The count check runs before the insert. Hitting the limit throws and rolls back the
        // whole ingest, including the observation row.
        ContractJson.Require(Convert.ToInt64(Scalar(
                                 tx, "SELECT COUNT(*) FROM pending_ownership")) <
                                 MaximumPending,
                             "PENDING_OWNERSHIP_LIMIT");
        Execute(
            tx,
            "INSERT INTO pending_ownership(event_id,game_session_id,epoch," +
            "reason) VALUES($id,$session,$epoch,$reason)",
            ("$id", effective.EventId.ToString()),
            ("$session", effective.GameSessionId.ToString()),
            ("$epoch",
             effective.ConnectionEpochId?.ToString()),
            ("$reason", identityOwnership.State.ToString()));
        outcome = identityOwnership.State == OwnershipState.CONFLICT
                      ? IngestOutcome.CONFLICT
                      : IngestOutcome.PENDING;
      }
    }

    // Task transitions are computed only in research mode. In product mode the list starts empty
    // and ProjectProductEvent handles the event further down.
    var transitions = ProductScope is null
                          ? ApplyToTasks(tx, effective, resolvedFromEventId)
                          : [];
    // An event is queued for sync only when the caller authorized it, the store is not
    // analysis-only, the event is not synthetic, and the owning character is confirmed.
    if (syncAuthorized && !_analysisOnly && !effective.Synthetic &&
        identityOwnership.State == OwnershipState.CONFIRMED) {
      Queue(tx,
            effective.EventId, "DOMAIN_EVENT",
            identityOwnership.CharacterId!.Value.ToString(), effectiveJson);
    }

    if (ProductScope is not null)
      ProjectProductEvent(tx, effective, resolvedFromEventId);
    // Only an identity event that has just confirmed a binding triggers the replay of pending
    // evidence. The epoch is non-null here because ObserveIdentity returns Pending without one.
    if (input.EventType is EventType.IdentityObserved
        or EventType.IdentityBindingConfirmed &&
        identityOwnership.State == OwnershipState.CONFIRMED) {
      var pending = new List<DomainEvent>();
      // Sorting by text length and then by value puts decimal sequences in numeric order, so "9"
      // comes before "10". At most 10000 pending rows are replayed per identity event.
      using (var command = Command(
                 tx,
                 "SELECT o.original_json FROM pending_ownership p JOIN " +
                     "observations o ON o.event_id=p.event_id WHERE p." +
                     "game_session_id=$session AND p.epoch=$epoch ORDER BY " +
                     "LENGTH(o.source_sequence),o.source_sequence LIMIT " +
                     "10000",
                 ("$session", input.GameSessionId.ToString()),
                 ("$epoch", input.ConnectionEpochId!.Value.ToString())))
      using (var reader = command.ExecuteReader()) {
        while (reader.Read())
          pending.Add(ContractJson.Deserialize<DomainEvent>(
              reader.GetString(0)));
      }
      foreach (var evidence in pending) {
        // In product mode, evidence from another capture, profile or profile version stays pending
        // for this identity.
        if (ProductScope is not null &&
            (evidence.CaptureId != input.CaptureId ||
             evidence.ProfileId != input.ProfileId ||
             evidence.ProfileVersion != input.ProfileVersion)) {
          continue;
        }
        // Each pending event is checked again against the binding just written. Events outside its
        // sequence range, or after a stream closure, stay pending.
        if (ResolveOwnership(tx, evidence).State !=
            OwnershipState.CONFIRMED)
          continue;
        // Deriving a new id from the evidence id and the identity event id keeps the replay from
        // hitting the duplicate check on the original row. The same pair always yields the same
        // id.
        var replay = evidence with {
          EventId = TaskEngine.StableId(evidence.EventId,
                                        "ownership:" + input.EventId),
          Ownership = identityOwnership,
          QualityFlags = [..evidence.QualityFlags
                           .Append("PENDING_RESOLVED")
                           .Distinct(StringComparer.Ordinal)],
          RawRefs =
              ProductScope is not null
                  ? [..evidence.RawRefs]
                  : [..evidence.RawRefs.Concat(input.RawRefs).Distinct()]
        };
        // A replay that would exceed 1024 raw refs or 32 quality flags is skipped and stays
        // pending instead of failing the ingest.
        if (replay.RawRefs.Length > 1024 ||
            replay.QualityFlags.Length > 32) {
          continue;
        }
        replay.Validate();
        // The replay is never an identity event, so this recursion goes only one level deep. It
        // takes the confirmed resource path and may queue the replay for sync.
        var replayed = IngestInside(tx, replay, syncAuthorized,
                                    evidence.EventId);
        transitions.AddRange(replayed.Transitions);
        Execute(tx,
                "INSERT INTO ownership_resolutions(original_event_id," +
                "resolved_event_id,identity_event_id) VALUES($original,$" +
                "resolved,$identity)",
                ("$original", evidence.EventId.ToString()),
                ("$resolved", replay.EventId.ToString()),
                ("$identity", input.EventId.ToString()));
        // The resolution is recorded and the pending row removed in the same transaction as the
        // replay.
        Execute(tx, "DELETE FROM pending_ownership WHERE event_id=$id",
                ("$id", evidence.EventId.ToString()));
      }
    }
    return new IngestResult(outcome, effective, transitions);
  }

  /// <summary>
  /// Returns Pending for evidence it cannot use yet, Conflict when the evidence disagrees with the
  /// epoch's binding, and Confirmed after storing the character and binding. It throws on malformed
  /// or contradictory evidence. acceptedIdentity is set only on the Confirmed path.
  /// </summary>
  private Ownership ObserveIdentity(SqliteTransaction tx, DomainEvent ev,
                                    out IdentityEvidence?
                                        acceptedIdentity) {
    acceptedIdentity = null;
    var value = JsonSerializer.Deserialize<IdentityEvidence>(
        ev.Payload,
        ContractJson.Options)
        ?? throw new InvalidDataException("身份观测缺失");
    ContractJson.U64(value.ValidFromSequence);
    if (value.ValidThroughSequence is not null) {
      ContractJson.Require(ContractJson.U64(value.ValidThroughSequence) >=
                               ContractJson.U64(value.ValidFromSequence),
                           "IDENTITY_SEQUENCE_RANGE");
    }

    // Evidence that is not clearly about the current player, with a confirmed session, a KR or TW
    // region, a known server and a connection epoch, is held as Pending rather than rejected.
    if (!value.IsCurrentPlayer || !value.SessionEvidenceConfirmed ||
        value.Region is not("KR" or "TW") || string.IsNullOrWhiteSpace(
                                                 value.Server) ||
        value.Server == "UNKNOWN" ||
        ev.ConnectionEpochId is null) {
      return Ownership.Pending;
    }

    // Raw refs that span more than one flow cannot be tied to a single stream, so the identity
    // waits.
    if (ev.RawRefs.Length != 0 && SingleRawFlow(ev) is null)
      return Ownership.Pending;
    ContractJson.Require(value.CharacterId != Guid.Empty &&
                             ContractJson.U64(value.ValidFromSequence) <=
                                 ContractJson.U64(ev.SourceSequence) &&
                             (value.ValidThroughSequence is null ||
                              ContractJson.U64(value.ValidThroughSequence) >=
                                  ContractJson.U64(ev.SourceSequence)),
                         "IDENTITY_EVIDENCE_RANGE");
    ContractJson.Text(value.DisplayName, "CHARACTER_NAME");
    ContractJson.Text(value.Server, "CHARACTER_SERVER");
    // In product mode, a stable game id already known for this region and server reuses that
    // character's id, so one in-game character keeps a single CharacterId.
    if (ProductScope is not null && value.StableGameId is not null) {
      var existingId = Scalar(tx,
                              "SELECT character_id FROM characters WHERE " +
                                  "region=$region AND server=$server AND " +
                                  "stable_game_id=$stable",
                              ("$region", value.Region),
                              ("$server", value.Server),
                              ("$stable", value.StableGameId)) as string;
      if (existingId is not null) {
        value = value with { CharacterId = Guid.Parse(existingId) };
      }
    }
    var boundBodyText =
        Scalar(tx,
               "SELECT body FROM epoch_bindings WHERE " +
               "game_session_id=$session AND epoch=$epoch",
               ("$session", ev.GameSessionId.ToString()),
               ("$epoch", ev.ConnectionEpochId.Value.ToString())) as string;
    // After stream closure only an unbound, bounded identity on the closing
    // flow that ends before the closure can still be accepted.
    var closureEvidence = FindStreamClosure(tx, ev);
    // Example: closure at sequence 100 with no binding yet. Identity evidence at sequence 90 on
    // the same flow with ValidThroughSequence 95 can still confirm. The same evidence with no
    // ValidThroughSequence stays Pending.
    if (closureEvidence is not null) {
      var closureSequence =
          ContractJson.U64(closureEvidence.SourceSequence);
      bool prefixAlreadyBelongsToConfirmedOwner =
          boundBodyText is null && SingleRawFlow(ev) is { } rawFlow &&
          rawFlow == SingleRawFlow(closureEvidence) &&
          value.ValidThroughSequence is not null &&
          ContractJson.U64(value.ValidThroughSequence) < closureSequence &&
          ContractJson.U64(ev.SourceSequence) < closureSequence;
      if (!prefixAlreadyBelongsToConfirmedOwner)
        return Ownership.Pending;
    }
    // Once an epoch is bound, the stored body decides. A bounded binding accepts no more
    // identities, and a binding whose character is outside this event's scope yields Pending.
    if (boundBodyText is not null) {
      var bound = ContractJson.Deserialize<IdentityEvidence>(
          boundBodyText);
      if (bound.ValidThroughSequence is not null)
        return Ownership.Pending;
      if (!HasScopedIdentity(tx, ev, bound.CharacterId))
        return Ownership.Pending;
      var boundState =
          Scalar(tx,
                 "SELECT state FROM epoch_bindings WHERE " +
                     "game_session_id=$session AND epoch=$epoch",
                 ("$session", ev.GameSessionId.ToString()),
                 ("$epoch", ev.ConnectionEpochId.Value.ToString())) as string;
      // Any difference in character, region, server or a non-null stable id marks both the epoch
      // binding and its resource state as CONFLICT. An epoch that is already conflicted stays that
      // way.
      if (boundState == "CONFLICT" ||
          bound.CharacterId != value.CharacterId ||
          bound.Region != value.Region ||
          bound.Server != value.Server ||
          (bound.StableGameId is not null &&
           value.StableGameId is not null &&
           bound.StableGameId != value.StableGameId)) {
        Execute(tx,
                "UPDATE epoch_bindings SET state='CONFLICT' WHERE game_" +
                    "session_id=$session AND epoch=$epoch",
                ("$session", ev.GameSessionId.ToString()),
                ("$epoch", ev.ConnectionEpochId!.Value.ToString()));
        Execute(
            tx,
            "UPDATE resource_state SET quality='CONFLICT' WHERE game_" +
                "session_id=$session AND epoch=$epoch",
            ("$session", ev.GameSessionId.ToString()),
            ("$epoch", ev.ConnectionEpochId!.Value.ToString()));
        return Ownership.Conflict;
      }
      // A matching identity takes the range of the existing binding, so the stored range never
      // moves once it is set.
      value = value with {
        ValidFromSequence = bound.ValidFromSequence,
        ValidThroughSequence = bound.ValidThroughSequence
      };
    }
    // The identity event itself must lie inside the range it asserts. For example, a range of 10
    // to 20 makes an event at sequence 25 Pending.
    var eventSequence = ContractJson.U64(ev.SourceSequence);
    if (eventSequence < ContractJson.U64(value.ValidFromSequence) ||
        (value.ValidThroughSequence is not null &&
         eventSequence >
             ContractJson.U64(value.ValidThroughSequence))) {
      return Ownership.Pending;
    }

    var knownText =
        Scalar(tx, "SELECT identity_json FROM characters WHERE character_id=$id",
               ("$id", value.CharacterId.ToString()))
        as string;
    // A known character id may not move to another region, server or stable id.
    if (knownText is not null) {
      var known = ContractJson.Deserialize<IdentityEvidence>(knownText);
      ContractJson.Require(known.Region == value.Region &&
                               known.Server == value.Server &&
                               known.StableGameId == value.StableGameId,
                           "CHARACTER_NAMESPACE_CONFLICT");
      // Without a stable game id, a character id is only trusted within the game session that
      // first recorded it.
      if (value.StableGameId is null) {
        ContractJson.Require(Scalar(tx,
                                    "SELECT first_game_session_id FROM " +
                                    "characters WHERE character_id=$id",
                                    ("$id", value.CharacterId.ToString())) as
                                     string == ev.GameSessionId.ToString(),
                             "UNCONFIRMED_ID_CROSS_SESSION");
      }
    }
    if (value.StableGameId is not null) {
      ContractJson.Text(value.StableGameId, "STABLE_GAME_ID");
      var stableOwner = Scalar(tx,
                               "SELECT character_id FROM characters WHERE " +
                                   "region=$region AND server=$server AND " +
                                   "stable_game_id=$stable",
                               ("$region", value.Region),
                               ("$server", value.Server),
                               ("$stable", value.StableGameId)) as
                            string;
      // A stable id that already belongs to another character throws instead of rebinding it.
      ContractJson.Require(stableOwner is null ||
                               stableOwner == value.CharacterId.ToString(),
                           "STABLE_CHARACTER_REQUIRES_EXISTING_UUID");
    }
    // On conflict only identity_json is refreshed. region, server, stable id and
    // first_game_session_id keep their first values.
    Execute(tx,
            "INSERT INTO characters(character_id,region,server,stable_game_" +
                "id,first_game_session_id,identity_json) VALUES($id,$region,$" +
                "server,$stable,$session,$json) ON CONFLICT(character_id) DO " +
                "UPDATE SET identity_json=excluded.identity_json",
            ("$id", value.CharacterId.ToString()),
            ("$region", value.Region), ("$server", value.Server),
            ("$stable", value.StableGameId),
            ("$session", ev.GameSessionId.ToString()),
            ("$json", ContractJson.Serialize(value)));
    // A new binding starts as CONFIRMED. On conflict only the body is replaced and the stored
    // state is left as it is.
    Execute(tx,
            "INSERT INTO epoch_bindings(game_session_id,epoch,state,body) " +
                "VALUES($session,$epoch,'CONFIRMED',$body) ON CONFLICT(game_" +
                "session_id,epoch) DO UPDATE SET body=excluded.body",
            ("$session", ev.GameSessionId.ToString()),
            ("$epoch", ev.ConnectionEpochId.Value.ToString()),
            ("$body", ContractJson.Serialize(value)));
    acceptedIdentity = value;
    return new Ownership(OwnershipState.CONFIRMED, value.CharacterId);
  }

  /// <summary>
  /// Works out ownership of a non-identity event from the binding of its session and epoch. It
  /// never writes.
  /// </summary>
  private Ownership ResolveOwnership(SqliteTransaction tx, DomainEvent ev) {
    // Binding lifecycle and closure events carry no character ownership.
    if (ev.EventType is EventType.BindingOpened or EventType.BindingAborted
        or EventType.StreamClosed)
      return Ownership.NotApplicable;
    if (ev.ConnectionEpochId is null)
      return Ownership.Pending;
    var sequence = ContractJson.U64(ev.SourceSequence);
    // After stream closure only events before the closure on the closing
    // flow can still be resolved.
    var closureEvidence = FindStreamClosure(tx, ev);
    // Example: closure at sequence 100 on flow F. An event at sequence 99 with all refs on F
    // resolves normally. An event at 100 or later, or one with mixed or no refs, stays Pending.
    if (closureEvidence is not null) {
      var closureSequence =
          ContractJson.U64(closureEvidence.SourceSequence);
      var stableFlow = SingleRawFlow(ev);
      bool prefixAlreadyBelongsToConfirmedOwner =
          sequence < closureSequence && stableFlow is not null &&
          stableFlow == SingleRawFlow(closureEvidence);
      if (!prefixAlreadyBelongsToConfirmedOwner)
        return Ownership.Pending;
    }
    using var binding =
        Command(tx,
                "SELECT state,body FROM epoch_bindings WHERE game_session_" +
                    "id=$session AND epoch=$epoch",
                ("$session", ev.GameSessionId.ToString()),
                ("$epoch", ev.ConnectionEpochId.Value.ToString()));
    using var reader = binding.ExecuteReader();
    if (!reader.Read())
      return Ownership.Pending;
    var state = reader.GetString(0);
    var identity = ContractJson.Deserialize<IdentityEvidence>(
        reader.GetString(1));
    // The scope check comes before the conflict check, so an out-of-scope event reports Pending
    // even on a conflicted epoch.
    if (!HasScopedIdentity(tx, ev, identity.CharacterId)) {
      return Ownership.Pending;
    }
    if (state == "CONFLICT")
      return Ownership.Conflict;
    if (sequence < ContractJson.U64(identity.ValidFromSequence) ||
        (identity.ValidThroughSequence is not null &&
         sequence >
             ContractJson.U64(identity.ValidThroughSequence)))
      return Ownership.Pending;
    // An event that already claims a different confirmed character than the binding is treated as
    // a conflict.
    if (ev.Ownership.State == OwnershipState.CONFIRMED &&
        ev.Ownership.CharacterId != identity.CharacterId)
      return Ownership.Conflict;
    return new Ownership(OwnershipState.CONFIRMED, identity.CharacterId);
  }

  /// <summary>
  /// Returns the flow shared by every raw ref. It returns null when there are no refs or when they
  /// differ, so refs on flows A and A give "A", while A and B give null.
  /// </summary>
  private static string? SingleRawFlow(DomainEvent ev) =>
      ev.RawRefs.Length == 0 ||
              !ev.RawRefs.All(reference => reference.FlowId ==
                                           ev.RawRefs[0].FlowId)
          ? null
          : ev.RawRefs[0].FlowId;
}
