namespace Braranex.Core.Models;

/// <summary>
/// Represents a context menu entry from Windows Registry.
/// </summary>
public sealed record ContextMenuEntry
{
    /// <summary>
    /// Gets the unique entry identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets the display name of the context menu entry.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the target scope (file, directory, background, etc.).
    /// </summary>
    public required string TargetScope { get; init; }

    /// <summary>
    /// Gets the registry path to the context menu entry.
    /// </summary>
    public required string RegistryPath { get; init; }

    /// <summary>
    /// Gets the command associated with this entry.
    /// </summary>
    public string Command { get; init; }

    /// <summary>
    /// Gets the handler type (Shell, InProcServer, etc.).
    /// </summary>
    public required string HandlerType { get; init; }

    /// <summary>
    /// Gets a value indicating whether the entry is enabled.
    /// </summary>
    public required bool IsEnabled { get; init; }

    /// <summary>
    /// Gets a value indicating whether this entry is protected from modification.
    /// </summary>
    public bool IsProtected { get; init; } = false;

    /// <summary>
    /// Gets a value indicating whether the referenced context-menu COM target is missing.
    /// </summary>
    public bool TargetMissing { get; init; } = false;
}
