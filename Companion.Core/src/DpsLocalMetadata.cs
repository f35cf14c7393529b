/*
 * Describes a locally produced DPS reference for one target and its participants, and checks it
 * against fixed contract limits. Validate checks scope, text, participants, summed damage and
 * serialized size, failing with a named code through ContractJson.Require. ValidateFor runs
 * Validate, then matches the rows to the ReferenceDpsInput they came from.
 */
using System.Text;
namespace Companion.Core;
public sealed record ReferenceDpsLocalParticipant(int ActorId,string Label,int?JobCode,string?JobName,int?ServerId,bool IsSelf,bool IsParty,ulong Damage,double?Dps);
public sealed record ReferenceDpsLocalMetadata(int Version,Guid ConnectionEpochId,int TargetId,int?TargetMobCode,string?TargetName,bool TargetDeathObserved,bool?IsKnownBoss,bool?IsDummy,string? EndReason,ReferenceDpsLocalParticipant[]?Participants,bool IsLocalReference=true){
 public const int CurrentVersion=1; public const int MaximumBytes=256*1024;
 /// <summary>
 /// The participant array is rebuilt so the copy does not share it; the row records inside are
 /// shared.
 /// </summary>
 public ReferenceDpsLocalMetadata Copy()=>this with{Participants=Participants?.ToArray()};
 /// <summary>
 /// Damage and the running total stay at or below 2^53, checked as total &lt;= 2^53 - Damage before
 /// adding so the sum cannot wrap. For example, one row of 2^53 passes, but any further nonzero row
 /// fails. A known boss needs a positive mob code and must not be a dummy.
 /// </summary>
 public void Validate(){ContractJson.Require(Version==CurrentVersion&&IsLocalReference&&ConnectionEpochId!=Guid.Empty&&TargetId>0&&TargetMobCode is null or>0&&(IsKnownBoss!=true||TargetMobCode is>0&&IsDummy!=true),"REFERENCE_DPS_LOCAL_SCOPE");Optional(TargetName,128);Text(EndReason,1024);ContractJson.Require(Participants is not null&&Participants.Length<=128&&Participants.All(row=>row is not null&&row.ActorId>0&&row.JobCode is null or>=0&&row.ServerId is null or>0&&row.Damage<=(1UL<<53)&&(row.Dps is null||(double.IsFinite(row.Dps.Value)&&row.Dps.Value>=0)))&&Participants.Select(row=>row.ActorId).Distinct().Count()==Participants.Length&&Participants.Count(row=>row.IsSelf)<=1,"REFERENCE_DPS_LOCAL_PARTICIPANTS");ulong total=0;foreach(var row in Participants!){Text(row.Label,128);Optional(row.JobName,64);ContractJson.Require(total<=(1UL<<53)-row.Damage,"REFERENCE_DPS_LOCAL_DAMAGE");total+=row.Damage;} ContractJson.Require(Encoding.UTF8.GetByteCount(ContractJson.Serialize(this))<=MaximumBytes,"REFERENCE_DPS_LOCAL_SIZE");}
 /// <summary>
 /// Lengths must match and each row needs an input actor with equal damage. Any DPS value requires
 /// a known input duration.
 /// </summary>
 internal void ValidateFor(ReferenceDpsInput input){Validate();ContractJson.Require(Participants!.Length==input.Participants.Length&&Participants.All(row=>input.Participants.Any(source=>source.ActorId==row.ActorId&&source.Damage==row.Damage)),"REFERENCE_DPS_LOCAL_INPUT_MISMATCH");ContractJson.Require(input.DurationMs is not null||Participants.All(row=>row.Dps is null),"REFERENCE_DPS_LOCAL_DURATION_UNKNOWN");}
 static void Optional(string? value,int maximum){if(value is not null)Text(value,maximum);}
 /// <summary>
 /// After ContractJson's length check, any control character rejects the text.
 /// </summary>
 static void Text(string?value,int maximum){ContractJson.Text(value,"REFERENCE_DPS_LOCAL_TEXT",maximum);ContractJson.Require(!value!.Any(char.IsControl),"REFERENCE_DPS_LOCAL_TEXT");}
}
public sealed record ReferenceDpsInputParticipant(int ActorId,ulong Damage);
