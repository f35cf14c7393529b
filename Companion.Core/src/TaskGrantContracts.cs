using System.Text;

namespace Companion.Core;

public static class TaskGrant
{
    /// <summary>The current task grant schema; "task_grant.v1" is still accepted.</summary>
    public const string SchemaVersion = "task_grant.v2";
}

/// <summary>What the task shows: its title, category and the label it is listed under.</summary>
public sealed record TaskDisplay(string Title, string Category, string DefaultLabel, string DefaultLabelCanonical);

/// <summary>A game screen size, in pixels, that the task's profile was made for.</summary>
public sealed record AspectRegion(int Width, int Height);

/// <summary>The parser profile, markets, languages, screens and collectors a template runs under.</summary>
public sealed record ProfileConstraints(
    string ProfileId,
    int ProfileVersion,
    string[] AllowedMarkets,
    string[] AllowedRegions,
    string[] AllowedLanguages,
    AspectRegion[] AllowedAspectRegions,
    TaskType[] AllowedTaskTypes,
    string MinimumCollectorVersion);

public static class MacroDisplayPolicy
{
    /// <summary>
    /// The label's compatibility-normalized form (NFKC) with outer blanks removed and each inner run
    /// of blanks written as one space, so labels that look alike compare alike.
    /// </summary>
    public static string CanonicalLabel(string label)
    {
        var builder = new StringBuilder();
        foreach (var c in label.Normalize(NormalizationForm.FormKC).Trim())
            if (!char.IsWhiteSpace(c)) builder.Append(c);
            else if (builder[^1] != ' ') builder.Append(' ');
        return builder.ToString();
    }
}
