using Companion.Agent;

namespace WaffleMeter.Stats;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = ParseOptions(args);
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
            try { await activation.RedeemAsync(code ?? "").ConfigureAwait(false); }
            catch (Exception ex) when (ex is ActivationException or AgentTransportException or ArgumentException or InvalidDataException or IOException)
            { Console.WriteLine(ex.Message); }
        }
        Console.WriteLine(activation.StatusText);
        if (activation.ReminderText.Length > 0) Console.WriteLine(activation.ReminderText);
        if (activation.LastError is { } error && error != activation.StatusText) Console.WriteLine(error);
        if (!activation.Started) return 2;
        activation.RecordLastSeen();
        return 0;
    }

    /// <summary>Flags without a value map to null; an option given twice or unknown fails.</summary>
    private static Dictionary<string, string?>? ParseOptions(string[] args)
    {
        var result = new Dictionary<string, string?>();
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i];
            if (name is "--statistics" or "--research") { if (!result.TryAdd(name, null)) return null; continue; }
            if (name is not ("--state" or "--api" or "--bucket" or "--activate") || i + 1 >= args.Length || !result.TryAdd(name, args[++i])) return null;
        }
        return result;
    }
}
