/*
 * Records one state change of a task run, with Validate rejecting bad identifiers, non-UTC times
 * and illegal moves.
 */
namespace Companion.Core;
public sealed record TaskTransition(Guid TransitionId,Guid TaskRunId,int Sequence,TaskState FromState,TaskState ToState,DateTimeOffset AtUtc,string MonotonicNs,string Reason,Guid[] EvidenceEventIds,TaskResult? Result){
 /// <summary>
 /// Only a move into SEALED carries a Result, which must be a defined value; any other move must
 /// have none.
 /// </summary>
 public void Validate(){ContractJson.Require(TransitionId!=Guid.Empty&&TaskRunId!=Guid.Empty&&Sequence>0&&EvidenceEventIds.Length<=1000,"TRANSITION_IDENTIFIERS"); ContractJson.U64(MonotonicNs); ContractJson.Text(Reason,"TRANSITION_REASON",2048); ContractJson.Require(AtUtc.Offset==TimeSpan.Zero&&IsLegal(FromState,ToState)&&(ToState==TaskState.SEALED?Result.HasValue&&Enum.IsDefined(Result.Value):!Result.HasValue),"TRANSITION_ILLEGAL");}
 /// <summary>
 /// Legal moves advance exactly one enum step (2 to 3, not 2 to 4) or go straight to SEALED from
 /// any unsealed state.
 /// </summary>
 public static bool IsLegal(TaskState from,TaskState to)=>Enum.IsDefined(from)&&Enum.IsDefined(to)&&from!=TaskState.SEALED&&(to==TaskState.SEALED||(int)to==(int)from+1);
}
