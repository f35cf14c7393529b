/*
 * Shared test fixtures: a settable clock, builders for domain events of one capture and session,
 * and helpers for device tokens, temporary state folders and polling. Events stamps each event
 * with the clock's current monotonic and wall time, so advancing the clock moves later events
 * forward. SynchronizeUntil redirects the process console, which is why the console-using classes
 * share the Console collection that xunit does not run in parallel.
 */
using Companion.Agent;
using Companion.Core;

namespace Companion.Tests;

internal sealed class TestClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
    public ulong MonotonicNs { get; set; } = 5_000_000_000;
    public Guid BootId { get; } = Guid.NewGuid();
    /// <summary>
    /// Keeps both clocks in step: one tick is 100 ns, so advancing two hours adds 7.2e12 to
    /// MonotonicNs.
    /// </summary>
    public void Advance(TimeSpan by) { UtcNow += by; MonotonicNs += (ulong)by.Ticks * 100; }
}

/// <summary>Observations of one capture, game session and profile.</summary>
internal sealed class Events(TestClock clock)
{
    public Guid Capture { get; } = Guid.NewGuid();
    public Guid Session { get; } = Guid.NewGuid();
    public Guid Chunk { get; } = Guid.NewGuid();

    /// <summary>
    /// The sequence number and monotonic time travel as decimal strings, and every event carries
    /// pending ownership and a raw reference to the shared chunk.
    /// </summary>
    public DomainEvent Make(EventType type, object payload, Guid? epoch, ulong sequence, Guid? id = null) =>
        new(id ?? Guid.NewGuid(), type, Capture, Session, epoch, sequence.ToString(), clock.MonotonicNs.ToString(), clock.UtcNow,
            "parser-1", "profile-1", 1, "upstream-1", false, Ownership.Pending, [], [new RawRef(Chunk, "flow-1")], ContractJson.Element(payload));

    public DomainEvent Identity(Guid epoch, Guid character, ulong sequence, string name = "角色甲") =>
        Make(EventType.IdentityObserved, new IdentityEvidence(character, "TW", "伺服器一", "stable-" + character.ToString("N")[..8], name, "actor-1", true, true, "1", null!), epoch, sequence);

    public DomainEvent Aether(Guid epoch, ulong sequence, ulong baseValue, ulong bonus = 0) =>
        Make(EventType.ResourceObserved, AetherValue(baseValue, bonus), epoch, sequence);

    /// <summary>
    /// The snapshot carries base and bonus both as decimal text and as wire fields 4 and 8, built
    /// from the same values so the two forms agree.
    /// </summary>
    public static ResourceObservation AetherValue(ulong baseValue, ulong bonus = 0) =>
        new(60000001, ResourceKind.AETHER, ObservationKind.SNAPSHOT, baseValue.ToString(), bonus.ToString(), null, null, null, null,
            [new WireField(4, "VARINT", baseValue.ToString()), new WireField(8, "VARINT", bonus.ToString())], 12, true);
}

internal static class Devices
{
    /// <summary>A device token as the cloud would issue one; tests start behind the licence check.</summary>
    public static DeviceToken Token() => new(Guid.NewGuid(),
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
        "Bearer", DateTimeOffset.UtcNow.AddDays(1).ToUniversalTime());

    public const string Api = "https://localhost/";

    public static string State() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Runs the program's synchronization, behind the licence check, against the in-process cloud
    /// until it prints the given text, then stops it as Ctrl+C would.
    /// </summary>
    public static async Task SynchronizeUntil(CloudHost cloud, string state, DeviceToken token, bool statistics, bool research, string printed)
    {
        // A synchronized writer is used so the running program's writes and Until's reads of the
        // output do not race; the finally block restores the original console.
        var output = new StringWriter(); var console = Console.Out; Console.SetOut(TextWriter.Synchronized(output));
        using var stop = new CancellationTokenSource();
        try
        {
            var run = WaffleMeter.Stats.Program.SynchronizeAsync(state, Api, "localhost", token, statistics, research, stop.Token, cloud.Handler);
            await Until(() => output.ToString().Contains(printed));
            stop.Cancel();
            await run;
        }
        finally { Console.SetOut(console); }
    }

    /// <summary>Waits until the condition holds, for at most 20 seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms and fails the test once 20,000 ms pass without the condition holding.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 20_000, "condition not reached in time");
            await Task.Delay(50);
        }
    }
}
