/*
 * Tests delivery of reference DPS summaries. A journal saves consented windows and release marks
 * them for sending. A ReferenceDpsSyncRunner, or the whole program, then sends the released
 * windows to the in-process cloud and writes the receipt back. Window builds a 30-second window
 * with two pairs, of which only the first pair's damage varies.
 */
using Companion.Agent;
using Companion.Core;

namespace Companion.Tests;

[Collection("Console")]
public sealed class ReferenceDpsTests
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);

    private static ReferenceDpsInput Window(Guid window, Guid capture, ulong damage) => new(window, capture, Guid.NewGuid(), "parser-1", "upstream-1",
        "profile-1", 1, Start, Start.AddSeconds(30), 30_000, true, ["PARTIAL"], [new(101, damage), new(102, 500)]);

    private static ProductCaptureAuthorization Consent(Guid capture) => new(capture, Guid.NewGuid(), "1");

    [Fact]
    public async Task SavedAndReleasedSummaryReachesTheCloudAndItsReceiptIsWrittenBack()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token(); var state = Devices.State(); var window = Guid.NewGuid(); var capture = Guid.NewGuid();
        using (var journal = ReferenceDpsSyncRunner.OpenJournal(state, Devices.Api, token.DeviceId))
        {
            journal.Save(Window(window, capture, 1_200), Consent(capture));
            // ReleaseCandidates can be limited to one capture; here it releases the single saved
            // window.
            Assert.Equal(1, journal.ReleaseCandidates(capture));
        }
        // The runner acknowledges the receipt before it reports that nothing is released.
        await Devices.SynchronizeUntil(cloud, state, token, true, false, "当前没有已放行请求");

        Assert.Equal([window], cloud.State.ReferenceDpsWindows());
        using var reopened = ReferenceDpsSyncRunner.OpenJournal(state, Devices.Api, token.DeviceId);
        // After the receipt, the reopened journal reports one in its first count and zero in the
        // rest, and the stored window carries revision "1".
        Assert.Equal(new ReferenceDpsJournalStatus(1, 0, 0, 0, 0), reopened.ReadStatus());
        Assert.Equal("1", Assert.Single(reopened.ReadWindows()).Revision);
    }

    [Fact]
    public async Task ConflictingSummaryIsQuarantinedAndTheNextOneStillGoes()
    {
        await using var cloud = await CloudHost.StartAsync();
        var shared = Guid.NewGuid(); var capture = Guid.NewGuid();
        // Another device first syncs the shared window id with 1,000 damage, so this device's
        // 9,999 version conflicts with what the cloud holds.
        await Synced(cloud, capture, Window(shared, capture, 1_000));

        var token = Devices.Token();
        using var journal = ReferenceDpsSyncRunner.OpenJournal(Devices.State(), Devices.Api, token.DeviceId);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        var consent = Consent(capture);
        journal.Save(Window(shared, capture, 9_999), consent);
        journal.Save(Window(Guid.NewGuid(), capture, 2_000), consent);
        Assert.Equal(2, journal.ReleaseCandidates());
        using var stop = new CancellationTokenSource();
        await using var runner = new ReferenceDpsSyncRunner(journal, agent, _ => Task.FromResult(true));
        var run = runner.RunAsync(stop.Token);
        // Two windows at the cloud means the first device's and the new one; the conflicting one
        // is quarantined without blocking the next.
        await Devices.Until(() => cloud.State.ReferenceDpsWindows().Count == 2 && journal.ReadStatus().PendingDeliveries == 0);
        stop.Cancel(); await run;

        Assert.Equal(1, journal.ReadStatus().QuarantinedDeliveries);
        // Nothing is left to release once both deliveries have settled.
        Assert.Equal(0, journal.ReleaseCandidates());
    }

    [Fact]
    public async Task WithdrawnLocalConsentStopsTheRunnerAndRecordsTheStop()
    {
        await using var cloud = await CloudHost.StartAsync();
        var token = Devices.Token(); var capture = Guid.NewGuid();
        using var journal = ReferenceDpsSyncRunner.OpenJournal(Devices.State(), Devices.Api, token.DeviceId);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        var consent = Consent(capture);
        journal.Save(Window(Guid.NewGuid(), capture, 1_000), consent);
        // Only the first window is released; the second is saved afterwards and stays a candidate.
        journal.ReleaseCandidates();
        journal.Save(Window(Guid.NewGuid(), capture, 2_000), consent);

        await using var runner = new ReferenceDpsSyncRunner(journal, agent, _ => Task.FromResult(false));
        // With consent refused, the runner ends on its own without a cancellation token, bounded
        // here by 20 seconds.
        await runner.RunAsync().WaitAsync(TimeSpan.FromSeconds(20));

        Assert.True(agent.StatisticsSyncAuthorizationStopped);
        Assert.Contains("已隔离", runner.Message);
        // The message reports quarantine (已隔离), the status shows 2 in its first and third counts,
        // and the cloud received nothing.
        Assert.Equal(new ReferenceDpsJournalStatus(2, 0, 2, 0, 0), journal.ReadStatus());
        Assert.Empty(cloud.State.ReferenceDpsWindows());
        // After the stop, the agent refuses further product calls with a transport exception.
        await Assert.ThrowsAsync<AgentTransportException>(() => agent.ProductSyncStateAsync());
    }

    /// <summary>
    /// Syncs one window from a fresh device and waits until its journal has no pending deliveries,
    /// so the cloud already holds that window.
    /// </summary>
    private static async Task Synced(CloudHost cloud, Guid capture, ReferenceDpsInput input)
    {
        var token = Devices.Token();
        using var journal = ReferenceDpsSyncRunner.OpenJournal(Devices.State(), Devices.Api, token.DeviceId);
        using var agent = new AgentClient(Devices.Api, token, cloud.Handler);
        journal.Save(input, Consent(capture));
        journal.ReleaseCandidates();
        using var stop = new CancellationTokenSource();
        await using var runner = new ReferenceDpsSyncRunner(journal, agent, _ => Task.FromResult(true));
        var run = runner.RunAsync(stop.Token);
        await Devices.Until(() => journal.ReadStatus().PendingDeliveries == 0);
        stop.Cancel(); await run;
    }
}
