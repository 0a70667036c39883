/*
 * Immutable record describing one detected leftover and how risky removing it is.
 */
namespace Braranex.Core.Models;

public sealed record LeftoverItem
{
    public required string Id { get; init; }

    public required LeftoverKind Kind { get; init; }

    public required string TargetPath { get; init; }

    public string? ValueName { get; init; }

    public long SizeBytes { get; init; }

    public int ConfidenceScore { get; init; }

    public required RiskTier Risk { get; init; }

    public required string Reason { get; init; }

    public bool FromInstallMonitor { get; init; }

    /// <summary>
    /// Recomputed from Risk on every read, so only Safe-tier items start selected and other tiers
    /// must be picked explicitly.
    /// </summary>
    public bool IsSelectedByDefault => Risk == RiskTier.Safe;
}
