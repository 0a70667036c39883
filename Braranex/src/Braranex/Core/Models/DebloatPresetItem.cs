/*
 * Immutable record that pairs a preset debloat entry with whether a matching installed app was
 * found.
 */
namespace Braranex.Core.Models;

public sealed record DebloatPresetItem(
    string Id,
    string DisplayName,
    string PackagePattern,
    DebloatCategory Category,
    string Description,
    string SafetyNote,
    bool IsInstalled,
    InstalledApp? MatchedApp
);
