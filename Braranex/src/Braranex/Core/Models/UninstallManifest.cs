namespace Braranex.Core.Models;

/// <summary>
/// What one recorded install created: files, folders, registry keys (short hive form, such as
/// HKLM\SOFTWARE\Vendor), services and scheduled task paths.
/// </summary>
public sealed record UninstallManifest
{
    public required string ManifestId { get; init; }

    public required string AppName { get; init; }

    public string? Publisher { get; init; }

    public string? InstallerPath { get; init; }

    public DateTimeOffset RecordedAtUtc { get; init; }

    public List<string> CreatedFiles { get; init; } = [];

    public List<string> CreatedDirectories { get; init; } = [];

    public List<string> CreatedRegistryKeys { get; init; } = [];

    public List<string> CreatedServices { get; init; } = [];

    public List<string> CreatedScheduledTasks { get; init; } = [];
}
