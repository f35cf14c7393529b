/*
 * Immutable records for a personal plan snapshot and the cloud receipts that carry it; each
 * ToString prints fixed text instead of field values. A device receipt validates in order: device
 * scope, UTC read time and non-null plan, then the plan itself, then character mappings against
 * the plan's priority order.
 */
using System.Globalization;

namespace Companion.Agent;

public sealed record PersonalPlanSnapshot(
    Guid PlanId,
    string Revision,
    int? AvailableMinutes,
    Guid[] PriorityCharacterIds,
    DateTimeOffset? UpdatedAtUtc,
    Guid? LastOperationId)
{
    public override string ToString() => "本人计划快照（内容已隐藏）";

    internal void Validate()
    {
        Guard.Id(PlanId);
        // Revision must be a canonical non-negative decimal: "+5" fails NumberStyles.None, and
        // "007" fails the round trip because it reformats as "7".
        Guard.Check(Revision is { Length: > 0 and <= 19 }
                    && long.TryParse(Revision, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedRevision)
                    && parsedRevision >= 0
                    && Revision == parsedRevision.ToString(CultureInfo.InvariantCulture),
            "计划修订无效");
        // Minutes are null or 0 to 1440; priority ids are non-empty and unique, at most 1000.
        Guard.Check(AvailableMinutes is not (< 0 or > 24 * 60)
                    && PriorityCharacterIds is { Length: <= 1000 }
                    && PriorityCharacterIds.All(id => id != Guid.Empty)
                    && PriorityCharacterIds.Distinct().Count() == PriorityCharacterIds.Length,
            "计划偏好内容无效");

        // Revision "0" is the unsaved state with no timestamp, operation or preferences; any later
        // revision needs a UTC timestamp and a non-empty operation id.
        var invariantStateValid = Revision == "0"
            ? UpdatedAtUtc is null && LastOperationId is null
              && AvailableMinutes is null && PriorityCharacterIds.Length == 0
            : UpdatedAtUtc is { Offset: var offset } && offset == TimeSpan.Zero
              && LastOperationId is { } operation && operation != Guid.Empty;
        Guard.Check(invariantStateValid, "计划保存状态无效");
    }
}

public sealed record CloudPlanReceipt(
    Guid DeviceId,
    DateTimeOffset ReadAtUtc,
    PersonalPlanSnapshot Plan)
{
    public override string ToString() => "已领取的云计划（内容已隐藏）";
}

public sealed record CloudPlanCharacterMapping(
    Guid ServerCharacterId,
    Guid LocalCharacterId);

public sealed record CloudPlanDeviceReceipt(
    Guid DeviceId,
    DateTimeOffset ReadAtUtc,
    PersonalPlanSnapshot Plan,
    CloudPlanCharacterMapping[] CharacterMappings)
{
    public override string ToString() => "已领取的设备云计划（内容已隐藏）";

    internal void Validate(Guid device)
    {
        Guard.Check(DeviceId == device && ReadAtUtc.Offset == TimeSpan.Zero && Plan is not null, "设备计划的范围或读取时间无效");
        Plan.Validate();
        Guard.Check(CharacterMappings is
                       { Length: <= 1000 }
                   && CharacterMappings.All(value => value is not null && value.ServerCharacterId != Guid.Empty
                                                     && value.LocalCharacterId != Guid.Empty),
            "计划角色对应无效");
        // Maps each server id to its priority position; Plan.Validate above has already rejected
        // duplicates, which would make ToDictionary throw.
        var serverOrder = Plan.PriorityCharacterIds.Select((id, index) => (id, index))
            .ToDictionary(value => value.id, value => value.index);
        var localIds = new HashSet<Guid>();
        var previous = -1;
        foreach (var mapping in CharacterMappings)
        {
            // Positions must strictly rise, and gaps are allowed: with priorities [A, B, C], A
            // then C passes, but B then A fails because 0 is not above 1.
            Guard.Check(serverOrder.TryGetValue(mapping.ServerCharacterId, out var current)
                        && current > previous
                        && localIds.Add(mapping.LocalCharacterId),
                "计划角色对应不唯一、顺序不符或不属于本次计划");
            previous = current;
        }
    }
}
