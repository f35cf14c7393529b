/*
 * Splits a combat hit snapshot into compressed chunks of up to 128 hits. Each chunk gets a request
 * header with the report identity, chunk offset, counts, byte sizes and a hash. Restore rebuilds a
 * chunk from a header and bytes by checking the size, the hash and the decoded body against that
 * header. ValidateBody applies the same header and per-hit rules when a chunk is created and when
 * it is restored. ValidateSnapshot checks the hit list against the report's per-skill totals and
 * its one-second timeline buckets.
 */
using System.Data;
using System.Globalization;

namespace Companion.Core;

/// <summary>Compressed hit-only chunks.</summary>
public sealed class ProductCombatHitPackage
{
    public const string SchemaVersion = "a2.combat-hit-chunk/1";
    public const int MaximumHitsPerChunk = 128;
    public const int MaximumUncompressedBytes = 2 * 1024 * 1024;
    public const int MaximumCompressedBytes = 2112 * 1024;
    /// <summary>
    /// Caps the running compressed and uncompressed totals across all chunks of one set, not the
    /// size of any single chunk.
    /// </summary>
    private const long MaximumSetBytes = 128L * 1024 * 1024;
    /// <summary>
    /// 7,200,000 ms is two hours; it bounds hit offsets and the report duration.
    /// </summary>
    private const long MaximumOffsetMilliseconds = 7_200_000;
    private const int MaximumHits = 200_000;
    private readonly byte[] _compressed;
    public ProductCombatHitInit Request { get; }
    private ProductCombatHitPackage(ProductCombatHitInit request, byte[] compressed) { Request = request; _compressed = compressed; }
    /// <summary>
    /// The collection spread builds a new array, so callers cannot change the stored bytes.
    /// </summary>
    public byte[] CopyCompressedBytes() => [.. _compressed];

    internal static IReadOnlyList<ProductCombatHitPackage> CreateChunks(CombatHitSnapshot snapshot, ProductCombatInit report,
        IReadOnlyDictionary<string,string> participantIds)
    {
        var output = new List<ProductCombatHitPackage>(); long compressedTotal = 0, uncompressedTotal = 0;
        // Math.Max makes an empty snapshot still produce one chunk with zero hits at offset 0. For
        // example, 300 hits give offsets 0, 128 and 256, and the last chunk holds 44 hits.
        for (int offset = 0; offset < Math.Max(1, snapshot.Hits.Length); offset += MaximumHitsPerChunk)
        {
            var hits = snapshot.Hits.Skip(offset).Take(MaximumHitsPerChunk).Select(hit => new ProductCombatHit(
                hit.OffsetMs, participantIds[hit.ParticipantId], hit.SkillId, hit.SkillGroupId, hit.Damage, hit.CountsAsHit, hit.IsCritical, hit.IsSummon)).ToArray();
            var body = new ProductCombatHitBody(SchemaVersion, report.OperationId, report.Generation, report.CaptureId, report.LocalCharacterId,
                report.EncounterId, report.Revision, report.Sha256, snapshot.Hits.Length, offset, hits);
            var compressed = ProductCombatPackage.Compress(body); compressedTotal += compressed.Bytes.Length; uncompressedTotal += compressed.Size;
            // The check runs on cumulative totals, so a set can fail partway through, at a later
            // chunk.
            ContractJson.Require(compressedTotal <= MaximumSetBytes && uncompressedTotal <= MaximumSetBytes, "PRODUCT_HIT_SET_SIZE");
            // The request id is built from the operation id and the offset formatted with the
            // invariant culture, so it does not vary with locale.
            var request = new ProductCombatHitInit(TaskEngine.StableId(report.OperationId, "hits:" + offset.ToString(CultureInfo.InvariantCulture)),
                report.OperationId, report.Generation, report.CaptureId, report.LocalCharacterId, report.EncounterId, report.Revision,
                report.Sha256, offset, hits.Length, snapshot.Hits.Length, compressed.Bytes.LongLength, compressed.Size, ProductCombatPackage.Hash(compressed.Bytes));
            // Applies the Restore-side checks to the freshly built body before the chunk is
            // accepted.
            request.Validate(); ValidateBody(body, request);
            output.Add(new ProductCombatHitPackage(request, compressed.Bytes));
        }
        return output.AsReadOnly();
    }

