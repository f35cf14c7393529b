/*
 * Immutable records for character farming planning: one holds per-character planning input, the
 * other a prioritized recommendation with reasons.
 */
namespace Companion.Core;

public sealed record CharacterPlanningInput(
    Guid CharacterId,
    string DisplayName,
    ResourceStateView Aether,
    AetherProjection Projection,
    QuotaPlanningInput[] Quotas,
    long? ObservedAverageDungeonMs);

/// <summary>
/// Record equality compares the Reasons array by reference, not by its contents.
/// </summary>
public sealed record FarmingRecommendation(
    Guid CharacterId,
    string DisplayName,
    int Priority,
    string[] Reasons,
    bool Determinate,
    long? SuggestedDurationMs);
