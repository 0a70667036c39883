/*
 * Records for exporting the app list: one reports the outcome of a save, the other describes one
 * exported app.
 */
namespace Braranex.Core.Models;

/// <summary>
/// Error is optional and defaults to null when the constructor call omits it.
/// </summary>
public sealed record ExportAppListResult(
    bool Saved,
    string Path,
    string Format,
    int AppCount,
    string? Error = null
);

public sealed record ExportAppRow(
    string Id,
    string DisplayName,
    string Publisher,
    string Version,
    string Source,
    string Framework,
    long EstimatedSizeBytes,
    string InstallLocation,
    string WingetId,
    bool SupportsSilentUninstall
);