    public static ProductCombatHitPackage Restore(ProductCombatHitInit request, byte[] compressed)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(compressed); request.Validate();
        // The length is checked before copying or hashing.
        ContractJson.Require(compressed.Length == request.CompressedSize, "PRODUCT_HIT_SIZE");
        // Hashing and decoding the copy means later changes to the caller's array cannot affect
        // what is stored.
        var copy = compressed.ToArray(); ContractJson.Require(ProductCombatPackage.Hash(copy) == request.Sha256, "PRODUCT_HIT_HASH");
        ValidateBody(ProductCombatPackage.Decompress<ProductCombatHitBody>(copy, request.UncompressedSize), request);
        return new(request, copy);
    }

    private static void ValidateBody(ProductCombatHitBody body, ProductCombatHitInit request)
    {
        ContractJson.Require(body.SchemaVersion == SchemaVersion && body.ReportOperationId == request.ReportOperationId &&
            body.Generation == request.Generation && body.CaptureId == request.CaptureId && body.LocalCharacterId == request.LocalCharacterId &&
            body.EncounterId == request.EncounterId && body.Revision == request.Revision && body.ReportSha256 == request.ReportSha256 &&
            body.TotalCount == request.TotalCount && body.Offset == request.Offset && body.Hits is not null && body.Hits.Length == request.Count,
            "PRODUCT_HIT_HEADER");
        // Starting previous at -1 lets a first hit at offset 0 pass. The damage sum exists only to
        // detect overflow.
        long previous = -1; ulong damage = 0;
        foreach (var hit in body.Hits!)
        {
            // Offsets may repeat within a chunk but may not decrease. Participant ids must look
            // like "p007" with a value from 1 to MaximumParticipants, so "p000" fails.
            ContractJson.Require(hit is not null && hit.OffsetMs >= previous && hit.OffsetMs <= MaximumOffsetMilliseconds && hit.OffsetMs >= 0 &&
                hit.ParticipantId is { Length: 4 } && hit.ParticipantId[0] == 'p' && hit.ParticipantId.Skip(1).All(c => c is >= '0' and <= '9') &&
                int.Parse(hit.ParticipantId.AsSpan(1), CultureInfo.InvariantCulture) is >= 1 and <= CombatStatistics.MaximumParticipants,
                "PRODUCT_HIT_PRIVATE_IDENTITY");
            ContractJson.Text(hit.SkillId, "PRODUCT_HIT_SKILL", 256);
            if (hit.SkillGroupId is not null) ContractJson.Text(hit.SkillGroupId, "PRODUCT_HIT_SKILL_GROUP", 256);
            // IsCritical must be null for any hit that does not count as a hit.
            ContractJson.Require(hit.CountsAsHit || hit.IsCritical is null, "PRODUCT_HIT_CRITICAL");
            // The overflow test comes before the addition, so the sum never wraps.
            var parsed = ContractJson.U64(hit.Damage); ContractJson.Require(parsed <= ulong.MaxValue - damage, "PRODUCT_HIT_OVERFLOW"); damage += parsed;
            previous = hit.OffsetMs;
        }
    }

    internal static void ValidateSnapshot(CombatHitSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot.Report); snapshot.Report.Validate(); ContractJson.Require(snapshot.Hits is not null && snapshot.Hits.Length <= MaximumHits && snapshot.Report.DurationMs <= MaximumOffsetMilliseconds, "PRODUCT_HIT_LIMIT");
        // ToDictionary throws if a participant lists the same skill id twice.
        var skills = snapshot.Report.Participants.SelectMany(p => p.Skills.Select(s => (Key: (p.ParticipantId, s.SkillId), Skill: s))).ToDictionary(x => x.Key, x => x.Skill);
        var totals = new Dictionary<(string, string), (ulong Damage, ulong Hits, ulong Criticals, ulong Level)>();
        var buckets = new Dictionary<(string Participant, long Offset), ulong>(); var ids = new HashSet<Guid>();
        CombatHitDetail? previousHit = null; ulong totalDamage = 0;
        foreach (var hit in snapshot.Hits)
        {
            // Hits must be strictly ordered by offset, with the event id breaking ties.
            // HashSet.Add rejects repeated event ids.
            ContractJson.Require(hit is not null && hit.EventId != Guid.Empty && ids.Add(hit.EventId) && hit.OffsetMs >= 0 && hit.OffsetMs <= snapshot.Report.DurationMs && hit.ParticipantId is not null && hit.SkillId is not null && (previousHit is null || hit.OffsetMs > previousHit.OffsetMs || hit.OffsetMs == previousHit.OffsetMs && hit.EventId.CompareTo(previousHit.EventId) > 0), "PRODUCT_HIT_EVENT");
            ContractJson.Require(skills.TryGetValue((hit.ParticipantId, hit.SkillId), out var skill) && hit.SkillGroupId == skill.GroupId && (hit.CountsAsHit || hit.IsCritical is null), "PRODUCT_HIT_SKILL");
            var damage = ContractJson.U64(hit.Damage); ContractJson.Require(damage <= ulong.MaxValue - totalDamage, "PRODUCT_HIT_OVERFLOW"); totalDamage += damage;
            var key = (hit.ParticipantId, hit.SkillId); var old = totals.GetValueOrDefault(key);
            totals[key] = (old.Damage + damage, old.Hits + (hit.CountsAsHit ? 1UL : 0), old.Criticals + (hit.IsCritical == true ? 1UL : 0), old.Level + (hit.IsCritical is null ? 0UL : 1));
            // The offset is clamped to DurationMs - 1 so a hit at exactly the duration lands in
            // the last bucket. With a duration of 2500, a hit at 2500 becomes 2499 and then bucket
            // 2000. A zero duration builds no buckets.
            if (snapshot.Report.DurationMs > 0) { var b = (hit.ParticipantId, Math.Min(hit.OffsetMs, snapshot.Report.DurationMs - 1) / 1000 * 1000); buckets[b] = buckets.GetValueOrDefault(b) + damage; }
            previousHit = hit;
        }
        foreach (var row in skills) ContractJson.Require(totals.TryGetValue(row.Key, out var total) && total == (ContractJson.U64(row.Value.TotalDamage), ContractJson.U64(row.Value.HitCount), ContractJson.U64(row.Value.CriticalCount), ContractJson.U64(row.Value.CriticalDenominator)), "PRODUCT_HIT_SKILL_CONSERVATION");
        foreach (var bucket in snapshot.Report.Timeline)
        {
            // Only the last bucket may be narrower: with a duration of 2500, the bucket at 2000
            // must have a width of 500.
            ContractJson.Require(bucket.OffsetMs % 1000 == 0 && bucket.WidthMs == Math.Min(1000, snapshot.Report.DurationMs - bucket.OffsetMs), "PRODUCT_HIT_BUCKET_RANGE");
            // Remove yields 0 for a missing key, so a repeated timeline entry for the same key
            // gets 0 on its second pass.
            buckets.Remove((bucket.ParticipantId, bucket.OffsetMs), out var value);
            ContractJson.Require(value == ContractJson.U64(bucket.Damage), "PRODUCT_HIT_BUCKET_CONSERVATION");
        }
        // Any key left over is a participant second that had a hit but has no timeline entry.
        ContractJson.Require(buckets.Count == 0, "PRODUCT_HIT_BUCKET_CONSERVATION");
    }
}
