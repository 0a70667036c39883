using System.Diagnostics.CodeAnalysis;

namespace Braranex.Core.Models;

/// <summary>
/// One package entry from a winget export document.
/// </summary>
/// <param name="PackageIdentifier">
/// Winget package identifier, for example <c>Google.Chrome</c>.
/// </param>
public sealed record WingetExportPackage(
    string PackageIdentifier);

/// <summary>
/// Named winget package source from an export document.
/// </summary>
/// <param name="Name">
/// Source name, for example <c>winget</c> or a reference-store name.
/// </param>
/// <param name="Type">
/// Source type, for example <c>Microsoft.PreIndexed.Package</c> or
/// <c>Microsoft.Rest</c>.
/// </param>
public sealed record WingetExportSourceDetails(
    string Name,
    string Type);

/// <summary>
/// One source entry from a winget export document.
/// </summary>
/// <param name="Packages">Packages exported from the source.</param>
/// <param name="SourceDetails">Source metadata block.</param>
public sealed record WingetExportSource(
    IReadOnlyList<WingetExportPackage> Packages,
    WingetExportSourceDetails SourceDetails);

/// <summary>
/// Complete winget export document model for <c>winget-export.json</c>.
/// </summary>
/// <param name="Schema">Export schema URI.</param>
/// <param name="CreationDate">Timestamp when Winget created the export.</param>
/// <param name="Sources">Package sources covered by the export.</param>
public sealed record WingetExportDocument(
    string Schema,
    DateTimeOffset CreationDate,
    IReadOnlyList<WingetExportSource> Sources);

/// <summary>
/// Represents one application entry discovered on the endpoint from any
/// supported install registry, winget, Store, or MSIX source.
/// </summary>
public sealed record InstalledApp
{
    /// <summary>
    /// Publisher and Version default to empty strings when an object initializer leaves them out.
    /// </summary>
    public InstalledApp()
    {
        Publisher = string.Empty;
        Version = string.Empty;
    }

    /// <summary>
    /// Id and DisplayName are required, so every object initializer must set both.
    /// </summary>
    public required string Id { get; init; }
    public required string DisplayName { get; init; }

    public string Publisher { get; init; }
    public string Version { get; init; }
    /// <summary>
    /// If left unset, Source and Framework hold their enum's zero value.
    /// </summary>
    public AppSource Source { get; init; }
    public InstallerFramework Framework { get; init; }
    public string? InstallLocation { get; init; }
    public string? UninstallString { get; init; }
    public string? QuietUninstallString { get; init; }
    public string? DisplayIcon { get; init; }
    public string? IconBase64 { get; init; }
    public string? RegistryKeyPath { get; init; }
    public string? ProductCode { get; init; }
    public string? PackageFullName { get; init; }
    public string? PackageFamilyName { get; init; }
    public string? WingetId { get; init; }
    /// <summary>
    /// Size in bytes, held as long so large installs fit.
    /// </summary>
    public long EstimatedSizeBytes { get; init; }
    public DateTimeOffset? InstallDate { get; init; }
    public DateTimeOffset? LastUsedDate { get; init; }
    public bool IsSystemComponent { get; init; }
    /// <summary>
    /// Derived from Source and not settable; only AppxUwp counts as a Store app.
    /// </summary>
    public bool IsWindowsStoreApp => Source == AppSource.AppxUwp;
    public bool HasInstallMonitorManifest { get; init; }

    public bool SupportsSilentUninstall
    {
        get
        {
            // A quiet uninstall string that is null, empty or only whitespace counts as missing,
            // so silent removal is then inferred from the installer framework alone.
            if (string.IsNullOrWhiteSpace(QuietUninstallString))
            {
                return Framework
                    is InstallerFramework.InnoSetup
                        or InstallerFramework.Wix
                        or InstallerFramework.Nsis
                        or InstallerFramework.InstallShield
                        or InstallerFramework.WixBurn
                        or InstallerFramework.Squirrel
                        or InstallerFramework.AdvancedInstaller
                        or InstallerFramework.Electron
                        or InstallerFramework.WindowsImaging
                        or InstallerFramework.WixPack;
            }

            // Any non-blank quiet uninstall string is taken as silent support, whatever the
            // framework.
            return true;
        }
    }
}
