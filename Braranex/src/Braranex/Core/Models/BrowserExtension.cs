/*
 * Immutable record for one browser extension found in a browser profile, with required identity
 * and location fields and defaulted details.
 */
namespace Braranex.Core.Models;

public sealed record BrowserExtension
{
    public required string Id { get; init; }
    public required string ExtensionId { get; init; }
    public required string Browser { get; init; }
    public required string BrowserKey { get; init; }
    public required string ProfileName { get; init; }
    public required string ProfilePath { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Version, Description and InstallPath default to empty strings, while IconBase64 stays null
    /// when it is left unset.
    /// </summary>
    public string Version { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? IconBase64 { get; init; }
    public string InstallPath { get; init; } = string.Empty;
    public string DataPath { get; init; }
    public long EstimatedSizeBytes { get; init; }
    /// <summary>
    /// Defaults to true when an object initializer leaves it out.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public bool IsSystemOrBuiltin { get; init; }
}
