/*
 * Defines the JSON shape of a task grant and checks a template's contents before use.
 * TaskGrantPayload wraps a TaskTemplate, which holds display text, profile constraints, a
 * selector, execution timing and an evidence policy. Validate checks each part for null before
 * reading it and throws JsonException at the first rule that fails, so a bad template surfaces
 * like a parse error. The rules branch on TaskType, and each pair of types is tied to a fixed mix
 * of selector, execution and evidence settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Companion.Core.Cjk;

namespace Companion.Core;

/// <summary>
/// Holds Aud, Nbf and Exp as longs alongside the device id and template; none of these fields is
/// checked here, since Validate covers only the template.
/// </summary>
public sealed record TaskGrantPayload(string Aud, long Nbf, long Exp, Guid DeviceId, TaskTemplate Template);

public sealed record TaskTemplate(
    string SchemaVersion,
    string TemplateId,
    int TemplateVersion,
    TaskType TaskType,
    TaskDisplay Display,
    ProfileConstraints ProfileConstraints,
    TaskSelector Selector,
    TaskExecution Execution,
    TaskEvidencePolicy Evidence,
    bool AutoUploadAfterSeal,
    bool ExampleOnly)
{
    /// <summary>
    /// Returns only when every rule holds; any failure throws JsonException, and the type-specific
    /// branches all use the message "Unsupported task type."
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion is not ("task_grant.v1" or TaskGrant.SchemaVersion)) throw new JsonException("Unsupported schema version.");
        if (TemplateVersion is not (1 or 2)) throw new JsonException("Unsupported template version.");
        if (!Enum.IsDefined(TaskType)) throw new JsonException("Unsupported task type.");
        if (string.IsNullOrWhiteSpace(TemplateId)) throw new JsonException("Template id is required.");
        // Display is null-checked before its fields are read, and emptiness is tested before
        // length.
        if (Display is null) throw new JsonException("Task display is required.");
        if (string.IsNullOrWhiteSpace(Display.Title)) throw new JsonException("Title is required.");
        if (string.IsNullOrWhiteSpace(Display.Category)) throw new JsonException("Category is required.");
        if (string.IsNullOrWhiteSpace(Display.DefaultLabel)) throw new JsonException("Default label is required.");
        if (Display.Title.Length > 64) throw new JsonException("Title is too long.");
        if (Display.Category.Length > 32) throw new JsonException("Category is too long.");
        if (Display.DefaultLabel.Length > 48) throw new JsonException("Default label is too long.");
        // The stored canonical label must equal MacroDisplayPolicy.CanonicalLabel applied to
        // DefaultLabel, so the two values cannot drift apart.
        if (Display.DefaultLabelCanonical != MacroDisplayPolicy.CanonicalLabel(Display.DefaultLabel)) throw new JsonException("Default label canonical value is invalid.");
        if (!CjkTextSafety.IsValidLabel(Display.DefaultLabel)) throw new JsonException("Default label contains unsafe characters.");

        if (ProfileConstraints is null) throw new JsonException("Profile constraints are required.");
        // A null constraint array counts as empty and is rejected; markets must all be one of the
        // three listed codes, and the language and region lists must include "ko" and a 1600 by
        // 900 AspectRegion.
        var markets = ProfileConstraints.AllowedMarkets ?? [];
        if (markets.Length == 0 || !markets.All(x => x is "KR" or "TW" or "UNKNOWN")) throw new JsonException("Invalid market constraint.");
        var taskTypes = ProfileConstraints.AllowedTaskTypes ?? [];
        if (taskTypes.Length == 0) throw new JsonException("Invalid task type constraint.");
        var languages = ProfileConstraints.AllowedLanguages ?? [];
        if (languages.Length == 0 || !languages.Contains("ko")) throw new JsonException("Invalid language constraint.");
        var regions = ProfileConstraints.AllowedAspectRegions ?? [];
        if (regions.Length == 0 || !regions.Contains(new AspectRegion(1600, 900))) throw new JsonException("Invalid aspect region constraint.");

        if (Selector is null || Execution is null || Evidence is null) throw new JsonException("Task grant payload structure is invalid.");
        if (TaskType is not (TaskType.ManualDailyRaid or TaskType.ManualMediaSync or TaskType.ManualMasteryFarm or TaskType.ManualCustomFarm)) throw new JsonException("Unsupported task type.");
        if (TaskType is TaskType.ManualMediaSync or TaskType.ManualCustomFarm)
        {
            // These two types require manual_armed, a ResourceId of 0, 1 or 2, no quota group and
            // zero pre and post roll; RequiredSignals must be a non-null empty array, so a null
            // array fails the pattern.
            if (Execution.StartMode is not "manual_armed") throw new JsonException("Unsupported task type.");
            if (Selector.ResourceId is not (0u or 1u or 2u) || Selector.QuotaGroup is not null || Selector.OnlyCurrentCharacter || Execution.PreRollMs != 0 || Execution.PostRollMs != 0 || Execution.MaxDurationMs <= 0 || Execution.RequiredSignals is not { Length: 0 } || Evidence.Mode is not "detect_on_abort_or_timeout" || Evidence.PreserveRawOnNoMatch is not true || Evidence.PreserveDependencies is not false || Evidence.AutoSealOnTimeout is not true) throw new JsonException("Unsupported task type.");
        }
        else if (TaskType is TaskType.ManualDailyRaid or TaskType.ManualMasteryFarm)
        {
            var expectedStart = TaskType is TaskType.ManualDailyRaid ? "combat_resource" : "mastery_resource";
            var required = Execution.RequiredSignals ?? [];
            // ResourceId must be exactly 0, so null fails, while a null RequiredSignals counts as
            // empty. QuotaGroup must be set exactly when QuotaExhausted or QuotaNonZero is
            // required: group "g" with [QuotaExhausted] passes, but no group with [QuotaNonZero]
            // throws. PreserveDependencies is allowed only for ManualDailyRaid with a quota group.
            if (Execution.StartMode != expectedStart || Selector.ResourceId != 0 || Selector.DungeonKey is not null || Selector.BossKey is not null || Execution.PreRollMs != 0 || Execution.PostRollMs != 0 || Execution.MaxDurationMs <= 0 || !required.All(x => Enum.IsDefined(x)) || Evidence.Mode is not "manual_or_timeout" || Evidence.AutoSealOnTimeout is not true || !string.IsNullOrWhiteSpace(Selector.QuotaGroup) != (required.Contains(TaskSignal.QuotaExhausted) || required.Contains(TaskSignal.QuotaNonZero)) || (Evidence.PreserveDependencies && (TaskType is not TaskType.ManualDailyRaid || string.IsNullOrWhiteSpace(Selector.QuotaGroup)))) throw new JsonException("Unsupported task type.");
        }
        // Applies the general timing bounds to every task type after the type-specific rules.
        if (Execution.MaxDurationMs <= 0 || Execution.PreRollMs < 0 || Execution.PostRollMs < 0) throw new JsonException("Task grant payload structure is invalid.");
    }
}

/// <summary>
/// Null optional fields are left out when serializing, so the written JSON carries only the keys
/// that are set.
/// </summary>
public sealed record TaskSelector(
    bool OnlyCurrentCharacter,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] uint? ResourceId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? QuotaGroup = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DungeonKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BossKey = null);

public sealed record TaskExecution(string StartMode, int PreRollMs, int PostRollMs, int MaxDurationMs, TaskSignal[] RequiredSignals);

public sealed record TaskEvidencePolicy(string Mode, bool PreserveRawOnNoMatch, bool PreserveDependencies, bool AutoSealOnTimeout);
