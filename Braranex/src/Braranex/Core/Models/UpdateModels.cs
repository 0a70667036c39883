namespace Braranex.Core.Models;

/// <summary>
/// Result of an update check; Error is set, and UpdateAvailable false, when the check failed.
/// </summary>
public sealed record UpdateInfo
{
    public required string CurrentVersion { get; init; }
    public required string LatestVersion { get; init; }
    public bool UpdateAvailable { get; init; }
    public required string ReleaseTag { get; init; }
    public required string ReleaseUrl { get; init; }
    public string? DownloadUrl { get; init; }
    public string? InstallerFileName { get; init; }
    /// <summary>
    /// Zero when not set; a long holds sizes beyond 2 GB.
    /// </summary>
    public long InstallerSizeBytes { get; init; }
    public string? ReleaseNotes { get; init; }
    public string? PublishedAt { get; init; }
    /// <summary>
    /// DateTime does not enforce its Kind, so whoever sets this must supply a UTC value.
    /// </summary>
    public DateTime CheckedAtUtc { get; init; }
    public string? Error { get; init; }
}

public sealed record UpdateInstallResult
{
    public bool Started { get; init; }
    public string? InstallerPath { get; init; }
    public string? Error { get; init; }
}

public sealed record UpdateDownloadProgress
{
    public long BytesReceived { get; init; }
    public long TotalBytes { get; init; }
    public double Percent { get; init; }
    /// <summary>
    /// Starts empty rather than null, so it can be shown without a null check.
    /// </summary>
    public string Stage { get; init; } = string.Empty;
}
