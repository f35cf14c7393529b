/*
 * Defines the observation envelope and the ownership rule it carries. Validate checks identities,
 * canonical decimal text, UTC time, text fields, ownership, list bounds and raw references, and
 * requires the payload to be a JSON object. For ResourceObserved and StreamClosed events it also
 * parses and validates the typed payload through Read. Resource and StreamClosed can also be
 * called directly, and both refuse an event of another type. Each failed check throws
 * InvalidDataException with a code naming the group of fields.
 */
using System.Text.Json;

namespace Companion.Core;

/// <summary>One raw capture record that an observation was parsed from.</summary>
public sealed record RawRef(Guid ChunkId, string FlowId);

/// <summary>CharacterId is set exactly when the state is CONFIRMED.</summary>
public sealed record Ownership(OwnershipState State, Guid? CharacterId)
{
    /// <summary>
    /// These shared instances all carry a null CharacterId, as the rule requires for every state
    /// except CONFIRMED.
    /// </summary>
    public static Ownership Pending { get; } = new(OwnershipState.PENDING, null);
    public static Ownership Conflict { get; } = new(OwnershipState.CONFLICT, null);
    public static Ownership NotApplicable { get; } = new(OwnershipState.NOT_APPLICABLE, null);
}

/// <summary>
/// The observation envelope: provenance (capture, game session, connection epoch, source
/// sequence, parser and profile), ownership, quality and the event's own payload. Sequences and
/// monotonic nanoseconds are canonical decimal text.
/// </summary>
public sealed record DomainEvent(
    Guid EventId,
    EventType EventType,
    Guid CaptureId,
    Guid GameSessionId,
    Guid? ConnectionEpochId,
    string SourceSequence,
    string MonotonicNs,
    DateTimeOffset ObservedAtUtc,
    string ParserVersion,
    string ProfileId,
    int ProfileVersion,
    string UpstreamCommit,
    bool Synthetic,
    Ownership Ownership,
    string[] QualityFlags,
    RawRef[] RawRefs,
    JsonElement Payload)
{
    public void Validate()
    {
        // A null ConnectionEpochId passes, because null is not Guid.Empty. A present but empty one
        // fails. Enum.IsDefined refuses numeric values outside the declared names.
        ContractJson.Require(EventId != Guid.Empty && CaptureId != Guid.Empty && GameSessionId != Guid.Empty
            && ConnectionEpochId != Guid.Empty && Enum.IsDefined(EventType), "EVENT_IDENTITY");
        // Both values are parsed only to enforce canonical form, and the results are discarded;
        // for example, "007" throws "U64".
        ContractJson.U64(SourceSequence); ContractJson.U64(MonotonicNs);
        // Only a zero offset passes, so the same instant written with +08:00 is refused; default
        // (year 1) is refused too.
        ContractJson.Require(ObservedAtUtc.Offset == TimeSpan.Zero && ObservedAtUtc != default, "EVENT_TIME");
        ContractJson.Text(ParserVersion, "PARSER_VERSION"); ContractJson.Text(ProfileId, "PROFILE_ID");
        ContractJson.Text(UpstreamCommit, "UPSTREAM_COMMIT");
        ContractJson.Require(ProfileVersion > 0, "PROFILE_VERSION");
        // The equality binds both ways: CONFIRMED without a non-empty id fails, and so does
        // PENDING with an id.
        ContractJson.Require(Ownership is not null && Enum.IsDefined(Ownership.State)
            && (Ownership.State == OwnershipState.CONFIRMED) == (Ownership.CharacterId is { } id && id != Guid.Empty), "EVENT_OWNERSHIP");
        // The null and length checks come before the loops, so a null array throws
        // InvalidDataException here instead of failing in foreach.
        ContractJson.Require(QualityFlags is { Length: <= 32 } && RawRefs is { Length: <= 1024 }, "EVENT_LIMITS");
        foreach (var flag in QualityFlags) ContractJson.Text(flag, "QUALITY_FLAG", 64);
        foreach (var reference in RawRefs)
        {
            ContractJson.Require(reference is not null && reference.ChunkId != Guid.Empty, "RAW_REF");
            ContractJson.Text(reference.FlowId, "RAW_REF", 256);
        }
        // A default JsonElement has kind Undefined and fails here.
        ContractJson.Require(Payload.ValueKind == JsonValueKind.Object, "EVENT_PAYLOAD");
        // The typed results are discarded; other event types get no payload check beyond being an
        // object.
        if (EventType == EventType.ResourceObserved) Resource();
        if (EventType == EventType.StreamClosed) StreamClosed();
    }

    /// <summary>The validated resource of a ResourceObserved event.</summary>
    public ResourceObservation Resource() => Read<ResourceObservation>(EventType.ResourceObserved, x => x.Validate());

    /// <summary>The validated closure of a StreamClosed event.</summary>
    public StreamClosedEvidence StreamClosed() => Read<StreamClosedEvidence>(EventType.StreamClosed, x => x.Validate());

    private T Read<T>(EventType expected, Action<T> validate)
    {
        ContractJson.Require(EventType == expected, "EVENT_PAYLOAD_TYPE");
        // A malformed payload surfaces as JsonException, which is not converted to
        // InvalidDataException.
        var value = Payload.Deserialize<T>(ContractJson.Options) ?? throw new InvalidDataException("EVENT_PAYLOAD");
        validate(value);
        return value;
    }
}
