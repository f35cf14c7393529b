/*
 * End-to-end tests of product synchronization against the in-process cloud. Each test seeds a
 * local store with one consented capture, then runs either the whole program or a
 * ProductSyncRunner until a queue reaches some state. It then checks the local queue counts and
 * the cloud's tallies. Capture lays down an identity, an Aether reading and a combat report whose
 * self participant is the identified character. The tests cover inline and object-store delivery,
 * batch key replay, ownership withdrawal, a rejected item, a newer cloud generation and withdrawn
 * consent.
 */
using Companion.Agent;
using Companion.Core;

namespace Companion.Tests;

[Collection("Console")]
public sealed class ProductSyncTests
{
    /// <summary>
    /// A product capture with an identity, an Aether observation and a combat report with its hits,
    /// fought by the identified character.
    /// </summary>
    private sealed class Capture
    {
        /// <summary>
        /// The clock sits ten minutes in the past, so the seeded events come before the fight,
        /// which Fight places five minutes ago.
        /// </summary>
        public readonly Events Events = new(new TestClock { UtcNow = DateTimeOffset.UtcNow.AddMinutes(-10).ToUniversalTime() });
        public readonly Guid Consent = Guid.NewGuid(), Epoch = Guid.NewGuid(), Character = Guid.NewGuid();
        public DomainEvent Aether = null!;
        public CombatReport Report = null!;

        /// <summary>The report is staged at once, or as a candidate that the runner promotes.</summary>
        public Capture Seed(CompanionStore store, int hits = 3, bool candidate = false)
        {
            // Opens the capture under its consent first; every later ingest and stage call names
            // the same capture and consent.
            store.BeginProductCapture(new ProductCaptureAuthorization(Events.Capture, Consent, "1"));
            store.IngestProduct(Events.Identity(Epoch, Character, 1), Consent);
            store.IngestProduct(Aether = Events.Aether(Epoch, 2, 700, 30), Consent);
            var fight = Fight(hits);
            Report = fight.Report;
            // A candidate batch is keyed by a hash of the encounter id and must yield exactly one
            // candidate; otherwise the report is staged directly.
            if (candidate) Assert.Equal(1, store.CaptureProductCombatCandidateBatch(ContractJson.Hash(Report.EncounterId.ToString()), Events.Capture, Consent, [fight]).CandidateCount);
            else Assert.NotNull(store.StageProductCombat(fight, Events.Capture, Consent));
            return this;
        }

        public CombatHitSnapshot Fight(int hits)
        {
            var start = DateTimeOffset.UtcNow.AddMinutes(-5).ToUniversalTime();
            var combat = new CombatStatistics(new CombatEncounterStart(Guid.NewGuid(), start, new CombatContext("dungeon-1", "boss-1", "normal", Epoch),
                true, true, false, "parser-1", "profile-1", false));
            var who = new CombatAttribution(Guid.NewGuid(), "self", true, Character, "角色甲", "job-1");
            // Self hits land every 10 ms with 100 damage each, and one ally hit is added, so each
            // report has two participants.
            for (var i = 0; i < hits; i++) combat.ObserveDamage(new(Guid.NewGuid(), i * 10, "actor-1", "skill-1", "group-1", 100, true, false, false, who));
            combat.ObserveDamage(new(Guid.NewGuid(), 5, "actor-2", "skill-2", "group-2", 50, true, false, false, new(Guid.NewGuid(), "ally", false, Guid.NewGuid(), "队友", "job-2")));
            return combat.BuildSnapshot(new CombatEncounterEnd(start.AddSeconds(2), true, true, "KILL", true));
        }
    }

    private static CompanionStore Open(string state, DeviceToken token) => ProductSyncRunner.OpenStore(state, Devices.Api, token.DeviceId);

    private static async Task Run(CloudHost cloud, CompanionStore store, AgentClient agent, Func<bool> until, bool consent = true)
    {
        using var objects = new CosObjectTransfer(["localhost"], new SystemClock(), cloud.Handler);
        using var stop = new CancellationTokenSource();
        await using var runner = new ProductSyncRunner(store, agent, _ => Task.FromResult(consent), objects);
        var run = runner.RunAsync(stop.Token);
        // Also stops waiting if the runner ends on its own, so a runner that stops early does not
        // hold the test until the 20 s limit.
        await Devices.Until(() => run.IsCompleted || until());
        stop.Cancel(); await run;
    }

