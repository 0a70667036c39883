/*
 * Lists programs registered under the Windows Uninstall key, reading it through IRegistryAccess
 * from the 64-bit and 32-bit views of LocalMachine and the default view of CurrentUser. Each
 * subkey is read as a snapshot and filtered by display name, system-component markers and the
 * presence of an uninstall command. It is then turned into an InstalledApp from the snapshot
 * values. IFileSystem supplies a fallback install date and a last-used time from file timestamps.
 * Entries from different hives are not merged.
 */
using Braranex.Core.Abstractions;
using Braranex.Core.Models;

namespace Cleanup;

public sealed class RegistryAppScanner
{
    private const string UninstallKeyRelativePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly IRegistryAccess _registryAccess;
    private readonly IFileSystem _fileSystem;

    public RegistryAppScanner(
        IRegistryAccess registryAccess,
        IFileSystem fileSystem)
    {
        _registryAccess = registryAccess;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// includeSystemComponents also keeps entries that have neither uninstall string.
    /// </summary>
    public IReadOnlyList<InstalledApp> ScanRegistryApps(bool includeSystemComponents = false)
    {
        var apps = new List<InstalledApp>();

        ScanHive(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry64, AppSource.Win32Registry64, includeSystemComponents, apps);
        ScanHive(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry32, AppSource.Win32Registry32, includeSystemComponents, apps);
        ScanHive(RegistryHiveKind.CurrentUser, RegistryViewKind.Default, AppSource.Win32UserRegistry, includeSystemComponents, apps);

        return apps;
    }

    private void ScanHive(
        RegistryHiveKind hive,
        RegistryViewKind view,
        AppSource source,
        bool includeSystemComponents,
        List<InstalledApp> apps)
    {
        // ScanHive appends to the shared list, so the order of results follows the three calls in
        // ScanRegistryApps.
        foreach (var subKeyName in _registryAccess.EnumerateSubKeys(hive, UninstallKeyRelativePath, view))
        {
            var relativePath = $@"{UninstallKeyRelativePath}\{subKeyName}";
            var snapshot = _registryAccess.ReadKeySnapshot(hive, relativePath, view);
            if (snapshot is null)
            {
                continue;
            }

            var displayName = GetString(snapshot, RegistryValueNames.DisplayName);
            if (string.IsNullOrWhiteSpace(displayName))
            {
                continue;
            }

            // An entry is flagged when SystemComponent parses as 1 or when ParentKeyName or
            // ReleaseType holds any text. The flag is stored on the app even when such entries are
            // included.
            var isSystemComponent = GetInt(snapshot, "SystemComponent") == 1 ||
                                    !string.IsNullOrWhiteSpace(GetString(snapshot, "ParentKeyName")) ||
                                    !string.IsNullOrWhiteSpace(GetString(snapshot, "ReleaseType"));
            if (isSystemComponent && !includeSystemComponents)
            {
                continue;
            }

            var uninstallString = GetString(snapshot, RegistryValueNames.UninstallString);
            var quietUninstallString = GetString(snapshot, RegistryValueNames.QuietUninstallString);
            // Entries with neither uninstall string are skipped unless system components were
            // requested.
            if (string.IsNullOrWhiteSpace(uninstallString) &&
                string.IsNullOrWhiteSpace(quietUninstallString) &&
                !includeSystemComponents)
            {
                continue;
            }

            var installLocation = NormalizeInstallLocation(GetString(snapshot, RegistryValueNames.InstallLocation));
            var displayIcon = GetString(snapshot, RegistryValueNames.DisplayIcon);
            // The product code and framework come from UninstallResolver, which also gets the
            // subkey name and the source.
            var productCode = UninstallResolver.ExtractProductCode(uninstallString, subKeyName);

            var framework = UninstallResolver.DetectFramework(
                uninstallString,
                quietUninstallString,
                productCode,
                source,
                null);

            // EstimatedSize is stored in kilobytes, so 2048 becomes 2,097,152 bytes; zero,
            // negative or unparseable values give 0.
            var estimatedSizeKb = GetLong(snapshot, RegistryValueNames.EstimatedSize);
            var estimatedSize = estimatedSizeKb > 0 ? estimatedSizeKb * 1024 : 0;
            // When InstallDate is missing or not in yyyyMMdd form, the install folder's last write
            // time from IFileSystem is used.
            var installDate = ParseInstallDate(GetString(snapshot, RegistryValueNames.InstallDate));
            if (installDate is null && !string.IsNullOrWhiteSpace(installLocation))
            {
                installDate = _fileSystem.GetLastWriteTime(installLocation);
            }

            DateTimeOffset? lastUsed = null;
            // LastUsedDate is the creation time of the executable named in DisplayIcon. It stays
            // null when DisplayIcon doesn't name an existing .exe.
            var probePath = ExtractExecutablePath(displayIcon);
            if (!string.IsNullOrWhiteSpace(probePath) && _fileSystem.FileExists(probePath))
            {
                lastUsed = _fileSystem.GetCreationTime(probePath);
            }

            // Id joins the source enum name and the subkey, e.g. Win32Registry32:SomeApp, so the
            // same subkey seen in two views yields two distinct ids.
            apps.Add(new InstalledApp
            {
                Id = $"{source}:{subKeyName}",
                DisplayName = displayName.Trim(),
                Publisher = GetString(snapshot, RegistryValueNames.Publisher)?.Trim() ?? string.Empty,
                Version = GetString(snapshot, RegistryValueNames.DisplayVersion)?.Trim() ?? string.Empty,
                Source = source,
                Framework = framework,
                InstallLocation = installLocation,
                UninstallString = uninstallString,
                QuietUninstallString = quietUninstallString,
                DisplayIcon = displayIcon,
                RegistryKeyPath = snapshot.FullPath,
                ProductCode = productCode,
                EstimatedSizeBytes = estimatedSize,
                InstallDate = installDate,
                LastUsedDate = lastUsed,
                IsSystemComponent = isSystemComponent
            });
        }
    }

    private static string? GetString(RegistryKeySnapshot snapshot, string name)
    {
        // Any stored value is returned via ToString, so a numeric value comes back as its decimal
        // text; a missing name gives null.
        if (!snapshot.Values.TryGetValue(name, out var value))
        {
            return null;
        }

        return value?.ToString();
    }

    private static int GetInt(RegistryKeySnapshot snapshot, string name)
    {
        // Parses the value's text form; missing, null or non-numeric values give 0. GetLong below
        // follows the same rule.
        if (!snapshot.Values.TryGetValue(name, out var value) || value is null)
        {
            return 0;
        }

        return int.TryParse(value.ToString(), out var result) ? result : 0;
    }

    private static long GetLong(RegistryKeySnapshot snapshot, string name)
    {
        if (!snapshot.Values.TryGetValue(name, out var value) || value is null)
        {
            return 0;
        }

        return long.TryParse(value.ToString(), out var result) ? result : 0;
    }

    private static string? NormalizeInstallLocation(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }

        // Trims whitespace and surrounding quotes before expanding environment variables, then
        // drops trailing backslashes, so "C:\Tools\Foo\" with quotes becomes C:\Tools\Foo. A value
        // made only of quotes or backslashes ends as null.
        var expanded = Environment.ExpandEnvironmentVariables(rawPath.Trim().Trim('"'));
        var normalized = expanded.TrimEnd('\\');
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static string? ExtractExecutablePath(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        var raw = displayIcon.Trim();
        // Text after the last comma is cut as an icon index, e.g. "C:\App\app.exe",0 gives
        // C:\App\app.exe. A comma at position 0 is left in place.
        var commaIndex = raw.LastIndexOf(',');
        if (commaIndex > 0)
        {
            raw = raw[..commaIndex];
        }

        raw = raw.Trim().Trim('"');

        // Only paths ending in .exe are returned, so an .ico or .dll icon gives null and no
        // last-used time.
        return raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? raw : null;
    }

    public static DateTimeOffset? ParseInstallDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Accepts exactly the yyyyMMdd form and reads it as midnight UTC; any other text gives
        // null.
        if (DateTime.TryParseExact(
            raw.Trim(),
            "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsed))
        {
            return new DateTimeOffset(parsed, TimeSpan.Zero);
        }

        return null;
    }
}
