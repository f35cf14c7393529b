/*
 * Records one window's damage summary, the request that uploads it, and the cloud's receipt. The
 * request embeds the summary as JSON text with its SHA-256. Its Validate parses that text under a
 * 65,536-byte bound and validates the summary. It then checks that the summary's window and
 * revision match the request. A receipt is checked against the request it answers. Failures throw
 * InvalidDataException with a code.
 */
using System.Globalization;

namespace Companion.Core;

/// <summary>
/// One window's stored damage summary. Revision, duration and damage are canonical decimal text;
/// participants carry salted ids, never raw actor ids.
/// </summary>
public sealed record ReferenceDpsSummary(
    string SchemaVersion,
    Guid WindowId,
    Guid CaptureId,
    Guid GameSessionId,
    string Revision,
    string ParserVersion,
    string UpstreamCommit,
    string ProfileId,
    int ProfileVersion,
    DateTimeOffset WindowStartedAtUtc,
    DateTimeOffset ObservedAtUtc,
    string? DurationMs,
    bool Frozen,
    string[]? QualityFlags,
    ReferenceDpsParticipant[] Participants,
    string TotalDamage)
{
    public const string Version = "a2.reference-dps/1";

    /// <summary>A positive canonical decimal that fits a signed 64-bit integer.</summary>
    public static long Positive(string? value)
    {
        // U64 has already refused non-canonical text. The range check keeps the cast from
        // wrapping: "9223372036854775808" passes U64 but fails here, and so does "0".
        var parsed = ContractJson.U64(value);
        ContractJson.Require(parsed is > 0 and <= long.MaxValue, "REFERENCE_DPS_POSITIVE");
        return (long)parsed;
    }

    public void Validate()
    {
        // ObservedAtUtc may equal WindowStartedAtUtc; both must carry a zero offset.
        ContractJson.Require(SchemaVersion == Version && WindowId != Guid.Empty && CaptureId != Guid.Empty && GameSessionId != Guid.Empty
            && ProfileVersion > 0 && WindowStartedAtUtc.Offset == TimeSpan.Zero && ObservedAtUtc.Offset == TimeSpan.Zero
            && ObservedAtUtc >= WindowStartedAtUtc, "REFERENCE_DPS_SUMMARY");
        Positive(Revision);
        ContractJson.Text(ParserVersion, "REFERENCE_DPS_SUMMARY"); ContractJson.Text(UpstreamCommit, "REFERENCE_DPS_SUMMARY");
        ContractJson.Text(ProfileId, "REFERENCE_DPS_SUMMARY");
        // A null duration is allowed, and so is "0", unlike Revision.
        if (DurationMs is not null) ContractJson.Require(ContractJson.U64(DurationMs) <= long.MaxValue, "REFERENCE_DPS_DURATION");
        // Duplicates are found by ordinal comparison, so "a" and "A" are distinct flags.
        ContractJson.Require(QualityFlags is null || (QualityFlags.Length <= 32 && QualityFlags.Distinct(StringComparer.Ordinal).Count() == QualityFlags.Length), "REFERENCE_DPS_QUALITY");
        foreach (var flag in QualityFlags ?? []) ContractJson.Text(flag, "REFERENCE_DPS_QUALITY", 64);
        // At most 128 rows, each non-null with a non-empty id that no other row repeats.
        ContractJson.Require(Participants is { Length: <= 128 } && Participants.All(row => row is not null && row.ParticipantId != Guid.Empty)
            && Participants.Select(row => row.ParticipantId).Distinct().Count() == Participants.Length, "REFERENCE_DPS_PARTICIPANTS");
        // The sum is built with each damage and the running total kept at most 2^53, within the
        // range where a double holds integers exactly.
        ulong total = 0;
        foreach (var row in Participants)
        {
            var damage = ContractJson.U64(row.Damage);
            // The subtraction form tests the bound without overflowing: a total of 2^53-10 and a
            // damage of 11 fail, because 2^53-10 > 2^53-11.
            ContractJson.Require(damage <= (1UL << 53) && total <= (1UL << 53) - damage, "REFERENCE_DPS_DAMAGE");
            total += damage;
            // Identity is optional and is validated only when present.
            row.ObservedIdentity?.Validate();
        }
        // The declared total must equal the recomputed sum in invariant canonical text; with no
        // participants it must be "0".
        ContractJson.Require(TotalDamage == total.ToString(CultureInfo.InvariantCulture), "REFERENCE_DPS_TOTAL");
    }
}

/// <summary>The upload request of one summary revision, fixed when it is queued.</summary>
public sealed record ReferenceDpsSyncRequest(
    string SchemaVersion,
    Guid OperationId,
    string ConsentVersion,
    string Generation,
    Guid WindowId,
    string Revision,
    string SnapshotSha256,
    string SnapshotJson)
{
    public void Validate()
    {
        // The digest covers the exact UTF-8 bytes of the text, so equivalent JSON formatted
        // differently fails. The length limit here counts chars, while Deserialize below counts
        // bytes.
        ContractJson.Require(SchemaVersion == "a2.reference-dps-sync/1" && OperationId != Guid.Empty && WindowId != Guid.Empty
            && ConsentVersion == "product-statistics-v1" && SnapshotJson is { Length: > 0 and <= 65_536 }
            && SnapshotSha256 == ContractJson.Hash(SnapshotJson), "REFERENCE_DPS_SYNC_REQUEST");
        ReferenceDpsSummary.Positive(Generation);
        var summary = ContractJson.Deserialize<ReferenceDpsSummary>(SnapshotJson, 65_536);
        summary.Validate();
        // Only window and revision are tied to the request; other summary fields are not compared.
        ContractJson.Require(summary.WindowId == WindowId && summary.Revision == Revision, "REFERENCE_DPS_SYNC_REQUEST");
    }
}

/// <summary>A released request, with the exact JSON that the journal stored for it.</summary>
public sealed record ReferenceDpsDelivery(ReferenceDpsSyncRequest Request, string RequestJson);

/// <summary>The cloud's receipt: which operation, window and revision it holds, and the digest it kept.</summary>
public sealed record ReferenceDpsSyncReceipt(Guid OperationId, Guid WindowId, string Revision, string SnapshotSha256, string Outcome, DateTimeOffset ReceivedAtUtc)
{
    public void Validate(ReferenceDpsSyncRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Outcome must be APPLIED or DUPLICATE, and the receipt must echo the request's operation,
        // window, revision and digest exactly.
        ContractJson.Require(OperationId == request.OperationId && WindowId == request.WindowId && Revision == request.Revision
            && SnapshotSha256 == request.SnapshotSha256 && Outcome is "APPLIED" or "DUPLICATE" && ReceivedAtUtc.Offset == TimeSpan.Zero,
            "REFERENCE_DPS_RECEIPT");
    }
}

public sealed record ReferenceDpsJournalStatus(long Windows, long PendingDeliveries, long QuarantinedDeliveries, long QueuedCandidates, long PendingEndedCaptures);

/// <summary>
/// For example, Display(12, "TW") gives "伺服器 12". Any other region, compared by exact case, or a
/// non-positive id gives null.
/// </summary>
public static class TaiwanServers
{
    /// <summary>The server's number as its display label; only Taiwan servers are named.</summary>
    public static string? Display(int serverId, string region) =>
        region == "TW" && serverId > 0 ? "伺服器 " + serverId.ToString(CultureInfo.InvariantCulture) : null;
}
