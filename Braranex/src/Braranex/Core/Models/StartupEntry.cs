namespace Braranex.Core.Models;

/// <summary>A single autostart entry.</summary>
public sealed record StartupEntry
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Command { get; init; }

    /// <summary>
    /// May be null when no executable can be taken from Command.
    /// </summary>
    public string? ExecutablePath { get; init; }

    /// <summary>Display label of the location.</summary>
    public required string Location { get; init; }

    /// <summary>Scope label.</summary>
    public required string Scope { get; init; }

    /// <summary>False if the entry is present but disabled.</summary>
    public required bool IsEnabled { get; init; }

    /// <summary>True if the command target is missing.</summary>
    public bool TargetMissing { get; init; }

    /// <summary>Publisher of the target, if any.</summary>
    public string? Publisher { get; init; }

    /// <summary>
    /// Records whether the entry is marked protected; nothing in this record enforces it.
    /// </summary>
    public bool IsProtected { get; init; }

    /// <summary>
    /// Null for entries not stored in the registry; ValueName pairs with this key path.
    /// </summary>
    public string? RegistryKeyPath { get; init; }

    public string? ValueName { get; init; }
}