    [Fact]
    public async Task ResourcesReportAndHitsReachTheCloudInlineAndTheirReceiptsComeBack()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token(); var state = Devices.State();
        using (var store = Open(state, token)) new Capture().Seed(store, hits: 130);
        // Every round with work is followed at once by the next; the runner reports that nothing
        // is due only once all of it is done.
        await Devices.SynchronizeUntil(cloud, state, token, true, false, "当前没有可发送的到期项目");

        using var reopened = Open(state, token);
        Assert.Equal(1, reopened.OutboxStatus()["ACKNOWLEDGED"]);
        Assert.Equal(1, reopened.ProductCombatQueueStatus()["COMMITTED"]);
        // The 131 hits (130 by self, one by the ally) are committed as two hit queue entries under
        // one delivery, which matches the cloud's two verified hit records.
        Assert.Equal(2, reopened.ProductCombatHitQueueStatus()["COMMITTED"]);
        Assert.Equal(1, reopened.ProductCombatHitDeliveryStatus()["COMMITTED"]);
        Assert.Equal((1, 1, 2), (cloud.State.ProductItemCount, cloud.State.VerifiedCombatCount, cloud.State.VerifiedHitCount));
    }

    [Fact]
    public async Task WithoutTheInlineSchemaReportAndHitsGoThroughTheObjectStore()
    {
        await using var cloud = await CloudHost.StartAsync();
        // With inline combats switched off on the cloud, the report and hits go through the object
        // transfer instead.
        cloud.State.InlineCombats = false;
        var token = Devices.Token();
        using var store = Open(Devices.State(), token);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        new Capture().Seed(store, candidate: true);

        await Run(cloud, store, agent, () => store.ProductCombatHitDeliveryStatus().ContainsKey("COMMITTED"));
        Assert.Equal(1, store.ProductCombatQueueStatus()["COMMITTED"]);
        Assert.Equal(1, store.ProductCombatHitQueueStatus()["COMMITTED"]);
        Assert.Equal((1, 1), (cloud.State.VerifiedCombatCount, cloud.State.VerifiedHitCount));
    }

    [Fact]
    public void BatchKeyReplaysOnlyForTheCaptureAndConsentThatUsedIt()
    {
        using var store = Open(Devices.State(), Devices.Token());
        Capture first = new Capture().Seed(store, hits: 1), second = new Capture().Seed(store, hits: 1);
        string combats = ContractJson.Hash("combats"), candidates = ContractJson.Hash("candidates");
        // Each batch key is first used by the first capture and consent, with fights built from
        // that capture.
        Assert.Equal(1, store.StageProductCombatBatch(combats, first.Events.Capture, first.Consent, [first.Fight(1)]).AcceptedCount);
        Assert.Equal(1, store.CaptureProductCombatCandidateBatch(candidates, first.Events.Capture, first.Consent, [first.Fight(1)]).CandidateCount);

        // Reusing a key with the same capture and consent replays the earlier result even with an
        // empty list; using the key for the second capture throws.
        Assert.True(store.StageProductCombatBatch(combats, first.Events.Capture, first.Consent, []).AlreadyReleased);
        Assert.True(store.CaptureProductCombatCandidateBatch(candidates, first.Events.Capture, first.Consent, []).AlreadyCaptured);
        Assert.Throws<InvalidDataException>(() => store.StageProductCombatBatch(combats, second.Events.Capture, second.Consent, []));
        Assert.Throws<InvalidDataException>(() => store.CaptureProductCombatCandidateBatch(candidates, second.Events.Capture, second.Consent, []));
    }

    [Fact]
    public async Task OwnershipInvalidationIsAcknowledged()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token();
        using var store = Open(Devices.State(), token);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        var capture = new Capture().Seed(store, hits: 1);
        // The same encounter, as it stands once its self participant is no longer owned.
        var report = capture.Report; var others = report.Participants.Where(x => !x.IsSelf).ToArray();
        var withdrawn = report with { Participants = others, Timeline = [.. report.Timeline.Where(x => others.Any(o => o.ParticipantId == x.ParticipantId))],
            Quality = report.Quality with { Flags = [.. report.Quality.Flags, "SELF_IDENTITY_INVALIDATED"] } };
        store.StageProductCombatInvalidation(withdrawn, capture.Events.Capture, capture.Consent);
        // Staging the invalidation quarantines the queued report, so the cloud ends with no
        // verified combat and receives only the invalidation.
        Assert.Equal(1, store.ProductCombatQueueStatus()["QUARANTINED"]);

        await Run(cloud, store, agent, () => store.ProductCombatInvalidationQueueStatus().ContainsKey("APPLIED"));
        Assert.Equal(1, store.ProductCombatInvalidationQueueStatus()["APPLIED"]);
        Assert.Equal(0, cloud.State.VerifiedCombatCount);
        Assert.Equal(1, cloud.State.InvalidationCount);
    }

    [Fact]
    public async Task ServerRejectionOfOneItemQuarantinesThatItemOnly()
    {
        await using var cloud = await CloudHost.StartAsync();
        var first = new Capture(); var token = Devices.Token();
        using (var store = Open(Devices.State(), token))
        using (var agent = new AgentClient(Devices.Api, token, cloud.Handler))
        {
            first.Seed(store, hits: 1);
            await Run(cloud, store, agent, () => store.OutboxStatus().ContainsKey("ACKNOWLEDGED"));
        }

        // A second device with its own state folder seeds a new capture, then ingests an Aether
        // event that reuses the first capture's event id with another value.
        var other = Devices.Token(); var second = new Capture();
        using var replay = Open(Devices.State(), other);
        using var client = new AgentClient(Devices.Api, other, cloud.Handler);
        second.Seed(replay, hits: 1);
        replay.IngestProduct(second.Events.Aether(second.Epoch, 3, 800) with { EventId = first.Aether.EventId }, second.Consent);
        // Waits until nothing is pending and something is quarantined, because the rejected item
        // and the accepted one settle separately.
        await Run(cloud, replay, client, () => replay.OutboxStatus().GetValueOrDefault("PENDING") == 0 && replay.OutboxStatus().ContainsKey("QUARANTINED"));

        Assert.Equal((1L, 1L), (replay.OutboxStatus()["QUARANTINED"], replay.OutboxStatus()["ACKNOWLEDGED"]));
        // The cloud holds one item from each device; only the event that reused an id is
        // quarantined.
        Assert.Equal(2, cloud.State.ProductItemCount);
    }

    [Fact]
    public async Task NewProductGenerationSetsAsideOlderLocalWork()
    {
        await using var cloud = await CloudHost.StartAsync();
        // The cloud announces product generation "2", which differs from the "1" given when the
        // capture was begun.
        cloud.State.Generation = "2";
        var token = Devices.Token();
        using var store = Open(Devices.State(), token);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        var capture = new Capture().Seed(store, hits: 1);

        await Run(cloud, store, agent, () => store.ProductCombatQueueStatus().ContainsKey("QUARANTINED") && store.OutboxStatus().ContainsKey("FINAL_REJECTED"));
        Assert.Equal(1, store.ProductCombatQueueStatus()["QUARANTINED"]);
        Assert.Equal(1, store.ProductCombatHitDeliveryStatus()["QUARANTINED"]);
        // Besides quarantining the report and its hit delivery and finally rejecting the outbox
        // item, the runner deactivates the capture, and the cloud receives nothing.
        Assert.False(store.IsProductCaptureActive(capture.Events.Capture, capture.Consent));
        Assert.Equal((0, 0), (cloud.State.ProductItemCount, cloud.State.VerifiedCombatCount));
    }

    [Fact]
    public async Task WithdrawnStatisticsConsentStopsTheRunnerAndItsCaptures()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token();
        using var store = Open(Devices.State(), token);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        var capture = new Capture().Seed(store, hits: 1);

        // The condition never holds, so Run returns only once the runner stops by itself after
        // consent is refused.
        await Run(cloud, store, agent, () => false, consent: false);
        Assert.True(agent.StatisticsSyncAuthorizationStopped);
        Assert.False(store.IsProductCaptureActive(capture.Events.Capture, capture.Consent));
        // The outbox item stays PENDING rather than being rejected.
        Assert.Equal(1, store.OutboxStatus()["PENDING"]);
        Assert.Equal((0, 0), (cloud.State.ProductItemCount, cloud.State.VerifiedCombatCount));
    }
}
