/*
 * Stores batches of combat snapshots as waiting candidates and later turns them, one at a time,
 * into staged combat records or quarantines them. The flow runs in three stages: capture writes
 * candidate rows plus a batch row and ordered member rows, promotion picks one waiting candidate,
 * and revocation stops every capture and quarantines pending work. Every method takes _gate and
 * then works inside one SQLite transaction, so reads and writes for a call commit together. A
 * batch key makes capture idempotent, and ReadCombatCandidateBatch rebuilds the earlier result
 * from the stored rows.
 */
using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Companion.Core;

public sealed partial class CompanionStore:IDisposable
{
 /// <summary>
 /// Validates the arguments, checks the capture authorization, then either replays a stored batch
 /// or stages each snapshot whose self character is accepted. Snapshots without one are only
 /// counted as unconfirmed.
 /// </summary>
 public ProductCombatCandidateBatchResult CaptureProductCombatCandidateBatch(string batchKey,Guid?captureId,Guid?consentId,
  IReadOnlyList<CombatHitSnapshot>snapshots,CancellationToken authorizationStopped=default){
  RequireProductStore();
  ArgumentNullException.ThrowIfNull(snapshots);
  authorizationStopped.ThrowIfCancellationRequested();
  // The key must be exactly 64 lowercase hex characters; uppercase digits fail.
  ContractJson.Require(batchKey is{Length:64}&&batchKey.All(c=>c is>='0'and<='9'or>='a'and<='f'),"PRODUCT_COMBAT_CANDIDATE_BATCH_KEY");
  // Capture and consent are both given or both null, and neither may be Guid.Empty. With no
  // capture the batch must be empty, so (null, null, []) is valid but (null, null, [x]) is not.
  ContractJson.Require(captureId!=Guid.Empty&&consentId!=Guid.Empty&&captureId.HasValue==consentId.HasValue&&snapshots.Count<=16&&(captureId.HasValue||snapshots.Count==0),
   "PRODUCT_COMBAT_CANDIDATE_BATCH_SCOPE");CombatHitSnapshot[]items=[.. snapshots];
  // The limits are checked again on the copied array, because the caller's list could change after
  // the first check. Each encounter may appear at most once, and all snapshots together may hold
  // at most 200000 hits.
  ContractJson.Require(items.Length<=16&&items.All(static item=>item is not null)&&
   items.Select(static item=>item.Report.EncounterId).Distinct().Count()==items.Length&&
   items.Sum(static item=>(long)item.Hits.Length)<=200000L,"PRODUCT_COMBAT_CANDIDATE_BATCH_LIMIT");
  lock(_gate){using SqliteTransaction tx=_db.BeginTransaction();ProductCaptureAuthorization?authorization=null;
   // The authorization must not be stopped, must be active and must match the current generation
   // floor exactly. A replay passes through these same checks before it returns.
   if(captureId is{} cid){var (capture,active)=ReadCombatCandidateAuthorization(tx,cid,consentId!.Value);authorization=capture;
    ContractJson.Require(!CombatCandidateCaptureStopped(tx,cid),"PRODUCT_COMBAT_CANDIDATE_AUTHORIZATION_STOPPED");
    ContractJson.Require(active,"PRODUCT_CAPTURE_INACTIVE");ContractJson.Require(capture.Generation==ProductGenerationFloor(tx),"PRODUCT_GENERATION_STALE");}
   var existing=ReadCombatCandidateBatch(tx,batchKey,captureId,consentId);
   // A batch key that was already stored under the same capture and consent returns its
   // recorded result unchanged, which makes a repeated call idempotent. Cancellation is still
   // honoured before the commit.
   if(existing is not null){authorizationStopped.ThrowIfCancellationRequested();tx.Commit();return existing;}
   // A key already used in product_combat_batches cannot be reused for a candidate batch.
   ContractJson.Require(Scalar(tx,"SELECT 1 FROM product_combat_batches WHERE batch_key=$key",("$key",batchKey))is null,"PRODUCT_COMBAT_BATCH_KIND_CONFLICT");
   List<Guid>staged=[];int unconfirmed=0;
   for(int index=0;index<items.Length;index++){authorizationStopped.ThrowIfCancellationRequested();var snapshot=items[index];
    ProductCombatHitPackage.ValidateSnapshot(snapshot);string reportJson=ContractJson.Serialize(snapshot.Report);
    ContractJson.Require(!snapshot.Report.Synthetic&&Encoding.UTF8.GetByteCount(reportJson)<=MaximumCombatSourceBytes,"PRODUCT_COMBAT_SOURCE_LIMIT");
    // SingleOrDefault throws if more than one participant is marked self. A missing self
    // participant, or one with a null or empty character, is counted as unconfirmed and skipped
    // rather than rejected.
    Guid?reported=snapshot.Report.Participants.SingleOrDefault(static value=>value.IsSelf)?.CharacterId;if(reported is not{}embedded||embedded==Guid.Empty){unconfirmed++;continue;}
    Guid?accepted=AcceptedCombatCharacter(tx,captureId!.Value,snapshot.Report.Context.SceneEpochId,embedded,snapshot.Report.ProfileId);
    if(accepted is null){unconfirmed++;continue;}
    // The revision must be above the invalidation floor: with a floor of 4, revision 5 passes and
    // revision 4 throws.
    ContractJson.Require(snapshot.Report.Revision>ProductCombatInvalidationFloor(tx,captureId.Value,snapshot.Report.EncounterId,authorization!.Generation),
     "PRODUCT_COMBAT_IDENTITY_INVALIDATED");Guid candidateId=CombatCandidateId(captureId.Value,snapshot.Report.EncounterId,snapshot.Report.Revision);
    // The candidate id depends only on capture, encounter and revision, so resubmitting the same
    // revision maps to the same row. The proof is the serialized authorization, compared as text
    // later.
    string sourceHash=CombatHitSourceHash(snapshot);string proof=ContractJson.Serialize(authorization);bool stagedCandidate=false;
    using(SqliteCommand command=Command(tx,
     "SELECT p.source_hash,h.source_hash,LENGTH(CAST(p.request_json AS BLOB)),p.request_json FROM product_combats p\n"+
     "LEFT JOIN product_combat_hit_sets h ON h.report_operation_id=p.operation_id\nWHERE p.capture_id=$capture AND p.encounter_id=$encounter AND p.revision=$revision",
     ("$capture",captureId.Value.ToString("D")),("$encounter",snapshot.Report.EncounterId.ToString("D")),("$revision",snapshot.Report.Revision)))
    using(var reader=command.ExecuteReader())if(reader.Read()){
     // A combat that already exists at this exact revision must carry the same report hash, a hit
     // set with the same source hash and bounded metadata. Its stored request must then point back
     // to this candidate id, generation and accepted character.
     ContractJson.Require(reader.GetString(0)==ContractJson.Hash(reportJson)&&!reader.IsDBNull(1)&&reader.GetString(1)==sourceHash&&reader.GetInt64(2)<=MaximumCombatMetadataBytes,
      "PRODUCT_COMBAT_CANDIDATE_REVISION_CONFLICT");var init=ContractJson.Deserialize<ProductCombatInit>(reader.GetString(3),MaximumCombatMetadataBytes);init.Validate();
     ContractJson.Require(init.OperationId==candidateId&&init.CaptureId==captureId.Value&&init.EncounterId==snapshot.Report.EncounterId&&init.Revision==snapshot.Report.Revision&&
      init.Generation==authorization!.Generation&&init.LocalCharacterId==accepted.Value,"PRODUCT_COMBAT_CANDIDATE_PARENT_SCOPE");stagedCandidate=true;
    }
    // An existing candidate row with the same id is accepted only if hash, proof and character all
    // match. It is listed in the batch again without a second insert.
    using(SqliteCommand existingCandidate=Command(tx,"SELECT source_hash,authorization_json,accepted_character_id FROM product_combat_candidates WHERE candidate_id=$id",("$id",candidateId.ToString("D")))){
     using(var reader=existingCandidate.ExecuteReader())if(reader.Read()){
      ContractJson.Require(reader.GetString(0)==sourceHash&&reader.GetString(1)==proof&&reader.GetString(2)==accepted.Value.ToString("D"),"PRODUCT_COMBAT_CANDIDATE_REVISION_CONFLICT");
      staged.Add(candidateId);continue;
     }
    }
    // New revisions must be above every revision known for the encounter in either table. If the
    // highest stored is 5, revision 6 passes and 5 throws. This check is skipped when the matching
    // combat row was verified above, since that row would itself equal the revision.
    if(!stagedCandidate){object? current=Scalar(tx,"SELECT MAX(revision) FROM (\n    SELECT revision FROM product_combats WHERE capture_id=$capture AND encounter_id=$encounter\n"+
      "    UNION ALL SELECT revision FROM product_combat_candidates WHERE capture_id=$capture AND encounter_id=$encounter)",
     ("$capture",captureId.Value.ToString("D")),("$encounter",snapshot.Report.EncounterId.ToString("D")));
     ContractJson.Require(current is null||snapshot.Report.Revision>Convert.ToInt32(current),"PRODUCT_COMBAT_REVISION_STALE");}
    // The encoder's source hash must equal the one computed earlier, tying the stored body to the
    // checked snapshot.
    var package=EncodeCombatCandidate(snapshot,authorizationStopped);ContractJson.Require(package.SourceHash==sourceHash,"PRODUCT_COMBAT_CANDIDATE_CHANGED");
    Execute(tx,"INSERT INTO product_combat_candidates(candidate_id,capture_id,consent_id,generation,encounter_id,revision,\n"
      +"    accepted_character_id,authorization_json,source_hash,compressed_sha256,uncompressed_size,compressed_size,\n"
      +"    hit_count,compressed,state)\n"+
      "VALUES($id,$capture,$consent,$generation,$encounter,$revision,$character,$proof,$source,$sha,$plain,$size,$hits,$bytes,'WAITING')",
     ("$id",candidateId.ToString("D")),("$capture",captureId.Value.ToString("D")),("$consent",consentId!.Value.ToString("D")),("$generation",authorization!.Generation),
     ("$encounter",snapshot.Report.EncounterId.ToString("D")),("$revision",snapshot.Report.Revision),("$character",accepted.Value.ToString("D")),("$proof",proof),
     ("$source",sourceHash),("$sha",ProductCombatPackage.Hash(package.Body)),("$plain",package.Uncompressed),("$size",package.Body.Length),("$hits",snapshot.Hits.Length),("$bytes",package.Body));
    staged.Add(candidateId);}
   // The batch row is written even for an empty, capture-less batch, and it records the
   // unconfirmed count so that a replay can return the same numbers.
   Execute(tx,"INSERT INTO product_combat_candidate_batches(batch_key,capture_id,consent_id,candidate_count,unconfirmed_count)\n"+
     "VALUES($key,$capture,$consent,$count,$unconfirmed)",("$key",batchKey),("$capture",captureId?.ToString("D")),("$consent",consentId?.ToString("D")),("$count",staged.Count),("$unconfirmed",unconfirmed));
   // Members are stored with positions 0 to count-1 in staging order; ReadCombatCandidateBatch
   // checks this range on replay.
   for(int i=0;i<staged.Count;i++)Execute(tx,"INSERT INTO product_combat_candidate_members(batch_key,position,candidate_id) VALUES($key,$position,$id)",
     ("$key",batchKey),("$position",i),("$id",staged[i].ToString("D")));
   // The third result value is false here and true on the replay path.
   CheckProductRetention(tx);authorizationStopped.ThrowIfCancellationRequested();tx.Commit();return new(staged.Count,unconfirmed,false);
  }
 }
 /// <summary>
 /// Handles at most one candidate per call. It returns true when a candidate was staged or
 /// quarantined, and false when there was nothing to do.
 /// </summary>
 public bool PromoteNextProductCombatCandidate(CancellationToken authorizationStopped=default){RequireProductStore();
  authorizationStopped.ThrowIfCancellationRequested();
  // This probe runs outside a transaction as a cheap early exit. The query below then takes the
  // lowest-rowid waiting candidate that either must be quarantined or has no PENDING combat at an
  // earlier revision of its encounter. Candidates still waiting on an earlier pending revision are
  // passed over.
  lock(_gate){if(ProductCombatSendingStopped||Scalar(null,"SELECT 1 FROM product_combat_candidates WHERE state='WAITING' LIMIT 1")is null)return false;
   using SqliteTransaction tx=_db.BeginTransaction();var candidateId=Scalar(tx,
    "SELECT c.candidate_id FROM product_combat_candidates c WHERE c.state='WAITING' AND (\n"+
    "    c.generation!=(SELECT generation_floor FROM product_combat_storage WHERE singleton=1)\n"+
    "    OR EXISTS(SELECT 1 FROM product_combat_candidate_stops s WHERE s.capture_id=c.capture_id)\n"+
    "    OR NOT (NOT EXISTS(SELECT 1 FROM product_combat_invalidations i WHERE i.capture_id=c.capture_id AND i.encounter_id=c.encounter_id\n"+
    "    AND i.generation=c.generation AND i.through_revision>=c.revision))\n"+
    "    OR NOT EXISTS(SELECT 1 FROM product_combats p WHERE p.capture_id=c.capture_id AND p.encounter_id=c.encounter_id\n"+
    "        AND p.revision<c.revision AND p.state='PENDING')) ORDER BY c.rowid LIMIT 1") as string;
   // Committing the empty transaction still honours cancellation first.
   if(candidateId is null){authorizationStopped.ThrowIfCancellationRequested();tx.Commit();return false;}
   var candidate=ReadCombatCandidate(tx,candidateId);
   // The stored authorization must equal the current one for the same capture and consent,
   // otherwise the call throws.
   ContractJson.Require(ReadCombatCandidateAuthorization(tx,candidate.Authorization.CaptureId,candidate.Authorization.ConsentId).Scope==candidate.Authorization,
    "PRODUCT_COMBAT_CANDIDATE_AUTHORIZATION_CHANGED");
   // A candidate generation above the floor throws. One below it, for example 7 against 8, passes
   // here and is blocked on the next line as changed.
   var currentGeneration=ProductGenerationFloor(tx);ContractJson.Require(currentGeneration is not null&&ContractJson.U64(candidate.Authorization.Generation)<=ContractJson.U64(currentGeneration),"PRODUCT_COMBAT_CANDIDATE_GENERATION_UNCONFIRMED");
   // Reasons are chosen in order: a stopped capture, then a changed generation, then an
   // invalidated revision.
   string? blocked=CombatCandidateCaptureStopped(tx,candidate.Authorization.CaptureId)?"STATISTICS_AUTHORIZATION_STOPPED":candidate.Authorization.Generation!=currentGeneration?"PRODUCT_GENERATION_CHANGED":candidate.Snapshot.Report.Revision<=ProductCombatInvalidationFloor(tx,candidate.Authorization.CaptureId,candidate.Snapshot.Report.EncounterId,candidate.Authorization.Generation)?"PRODUCT_COMBAT_IDENTITY_INVALIDATED":null;
   var report=candidate.Snapshot.Report;
   // The self character is looked up again; if acceptance now maps to a different character, the
   // candidate is blocked.
   if(blocked is null){var participant=report.Participants.Single(static value=>value.IsSelf);
    var currentCharacter=AcceptedCombatCharacter(tx,candidate.Authorization.CaptureId,report.Context.SceneEpochId,participant.CharacterId!.Value,report.ProfileId);
    if(currentCharacter!=candidate.AcceptedCharacter)blocked="PRODUCT_COMBAT_CHARACTER_CHANGED";
   }
   // The candidate is stale when a combat at the same or a later revision exists that is not the
   // candidate's own operation.
   if(blocked is null&&Scalar(tx,"SELECT 1 FROM product_combats WHERE operation_id=$id",("$id",candidateId))is null&&
    Scalar(tx,"SELECT 1 FROM product_combats WHERE capture_id=$capture AND encounter_id=$encounter AND revision>=$revision LIMIT 1",
     ("$capture",candidate.Authorization.CaptureId.ToString("D")),("$encounter",report.EncounterId.ToString("D")),("$revision",report.Revision))!=null)
    blocked="PRODUCT_COMBAT_CANDIDATE_STALE";authorizationStopped.ThrowIfCancellationRequested();
   // A quarantined candidate also commits and counts as progress.
   if(blocked is not null)QuarantineCombatCandidate(tx,candidateId,blocked);else{
    var promoted=StageProductCombatInTransaction(tx,report,candidate.Snapshot,candidate.Authorization,authorizationStopped,out _);
    // Staging must produce the candidate's own operation id and character, so the candidate and
    // combat rows stay linked.
    ContractJson.Require(promoted?.OperationId.ToString("D")==candidateId&&promoted.LocalCharacterId==candidate.AcceptedCharacter,"PRODUCT_COMBAT_CANDIDATE_PROMOTION_MISMATCH");
    Execute(tx,"UPDATE product_combat_candidates SET state='STAGED',reason=NULL WHERE candidate_id=$id AND state='WAITING'",("$id",candidateId));
    CheckProductRetention(tx);}
   authorizationStopped.ThrowIfCancellationRequested();tx.Commit();return true;
  }
 }
 /// <summary>
 /// Stops all captures and quarantines waiting and staged candidates, pending combats, their hits
 /// and their hit deliveries in one transaction.
 /// </summary>
 public void RevokeProductCombatCandidates(){RequireProductStore();lock(_gate){
  // The flag is cleared only after the commit, so an exception leaves it set.
  _combatCandidateRevocationPending=true;
  using(SqliteTransaction tx=_db.BeginTransaction()){
   // Every capture gets a stop row first; the statements after it select through that table.
   Execute(tx,"INSERT OR IGNORE INTO product_combat_candidate_stops(capture_id,consent_id)\nSELECT capture_id,consent_id FROM product_captures;\n"+
    "UPDATE product_captures SET active=0 WHERE active=1 AND capture_id IN (SELECT capture_id FROM product_combat_candidate_stops);\n"+
    "UPDATE product_combat_candidates SET state='QUARANTINED',reason='STATISTICS_AUTHORIZATION_STOPPED' WHERE state IN ('WAITING','STAGED');\n"+
    "UPDATE product_combats SET state='QUARANTINED',last_reason='STATISTICS_AUTHORIZATION_STOPPED'\n"+
    "WHERE state='PENDING' AND capture_id IN (SELECT capture_id FROM product_combat_candidate_stops);\n"+
    "UPDATE product_combat_hits SET state='QUARANTINED',last_reason='STATISTICS_AUTHORIZATION_STOPPED'\n"+
    "WHERE state='PENDING' AND report_operation_id IN (SELECT operation_id FROM product_combats\n    WHERE capture_id IN (SELECT capture_id FROM product_combat_candidate_stops));\n"+
    "UPDATE product_combat_hit_delivery SET state='QUARANTINED',last_reason='STATISTICS_AUTHORIZATION_STOPPED'\n"+
    "WHERE state='PENDING' AND report_operation_id IN (SELECT operation_id FROM product_combats\n    WHERE capture_id IN (SELECT capture_id FROM product_combat_candidate_stops));");
   tx.Commit();_combatCandidateRevocationPending=false;}
 }}
 /// <summary>
 /// Returns counts per candidate state. States with no rows are absent, not zero.
 /// </summary>
 public IReadOnlyDictionary<string,long>ProductCombatCandidateQueueStatus(){RequireProductStore();lock(_gate){using SqliteCommand command=Command(null,"SELECT state,COUNT(*) FROM product_combat_candidates GROUP BY state");using var reader=command.ExecuteReader();
  Dictionary<string,long>counts=[];while(reader.Read())counts.Add(reader.GetString(0),reader.GetInt64(1));return counts;}}
 /// <summary>
 /// Returns null for an unknown key. Otherwise it checks the stored row against its own limits and
 /// the caller's scope, then checks the member rows, before returning the recorded counts.
 /// </summary>
 ProductCombatCandidateBatchResult?ReadCombatCandidateBatch(SqliteTransaction tx,string key,Guid?expectedCapture,Guid?expectedConsent){Guid? capture=null;Guid? consent=null;int candidates,unconfirmed;
  using(var command=Command(tx,"SELECT capture_id,consent_id,candidate_count,unconfirmed_count FROM product_combat_candidate_batches WHERE batch_key=$key",("$key",key)))
  using(var reader=command.ExecuteReader()){if(!reader.Read())return null;capture=reader.IsDBNull(0)?null:Guid.Parse(reader.GetString(0));consent=reader.IsDBNull(1)?null:Guid.Parse(reader.GetString(1));
   candidates=reader.GetInt32(2);unconfirmed=reader.GetInt32(3);
   // The stored counts get the same bounds as capture: each from 0 to 16, together at most 16, and
   // zero when no capture is stored.
   ContractJson.Require(capture!=Guid.Empty&&consent!=Guid.Empty&&capture.HasValue==consent.HasValue&&candidates>=0&&candidates<=16&&
    unconfirmed>=0&&unconfirmed<=16&&candidates+unconfirmed<=16&&(capture.HasValue||candidates+unconfirmed==0),"PRODUCT_COMBAT_CANDIDATE_BATCH_STORED_SCOPE");
   // A key replays only for the capture and consent that stored it.
   ContractJson.Require(capture==expectedCapture&&consent==expectedConsent,"PRODUCT_COMBAT_CANDIDATE_BATCH_SCOPE");}
   // The result is discarded; the call is made so that a replay still goes through the
   // authorization lookup.
   if(capture is{} captureId)ReadCombatCandidateAuthorization(tx,captureId,consent!.Value);
   // For 3 candidates the query must report 3 members, positions 0 to 2, all joined to candidates
   // of the same capture and consent. With no candidates SUM is NULL, which is why that case skips
   // reading the fourth column.
   using(var command=Command(tx,"SELECT COUNT(*),COALESCE(MIN(m.position),-1),COALESCE(MAX(m.position),-1),\n    SUM(CASE WHEN c.candidate_id IS NOT NULL AND c.capture_id=$capture AND c.consent_id=$consent THEN 1 ELSE 0 END)\n"+
     "FROM product_combat_candidate_members m LEFT JOIN product_combat_candidates c ON c.candidate_id=m.candidate_id WHERE m.batch_key=$key",
    ("$key",key),("$capture",capture?.ToString("D")),("$consent",consent?.ToString("D"))))
   using(var reader=command.ExecuteReader())ContractJson.Require(reader.Read()&&reader.GetInt64(0)==candidates&&
    reader.GetInt64(1)==(candidates==0?-1:0)&&reader.GetInt64(2)==candidates-1&&(candidates==0||reader.GetInt64(3)==candidates),"PRODUCT_COMBAT_CANDIDATE_BATCH_MEMBERS");
   // The result reports the stored counts with the flag set to true.
   return new ProductCombatCandidateBatchResult(candidates,unconfirmed,true);}
}
