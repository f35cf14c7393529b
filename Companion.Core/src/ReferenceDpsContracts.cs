/*
 * Declares the record contracts for reference DPS input windows and their participants, and
 * validates a participant's observed identity under a single error code.
 */
using System.Text.Json.Serialization;

namespace Companion.Core;

public sealed record ReferenceDpsInput(
    Guid WindowId, Guid CaptureId, Guid GameSessionId, string ParserVersion, string UpstreamCommit, string ProfileId,
    int ProfileVersion, DateTimeOffset WindowStartedAtUtc, DateTimeOffset ObservedAtUtc, long? DurationMs, bool Frozen,
    string[] QualityFlags, ReferenceDpsInputParticipant[] Participants
);
public sealed record ReferenceDpsParticipant(
    Guid ParticipantId, string Damage, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReferenceDpsObservedIdentity? ObservedIdentity = null
);

public sealed record ReferenceDpsObservedIdentity(
    string Label, string Region, int? ServerId, string? ServerName, int? JobCode, string? JobName,
    bool IsSelf, bool IsParty
) {
    public void Validate() {
        Text(Label, 128); OptionalText(ServerName, 128); OptionalText(JobName, 64);
        // Region must be exactly "TW", a server id, if given, must be positive, and a job code, if
        // given, zero or more, so a JobCode of 0 passes while a ServerId of 0 fails.
        ContractJson.Require(Region == "TW" && ServerId is null or > 0 && JobCode is null or >= 0, "REFERENCE_DPS_OBSERVED_IDENTITY");
    }
    private static void OptionalText(string? value, int maximum) { if (value is not null) { Text(value, maximum); } }
    /// <summary>
    /// Beyond the shared text check, any control character such as a newline or tab rejects the
    /// value.
    /// </summary>
    private static void Text(string value, int maximum) { ContractJson.Text(value, "REFERENCE_DPS_OBSERVED_IDENTITY", maximum); ContractJson.Require(!value.Any(char.IsControl), "REFERENCE_DPS_OBSERVED_IDENTITY"); }
}
