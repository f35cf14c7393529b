/*
 * Tests CompanionStore directly, on a fresh database per test. It covers ingest outcomes for
 * identities, resources and other evidence, and how resources are held until their identity
 * arrives. It also covers ordering by source sequence within an epoch, the hand-over of resources
 * across retired epochs, and registration of closed chunks. Outcomes are read from each Ingest
 * call, and state is read back through the store's read methods.
 */
using Companion.Core;

namespace Companion.Tests;

public sealed class StoreTests
{
    private static CompanionStore Open(TestClock clock) =>
        new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "companion.db"), clock);

    [Fact]
    public void IngestedIdentityAndResourcesReadBackAndRepeatsAreDuplicates()
    {
        var clock = new TestClock(); var events = new Events(clock); using var store = Open(clock);
        var epoch = Guid.NewGuid(); var character = Guid.NewGuid();

        Assert.Equal(IngestOutcome.RECORDED, store.Ingest(events.Identity(epoch, character, 1), true).Outcome);
        var aether = events.Aether(epoch, 2, 700, 30);
        var applied = store.Ingest(aether, true);
        // The Aether event is APPLIED, unlike the identity, dungeon and stream events, which are
        // RECORDED; its effective event carries the character from the earlier identity.
        Assert.Equal(IngestOutcome.APPLIED, applied.Outcome);
        Assert.Equal(character, applied.EffectiveEvent.Ownership.CharacterId);
        Assert.Equal(IngestOutcome.RECORDED, store.Ingest(events.Make(EventType.DungeonContextObserved,
            new DungeonEvidence(Guid.NewGuid(), "dungeon-1", "normal", true, true, false, "NONE"), epoch, 3), true).Outcome);
        Assert.Equal(IngestOutcome.RECORDED, store.Ingest(events.Make(EventType.StreamClosed,
            new StreamClosedEvidence(epoch, "SERVER_TO_CLIENT", "FIN", false), epoch, 4), true).Outcome);

        var read = Assert.Single(store.ReadCharacters());
        Assert.Equal((character, "角色甲", "TW", true), (read.CharacterId, read.DisplayName, read.Region, read.StableIdentityConfirmed));
        var resource = Assert.Single(store.ReadResources(character));
        Assert.Equal(("700", "30", "OBSERVED"), (resource.Observed.BaseValue, resource.Observed.BonusValue, resource.Quality));

        // A repeat with the same event id and identical content is a DUPLICATE, but the same id
        // with different content throws.
        Assert.Equal(IngestOutcome.DUPLICATE, store.Ingest(aether, true).Outcome);
        Assert.Throws<InvalidDataException>(() => store.Ingest(events.Aether(epoch, 2, 999) with { EventId = aether.EventId }, true));
        // Only three of the four distinct events are queued in the outbox.
        Assert.Equal(3, store.OutboxStatus()["PENDING"]);
    }

    [Fact]
    public void ResourceBeforeItsIdentityIsHeldThenResolvedWhenTheIdentityArrives()
    {
        var clock = new TestClock(); var events = new Events(clock); using var store = Open(clock);
        var epoch = Guid.NewGuid(); var character = Guid.NewGuid();

        // The Aether event at sequence 5 arrives before any identity for its epoch, so it is
        // PENDING and cannot be read; the identity at sequence 3 resolves it and marks it
        // PENDING_RESOLVED.
        Assert.Equal(IngestOutcome.PENDING, store.Ingest(events.Aether(epoch, 5, 100), false).Outcome);
        Assert.Empty(store.ReadResources());
        store.Ingest(events.Identity(epoch, character, 3), false);

        var resolved = Assert.Single(store.ReadResources());
        Assert.Equal((character, "100"), (resolved.CharacterId, resolved.Observed.BaseValue));
        Assert.Contains("PENDING_RESOLVED", resolved.QualityFlags);
    }

    [Fact]
    public void SameSequenceWithOtherValueConflictsAndOlderSequenceIsStale()
    {
        var clock = new TestClock(); var events = new Events(clock); using var store = Open(clock);
        var epoch = Guid.NewGuid();
        store.Ingest(events.Identity(epoch, Guid.NewGuid(), 1), false);
        store.Ingest(events.Aether(epoch, 10, 100), false);

        // Within one epoch, a sequence lower than the applied 10 is STALE, while sequence 10 with
        // another value is a CONFLICT that also marks the stored resource.
        Assert.Equal(IngestOutcome.STALE, store.Ingest(events.Aether(epoch, 9, 50), false).Outcome);
        Assert.Equal(IngestOutcome.CONFLICT, store.Ingest(events.Aether(epoch, 10, 101), false).Outcome);
        Assert.Equal("CONFLICT", Assert.Single(store.ReadResources()).Quality);
    }

    [Fact]
    public void RetiredEpochHandsItsResourcesToAConfirmedSuccessorOnly()
    {
        var clock = new TestClock(); var events = new Events(clock); using var store = Open(clock);
        var first = Guid.NewGuid(); var second = Guid.NewGuid(); var third = Guid.NewGuid(); var character = Guid.NewGuid();
        store.Ingest(events.Identity(first, character, 1), false);
        store.Ingest(events.Aether(first, 2, 100), false);
        store.RetireEpoch(events.Session, first, "2");
        // Retiring the already retired epoch again under another sequence throws.
        Assert.Throws<InvalidDataException>(() => store.RetireEpoch(events.Session, first, "3"));

        var successor = events.Identity(second, character, 10);
        store.Ingest(successor, false);
        store.ConfirmEpochSuccession(events.Session, first, events.Session, second, successor.EventId);
        Assert.Equal(IngestOutcome.APPLIED, store.Ingest(events.Aether(second, 11, 120), false).Outcome);
        // After confirmed succession the second epoch applies, while a first-epoch event at
        // sequence 1, below its retirement at 2, is STALE.
        Assert.Equal(IngestOutcome.STALE, store.Ingest(events.Aether(first, 2, 90) with { SourceSequence = "1" }, false).Outcome);

        store.Ingest(events.Identity(third, character, 20), false);
        // A third epoch for the same character, without confirmed succession, yields CONFLICT.
        Assert.Equal(IngestOutcome.CONFLICT, store.Ingest(events.Aether(third, 21, 130), false).Outcome);
    }

    [Fact]
    public void ClosedChunkIsRegisteredOnceAndCannotChange()
    {
        var clock = new TestClock(); using var store = Open(clock);
        var chunk = new LocalChunk(Guid.NewGuid(), Guid.NewGuid(), "1", "40", 512, 2048, new string('a', 64), "SEALED");

        store.RegisterClosedChunk(chunk);
        // Registering the identical chunk twice is accepted; changing its compressed size, or
        // giving a new id with first sequence 41, throws.
        store.RegisterClosedChunk(chunk);
        Assert.Throws<InvalidDataException>(() => store.RegisterClosedChunk(chunk with { CompressedBytes = 513 }));
        Assert.Throws<InvalidDataException>(() => store.RegisterClosedChunk(chunk with { ChunkId = Guid.NewGuid(), FirstSequence = "41" }));
    }
}
