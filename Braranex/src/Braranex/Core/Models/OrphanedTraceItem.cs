namespace Braranex.Core.Models;

/// <summary>
/// Classifies a trace as stale because its backing program or extension is no longer installed or present in a safe location.
/// </summary>
public sealed record OrphanedTraceItem
{
    /// <summary>
    /// Gets the unique trace identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets the kind of trace: shell-extension, autorun, directory, association, or context-menu.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// Gets the display name for the trace.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Gets the registry key path or file/directory path.
    /// </summary>
    public required string TargetPath { get; init; }

    /// <summary>
    /// Gets the category: e.g., uninstalled-program, dead-reference, missing-extension.
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Gets the estimated size in bytes (0 if unknown).
    /// </summary>
    public long SizeBytes { get; init; } = 0;

    /// <summary>
    /// Gets the confidence level: High, Medium, or Low.
    /// </summary>
    public required RiskTier Confidence { get; init; }

    /// <summary>
    /// Gets the human-readable reason for the classification.
    /// </summary>
    public required string Reason { get; init; }
}
