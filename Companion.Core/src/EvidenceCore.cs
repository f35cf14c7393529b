/*
 * Declares evidence records that check their own shape in Validate by passing each condition, with
 * an error code, to ContractJson.Require and checking numeric text with ContractJson.U64.
 * ResourceObservation checks its raw wire fields first, then its pooled values against them, then
 * the rules for its resource kind.
 */
using System.Text.Json.Serialization;

namespace Companion.Core;

/// <summary>
/// The transport close time and its monotonic nanosecond count must be both present or both absent,
/// and the time must carry a zero UTC offset. Each one is left out of the JSON when it is null.
/// </summary>
public sealed record StreamClosedEvidence(Guid PhysicalEpochId,string Direction,string Reason,bool IncompleteTail,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? TransportClosedAtUtc=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? TransportClosedMonotonicNs=null){public void Validate(){ContractJson.Require(PhysicalEpochId!=Guid.Empty&&Direction is "CLIENT_TO_SERVER" or "SERVER_TO_CLIENT" or "UNKNOWN"&&Reason is "FIN" or "RST","STREAM_CLOSED_EVIDENCE");ContractJson.Require(TransportClosedAtUtc.HasValue==(TransportClosedMonotonicNs is not null)&&(TransportClosedAtUtc is null||TransportClosedAtUtc.Value.Offset==TimeSpan.Zero),"STREAM_CLOSE_TRANSPORT_TIME");if(TransportClosedMonotonicNs is not null)ContractJson.U64(TransportClosedMonotonicNs);}}
public sealed record WireField(int MaskBit,string Encoding,string RawValue);
/// <summary>
/// Each wire field sets its own mask bit, and a bit may appear only once. Bits 1 and 2 need U64_LE,
/// while bits 4 and 8 need VARINT. For example, fields with bits 4 and 8 give a mask of 12, so
/// RecordMask must be 12.
/// </summary>
public sealed record ResourceObservation(uint ResourceId,ResourceKind ResourceKind,ObservationKind ObservationKind,string? BaseValue,string? BonusValue,string? RemainingMs,QuotaKind? QuotaKind,string? SharedQuotaGroup,string? CycleId,WireField[] WireFields,int RecordMask,bool StructurallyValid){public void Validate(){ContractJson.Require(ResourceId>0 && StructurallyValid && RecordMask is>=0 and<=15 && Enum.IsDefined(ResourceKind) && Enum.IsDefined(ObservationKind),"RESOURCE_SHAPE");ContractJson.Require(WireFields is not null && WireFields.Length<=4,"WIRE_FIELDS");int mask=0;foreach(WireField field in WireFields??[]){if(field is null)throw new System.IO.InvalidDataException("资源原始字段不能为空。");ContractJson.Require(field.MaskBit is 1 or 2 or 4 or 8 && (mask&field.MaskBit)==0,"WIRE_MASK");ContractJson.Require(field.Encoding==(field.MaskBit<=2?"U64_LE":"VARINT"),"WIRE_ENCODING");ContractJson.U64(field.RawValue);mask|=field.MaskBit;}ContractJson.Require(mask==RecordMask,"WIRE_MASK_MISMATCH");if(BaseValue is not null)ContractJson.U64(BaseValue);if(BonusValue is not null)ContractJson.U64(BonusValue);if(RemainingMs is not null)ContractJson.U64(RemainingMs);
 // Pooled kinds must have base and bonus values equal to the raw values at bits 4 and 8. A missing
 // bit counts as "0", so a lone bit-4 field with "5" needs base "5" and bonus "0". TIME_BUDGET is
 // the reverse: it needs only RemainingMs.
 if(ResourceKind is ResourceKind.AETHER or ResourceKind.SHUGO_KEY||ResourceKind==ResourceKind.QUOTA){ContractJson.Require(BaseValue is not null&&BonusValue is not null&&RemainingMs is null,"RESOURCE_POOLS");ContractJson.Require(BaseValue==(WireFields.SingleOrDefault(x=>x.MaskBit==4)?.RawValue??"0")&&BonusValue==(WireFields.SingleOrDefault(x=>x.MaskBit==8)?.RawValue??"0"),"POOL_WIRE_MISMATCH");}if(ResourceKind==ResourceKind.AETHER)ContractJson.Require(ResourceId==60000001U&&QuotaKind is null,"AETHER_ID");if(ResourceKind==ResourceKind.SHUGO_KEY)ContractJson.Require(ResourceId==1&&QuotaKind is null&&SharedQuotaGroup is null&&CycleId is null,"SHUGO_KEY_ID");if(ResourceKind==ResourceKind.QUOTA){ContractJson.Require(QuotaKind is not null and not global::Companion.Core.QuotaKind.TIME_BUDGET,"QUOTA_KIND");ContractJson.Text(SharedQuotaGroup,"QUOTA_GROUP",2048);}if(ResourceKind==ResourceKind.TIME_BUDGET){ContractJson.Require(RemainingMs is not null&&BaseValue is null&&BonusValue is null&&QuotaKind==global::Companion.Core.QuotaKind.TIME_BUDGET,"TIME_BUDGET");}if(SharedQuotaGroup is not null)ContractJson.Text(SharedQuotaGroup,"QUOTA_GROUP",2048);if(CycleId is not null)ContractJson.Text(CycleId,"CYCLE_ID",2048);}}
