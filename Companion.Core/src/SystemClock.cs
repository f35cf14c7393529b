using System.Diagnostics;

namespace Companion.Core;

/// <summary>
/// Wall clock, the machine's monotonic clock, and the id of the current boot: the kernel's boot id
/// where the system offers one, else an id of this process, so monotonic times are never compared
/// across a restart that may have reset them.
/// </summary>
public sealed class SystemClock : IClock
{
    private static readonly Guid CurrentBoot =
        File.Exists("/proc/sys/kernel/random/boot_id") && Guid.TryParse(File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim(), out var boot)
            ? boot : Guid.NewGuid();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public ulong MonotonicNs => (ulong)(Stopwatch.GetTimestamp() * (1_000_000_000.0 / Stopwatch.Frequency));
    public Guid BootId => CurrentBoot;
}
