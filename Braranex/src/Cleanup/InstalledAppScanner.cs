/*
 * Gathers installed applications from the registry, MSI products, packages and extra sources, then
 * merges them into one list without duplicates. Winget entries are looked up by display name and
 * set as each app's winget id. The three listings and the winget read run concurrently and are
 * awaited together. Results are merged in a fixed order: registry, then MSI, then packages. Extra
 * sources are scanned after that and filtered against the merged apps, and the list is returned
 * sorted by display name, ignoring case.
 */
namespace Cleanup;

using Braranex.Core.Models;

public sealed class InstalledAppScanner
{
    private readonly RegistryAppScanner registryScanner;
    private readonly MsiProductReader msiReader;
    private readonly AppxPackageReader appxReader;
    private readonly CommandOutputParser wingetParser;
    private readonly InstalledAppScanner2 extraSourcesScanner = new InstalledAppScanner2();

    /// <summary>
    /// Only the registry scanner receives the registry and file system, and the process runner goes
    /// to the winget parser.
    /// </summary>
    public InstalledAppScanner(
        IRegistryAccess registry,
        IFileSystem fileSystem,
        IProcessRunner processRunner)
    {
        this.registryScanner = new RegistryAppScanner(registry, fileSystem);
        this.msiReader = new MsiProductReader();
        this.appxReader = new AppxPackageReader();
        this.wingetParser = new CommandOutputParser(processRunner);
    }

    public async Task<IReadOnlyList<InstalledApp>> GetInstalledAppsAsync(
        bool includeSystemComponents = false,
        bool includeWingetUpdates = true,
        CancellationToken cancellationToken = default)
    {
        Task<IReadOnlyList<InstalledApp>> registryTask = Task.Run(() =>
            this.registryScanner.ScanRegistryApps(includeSystemComponents), cancellationToken);

        Task<IReadOnlyList<InstalledApp>> msiTask = Task.Run(
            () => this.msiReader.ListInstalledApps(), cancellationToken);

        Task<IReadOnlyList<InstalledApp>> packageTask = Task.Run(
            () => this.appxReader.ListInstalledPackages(includeSystemComponents), cancellationToken);

        // When winget updates are not wanted, an empty map is used, so later lookups find nothing.
        Task<IReadOnlyDictionary<string, string>> wingetTask = includeWingetUpdates
            ? this.wingetParser.ReadColumnValuesAsync(cancellationToken)
            : Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());

        await Task.WhenAll(registryTask, msiTask, packageTask, wingetTask);

        Dictionary<string, InstalledApp> merged = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> knownMsiProductCodes = new(StringComparer.OrdinalIgnoreCase);

        foreach (InstalledApp app in registryTask.Result)
        {
            // Registry entries with the same name, version and source, compared ignoring case,
            // collapse to one, with the later entry replacing the earlier.
            string key = $"{app.DisplayName}|{app.Version}|{app.Source}";
            merged[key] = app;
            if (!string.IsNullOrWhiteSpace(app.ProductCode))
            {
                knownMsiProductCodes.Add(app.ProductCode);
            }
        }

        // An MSI product whose product code the registry already reported is skipped, so the
        // registry entry wins.
        foreach (InstalledApp app in msiTask.Result)
        {
            if (!string.IsNullOrWhiteSpace(app.ProductCode)
                && knownMsiProductCodes.Contains(app.ProductCode))
            {
                continue;
            }

            string key = $"appx|{app.ProductCode ?? app.DisplayName}";
            merged.TryAdd(key, app);
        }

        foreach (InstalledApp app in packageTask.Result)
        {
            if (app.IsSystemComponent && !includeSystemComponents)
            {
                continue;
            }

            string key = $"steam|{app.PackageFamilyName}";
            merged.TryAdd(key, app);
        }

        HashSet<string> knownLocations = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> knownNames = new(StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, string> wingetUpdates = wingetTask.Result;
        List<InstalledApp> result = new(merged.Count);
        foreach (InstalledApp app in merged.Values)
        {
            // Trailing slashes are trimmed so that C:\Apps\Foo\ and C:\Apps\Foo count as one
            // location when extra sources are checked.
            if (!string.IsNullOrWhiteSpace(app.InstallLocation))
            {
                knownLocations.Add(app.InstallLocation.TrimEnd('\\', '/'));
            }

            knownNames.Add(app.DisplayName.Trim());

            if (wingetUpdates.TryGetValue(app.DisplayName, out string? upgradeId))
            {
                result.Add(app with { WingetId = upgradeId });
            }
            else
            {
                result.Add(app);
            }
        }

        // The extra scan receives the known locations, so it must run after the merge loop has
        // filled them.
        IReadOnlyList<InstalledApp> extraList = await Task.Run(
            () => this.extraSourcesScanner.ScanAllSources(knownLocations), cancellationToken);
        foreach (InstalledApp app in extraList)
        {
            string? location = app.InstallLocation?.TrimEnd('\\', '/');
            if (!string.IsNullOrWhiteSpace(location) && knownLocations.Contains(location))
            {
                continue;
            }

            // Steam and Epic Games entries are dropped when an app with the same trimmed name is
            // already listed, even at another location.
            if ((app.Source == AppSource.Steam || app.Source == AppSource.EpicGames)
                && knownNames.Contains(app.DisplayName.Trim()))
            {
                continue;
            }

            if (wingetUpdates.TryGetValue(app.DisplayName, out string? extraUpgradeId))
            {
                result.Add(app with { WingetId = extraUpgradeId });
            }
            else
            {
                result.Add(app);
            }
        }

        return result
            .OrderBy(app => app.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
