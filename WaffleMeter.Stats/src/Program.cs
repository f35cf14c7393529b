/*
 * Console entry point. It parses options, prepares activation, optionally redeems a code and
 * prints the status. When activation has started and a device token is stored, it runs three sync
 * runners until Ctrl+C. SynchronizeAsync opens three local stores for the full state path, API and
 * device id, then starts the runners concurrently. It polls every half second, printing runner
 * messages and per-capture upload progress when they change. Exit codes are 64 for bad usage, 2
 * when activation has not started, and 0 otherwise.
 */
using Companion.Agent;
using Companion.Core;

namespace WaffleMeter.Stats;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = ParseOptions(args);
        // ParseOptions gives null for an unknown, repeated or value-less option. After this check,
        // state and the required options are known to be present.
        if (options is null || !options.TryGetValue("--state", out var state) || !options.ContainsKey("--api") || !options.ContainsKey("--bucket"))
        {
            Console.Error.WriteLine("用法: WaffleMeter.Stats --state 目录 --api https://主机/ --bucket 存储桶 [--activate 激活码] [--statistics] [--research]");
            return 64;
        }
        var reports = new ProjectReportSync(state!);
        using var activation = new ActivationService(reports, Path.Combine(state!, "activation.dat"));
        await activation.PrepareStartupAsync().ConfigureAwait(false);
        if (options.TryGetValue("--activate", out var code))
        {
            // The listed failures are printed and execution continues, so a failed redemption
            // still reaches the status lines and the Started check; other exceptions propagate.
            try { await activation.RedeemAsync(code ?? "").ConfigureAwait(false); }
            catch (Exception ex) when (ex is ActivationException or AgentTransportException or ArgumentException or InvalidDataException or IOException)
            { Console.WriteLine(ex.Message); }
        }
        Console.WriteLine(activation.StatusText);
        if (activation.ReminderText.Length > 0) Console.WriteLine(activation.ReminderText);
        // The last error is printed only when it differs from the status text already printed.
        if (activation.LastError is { } error && error != activation.StatusText) Console.WriteLine(error);
        if (!activation.Started) return 2;
        activation.RecordLastSeen();
        // Activation may have started without a stored token; then the program exits 0 without
        // syncing.
        if (reports.ActivationToken is not { } token) return 0;
        using var stop = new CancellationTokenSource();
        // Cancelling the key press keeps the process alive, so the runners see cancellation,
        // SynchronizeAsync returns and the second RecordLastSeen runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        await SynchronizeAsync(state!, options["--api"]!, options["--bucket"]!, token, options.ContainsKey("--statistics"), options.ContainsKey("--research"), stop.Token).ConfigureAwait(false);
        activation.RecordLastSeen();
        return 0;
    }

    /// <summary>
    /// Behind the licence check: opens this device's local stores for the API, and runs the sync
    /// and upload runners until cancelled, printing each runner's message when it changes. The
    /// local consents answer from the command line. A handler replaces the network in tests.
    /// </summary>
    internal static async Task SynchronizeAsync(string state, string api, string bucket, DeviceToken token, bool statistics, bool research,
        CancellationToken ct, HttpMessageHandler? handler = null)
    {
        var root = Path.GetFullPath(state);
        using var products = ProductSyncRunner.OpenStore(root, api, token.DeviceId);
        using var journal = ReferenceDpsSyncRunner.OpenJournal(root, api, token.DeviceId);
        using var queue = new DurableUploadQueue(root, api, token.DeviceId);
        // A supplied handler replaces the network for both the agent and the object transfer.
        using var agent = handler is null ? new AgentClient(api, token) : new AgentClient(api, token, handler);
        using var objects = handler is null ? new CosObjectTransfer([bucket]) : new CosObjectTransfer([bucket], new SystemClock(), handler);
        // The product and reference runners follow --statistics, uploads follow --research; the
        // consent lambdas ignore their argument.
        await using var product = new ProductSyncRunner(products, agent, _ => Task.FromResult(statistics), objects);
        await using var references = new ReferenceDpsSyncRunner(journal, agent, _ => Task.FromResult(statistics));
        await using var uploads = new UploadRunner(queue, agent, objects, _ => Task.FromResult(research));
        // All three runners start at once under the same token; the combined task completes only
        // when every runner has.
        var runs = Task.WhenAll(product.RunAsync(ct), references.RunAsync(ct), uploads.RunAsync(ct));
        string? shownProduct = null, shown = null;
        var progress = new Dictionary<Guid, UploadProgress>();
        while (!runs.IsCompleted)
        {
            if (product.Message != shownProduct) Console.WriteLine(shownProduct = product.Message);
            if (references.Message != shown) Console.WriteLine(shown = references.Message);
            foreach (var capture in queue.ReadSnapshot())
            {
                // A capture's line is printed only when its progress differs, by ==, from the last
                // one printed for that id.
                if (progress.GetValueOrDefault(capture.CaptureId) == capture) continue;
                progress[capture.CaptureId] = capture;
                Console.WriteLine($"{capture.CaptureId:D} {capture.State} {capture.RegisteredObjects}/{capture.TotalObjects} {capture.Message}");
            }
            // The delay ignores cancellation, so this wait never throws; the loop ends only when
            // the runners finish.
            await Task.WhenAny(runs, Task.Delay(500, CancellationToken.None)).ConfigureAwait(false);
        }
        // Final messages are printed even if unchanged.
        Console.WriteLine(product.Message);
        Console.WriteLine(references.Message);
        // Awaiting after printing rethrows any runner's failure to the caller.
        await runs.ConfigureAwait(false);
    }

    /// <summary>Flags without a value map to null; an option given twice or unknown fails.</summary>
    private static Dictionary<string, string?>? ParseOptions(string[] args)
    {
        var result = new Dictionary<string, string?>();
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i];
            // Flags take no value and may appear only once.
            if (name is "--statistics" or "--research") { if (!result.TryAdd(name, null)) return null; continue; }
            // A value option takes the next argument whatever it is, so "--api --bucket" makes
            // "--bucket" the API value. A value option given last, or twice, fails.
            if (name is not ("--state" or "--api" or "--bucket" or "--activate") || i + 1 >= args.Length || !result.TryAdd(name, args[++i])) return null;
        }
        return result;
    }
}
