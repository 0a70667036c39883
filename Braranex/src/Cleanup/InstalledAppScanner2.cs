/*
 * Collects installed applications from sources outside the Windows uninstall registry: Steam
 * library manifests, Epic Games Launcher item files, Scoop app folders, Chocolatey package
 * folders, and loose folders under Apps directories. ScanAllSources runs the four package-manager
 * scanners first and gathers their install locations together with the caller's known paths. It
 * runs the portable scan last, so folders already reported are not listed again. Each scanner
 * builds its own list, skips items that fail to read or parse, and returns whatever it had
 * gathered if a wider error stops it.
 */
using System.Text.RegularExpressions;
using Braranex.Core.Models;

namespace Cleanup;

public sealed partial class InstalledAppScanner2
{
    /// <summary>
    /// Matches one quoted key, then whitespace, then a quoted value, as in "name" "Some Game".
    /// Braces and nesting are ignored, so every leaf pair in a VDF or ACF text is found in document
    /// order, whatever block it sits in. Keys must be non-empty; values may be empty.
    /// </summary>
    [GeneratedRegex(@"""(?<k>[^""]+)""\s+""(?<v>[^""]*)""", RegexOptions.Compiled)]
    private static partial Regex VdfPairRegex();

    /// <summary>
    /// Returns only what these file-based scanners find. Registry entries are not added here; their
    /// paths serve only to keep the portable scan from reporting those folders again.
    /// </summary>
    public IReadOnlyList<InstalledApp> ScanAllSources(IReadOnlySet<string> existingRegistryPaths)
    {
        var results = new List<InstalledApp>();
        results.AddRange(ScanSteamApps());
        results.AddRange(ScanEpicApps());
        results.AddRange(ScanScoopApps());
        results.AddRange(ScanChocolateyApps());

        // Build set of paths already tracked by the registry/other scanners
        var trackedPaths = new HashSet<string>(existingRegistryPaths, StringComparer.OrdinalIgnoreCase);
        // Install locations go through NormalizePath so they match the trimmed, lowercased form
        // that ScanPortableApps looks up. The caller's paths are added as given, and the set
        // ignores case either way.
        foreach (var app in results)
            if (!string.IsNullOrWhiteSpace(app.InstallLocation))
                trackedPaths.Add(NormalizePath(app.InstallLocation));

        // Must run after the other scanners, because it relies on trackedPaths already holding
        // their locations.
        results.AddRange(ScanPortableApps(trackedPaths));
        return results;
    }

    // -----------------------------------------------------------------------
    // Steam
    // -----------------------------------------------------------------------

    public IReadOnlyList<InstalledApp> ScanSteamApps(string? steamRootOverride = null)
    {
        // The override lets a caller point at a specific Steam root instead of the registry or
        // Program Files lookup done by ReadSteamInstallPath.
        var apps = new List<InstalledApp>();
        // Any exception outside a single manifest ends the scan, but the apps gathered so far are
        // still returned after the catch.
        try
        {
            var steamRoot = steamRootOverride ?? ReadSteamInstallPath();
            if (string.IsNullOrWhiteSpace(steamRoot) || !Directory.Exists(steamRoot))
                return apps;

            // The main install is always a library root. The case-insensitive set keeps a root
            // that libraryfolders.vdf lists again from being scanned twice.
            var libraryRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { steamRoot };

            // libraryfolders.vdf may declare additional Steam library roots
            var vdfPath = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdfPath))
            {
                var vdfContent = File.ReadAllText(vdfPath);
                // Only pairs keyed "path" are used, wherever they occur in the file's nested
                // blocks.
                foreach (Match m in VdfPairRegex().Matches(vdfContent))
                {
                    if (!m.Groups["k"].Value.Equals("path", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // VDF stores each backslash doubled, so the text D:\\Games becomes D:\Games.
                    // Roots that don't exist on disk are dropped.
                    var lib = m.Groups["v"].Value.Replace(@"\\", @"\").Trim();
                    if (Directory.Exists(lib))
                        libraryRoots.Add(lib);
                }
            }

            // Shared across all libraries, so an app id already emitted from one library is
            // skipped when another library also has a manifest for it.
            var seenAppIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var library in libraryRoots)
            {
                var steamappsDir = Path.Combine(library, "steamapps");
                if (!Directory.Exists(steamappsDir))
                    continue;

                // Each manifest is handled inside its own try, so an unreadable or malformed file
                // skips only that app.
                foreach (var manifest in Directory.EnumerateFiles(steamappsDir, "appmanifest_*.acf"))
                {
                    try
                    {
                        // ParseVdf flattens the manifest into one dictionary; when a key occurs
                        // more than once, the last value wins.
                        var pairs = ParseVdf(File.ReadAllText(manifest));
                        if (!pairs.TryGetValue("appid", out var appId) || string.IsNullOrWhiteSpace(appId))
                            continue;
                        if (!pairs.TryGetValue("name", out var name) || string.IsNullOrWhiteSpace(name))
                            continue;
                        if (appId == "228980")   // Steamworks Common Redistributables
                            continue;
                        if (!seenAppIds.Add(appId))
                            continue;

                        pairs.TryGetValue("installdir", out var installDir);
                        // The game folder is expected under steamapps\common of the same library.
                        // It is kept in the app record only if it exists on disk.
                        var installLocation = string.IsNullOrWhiteSpace(installDir)
                            ? null
                            : Path.Combine(steamappsDir, "common", installDir);

                        // SizeOnDisk is taken as a byte count; a missing or unparseable value
                        // leaves 0.
                        long estimatedSize = 0;
                        if (pairs.TryGetValue("SizeOnDisk", out var sizeStr) &&
                            long.TryParse(sizeStr, out var sizeLong))
                        {
                            estimatedSize = sizeLong;
                        }

                        // Version reads "build " plus buildid, e.g. buildid 4821 gives "build
                        // 4821", and is empty when buildid is absent. The uninstall string is
                        // SteamUninstallUriPrefix followed by the app id.
                        apps.Add(new InstalledApp
                        {
                            Id = SteamIdPrefix + appId,
                            DisplayName = name.Trim(),
                            Publisher = "Steam",
                            Version = pairs.TryGetValue("buildid", out var bid) ? "build " + bid : string.Empty,
                            Source = AppSource.Steam,
                            Framework = InstallerFramework.Steam,
                            InstallLocation = installLocation is not null && Directory.Exists(installLocation) ? installLocation : null,
                            UninstallString = SteamUninstallUriPrefix + appId,
                            EstimatedSizeBytes = estimatedSize
                        });
                    }
                    catch { /* ignore one malformed manifest */ }
                }
            }
        }
        catch { /* ignore enumeration errors */ }
        return apps;
    }

    // -----------------------------------------------------------------------
    // Epic Games Launcher
    // -----------------------------------------------------------------------

    public IReadOnlyList<InstalledApp> ScanEpicApps(string? manifestsDirOverride = null)
    {
        // Reads the launcher's .item manifests from the ProgramData folder unless an override
        // directory is given; a missing directory yields an empty list.
        var apps = new List<InstalledApp>();
        try
        {
            var manifestsDir = manifestsDirOverride ??
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Epic", "EpicGamesLauncher", "Data", "Manifests");

            if (!Directory.Exists(manifestsDir))
                return apps;

            // Deduplicates by AppName, ignoring case, so two manifests for the same app give one
            // entry; the first file enumerated wins.
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var manifestFile in Directory.EnumerateFiles(manifestsDir, "*.item"))
            {
                try
                {
                    // GetString throws when a property is not a JSON string or null, and
                    // TryGetInt64 throws when InstallSize is not a number. Either way, the
                    // per-manifest catch skips that whole manifest.
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifestFile));
                    var root = doc.RootElement;

                    if (!root.TryGetProperty("DisplayName", out var dnEl))
                        continue;
                    var displayName = dnEl.GetString()?.Trim();
                    if (string.IsNullOrWhiteSpace(displayName))
                        continue;

                    // AppName falls back to the manifest file name without .item when the property
                    // is absent or null. It feeds both the Id and the uninstall URI.
                    var appName = root.TryGetProperty("AppName", out var anEl)
                        ? (anEl.GetString() ?? Path.GetFileNameWithoutExtension(manifestFile))
                        : Path.GetFileNameWithoutExtension(manifestFile);

                    if (!seenNames.Add(appName))
                        continue;

                    // Trailing backslashes are trimmed. A missing property leaves the location
                    // null, and the folder's existence is not checked here.
                    var installLocation = root.TryGetProperty("InstallLocation", out var ilEl)
                        ? ilEl.GetString()?.TrimEnd('\\')
                        : null;

                    var version = root.TryGetProperty("AppVersionString", out var vEl)
                        ? (vEl.GetString() ?? string.Empty).Trim()
                        : string.Empty;

                    var estimatedSize = root.TryGetProperty("InstallSize", out var sizeEl) &&
                                        sizeEl.TryGetInt64(out var sizeVal)
                        ? sizeVal
                        : 0L;

                    // Uri.EscapeDataString escapes AppName before it goes into the launcher URI,
                    // so a space in the name is sent as %20.
                    apps.Add(new InstalledApp
                    {
                        Id = EpicIdPrefix + appName,
                        DisplayName = displayName,
                        Publisher = "Epic Games",
                        Version = version,
                        Source = AppSource.EpicGames,
                        Framework = InstallerFramework.EpicGames,
                        InstallLocation = installLocation,
                        UninstallString = EpicUninstallUriTemplate + Uri.EscapeDataString(appName) + EpicUninstallUriSuffix,
                        EstimatedSizeBytes = estimatedSize
                    });
                }
                catch { /* ignore malformed manifest */ }
            }
        }
        catch { /* ignore */ }
        return apps;
    }

    // -----------------------------------------------------------------------
    // Scoop
    // -----------------------------------------------------------------------

    public IReadOnlyList<InstalledApp> ScanScoopApps(string? scoopAppsDirOverride = null)
    {
        var apps = new List<InstalledApp>();
        try
        {
            // With an override, only that directory is scanned. Otherwise the per-user apps folder
            // is listed before the global one under ProgramData. Because seenNames is filled in
            // that order, a per-user install hides a global install of the same name.
            var appsDirs = new List<string>();

            if (!string.IsNullOrWhiteSpace(scoopAppsDirOverride))
            {
                appsDirs.Add(scoopAppsDirOverride);
            }
            else
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrWhiteSpace(userProfile))
                    appsDirs.Add(Path.Combine(userProfile, "scoop", "apps"));

                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(programData))
                    appsDirs.Add(Path.Combine(programData, "scoop", "apps"));
            }

            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var appsDir in appsDirs)
            {
                if (!Directory.Exists(appsDir))
                    continue;

                foreach (var appDir in Directory.EnumerateDirectories(appsDir))
                {
                    var appName = Path.GetFileName(appDir);
                    // A folder named scoop is the tool's own install and is not reported as an
                    // app.
                    if (string.IsNullOrWhiteSpace(appName) || appName.Equals("scoop", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!seenNames.Add(appName))
                        continue;

                    // The app is located through its current folder. When that folder is missing,
                    // the app folder itself becomes the location below.
                    var currentDir = Path.Combine(appDir, "current");
                    var manifestPath = Path.Combine(currentDir, "manifest.json");

                    var version = string.Empty;
                    var description = string.Empty;
                    // A missing or unparsable manifest.json leaves version and description empty
                    // instead of dropping the app.
                    if (File.Exists(manifestPath))
                    {
                        try
                        {
                            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifestPath));
                            var root = doc.RootElement;
                            if (root.TryGetProperty("version", out var vEl))
                                version = vEl.GetString() ?? string.Empty;
                            if (root.TryGetProperty("description", out var dEl))
                                description = dEl.GetString() ?? string.Empty;
                        }
                        catch { }
                    }

                    var installLocation = Directory.Exists(currentDir) ? currentDir : appDir;
                    // Publisher is the Scoop name only when the manifest had a description;
                    // otherwise it is the unknown-developer text. Both uninstall strings are the
                    // same command, e.g. scoop uninstall git. The size comes from a directory walk
                    // capped at 500 files.
                    apps.Add(new InstalledApp
                    {
                        Id = ScoopIdPrefix + appName,
                        DisplayName = appName,
                        Publisher = string.IsNullOrWhiteSpace(description)
                            ? UnknownDeveloperFallback
                            : ScoopPublisherName,
                        Version = version,
                        Source = AppSource.Scoop,
                        Framework = InstallerFramework.Scoop,
                        InstallLocation = installLocation,
                        UninstallString = ScoopUninstallCommandPrefix + appName,
                        QuietUninstallString = ScoopUninstallCommandPrefix + appName,
                        EstimatedSizeBytes = CalculateDirectoryBytes(installLocation)
                    });
                }
            }
        }
        catch { }
        return apps;
    }

    // -----------------------------------------------------------------------
    // Chocolatey
    // -----------------------------------------------------------------------

    public IReadOnlyList<InstalledApp> ScanChocolateyApps(string? chocoLibDirOverride = null)
    {
        var apps = new List<InstalledApp>();
        try
        {
            // Each subfolder of the lib directory is treated as one package; by default, lib sits
            // under ProgramData.
            var chocoLib = chocoLibDirOverride ??
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "chocolatey", "lib");

            if (!Directory.Exists(chocoLib))
                return apps;

            foreach (var packageDir in Directory.EnumerateDirectories(chocoLib))
            {
                try
                {
                    // Only the package folder's top level is searched, and if several .nuspec
                    // files exist, the first one enumerated is used. With none, the folder name
                    // stands in for both id and title.
                    var nuspecFile = Directory.EnumerateFiles(packageDir, "*.nuspec", SearchOption.TopDirectoryOnly)
                        .FirstOrDefault();

                    var packageId = Path.GetFileName(packageDir);
                    if (string.IsNullOrWhiteSpace(packageId))
                        continue;

                    var displayName = packageId;
                    string displayId = packageId;
                    var version = string.Empty;
                    var publisher = "Chocolatey Community";

                    if (nuspecFile is not null)
                    {
                        // XDocument.Load throws on malformed XML, and the per-package catch turns
                        // that into skipping the package.
                        var nuspecDoc = System.Xml.Linq.XDocument.Load(nuspecFile);
                        // Elements are looked up in the root's default namespace, so nuspec files
                        // that declare an xmlns still resolve metadata, id, title, version and
                        // authors.
                        var ns = nuspecDoc.Root?.GetDefaultNamespace() ?? System.Xml.Linq.XNamespace.None;
                        var metadataEl = nuspecDoc.Root?.Element(ns + "metadata");
                        if (metadataEl is not null)
                        {
                            // A missing id falls back to the folder name, a missing or blank title
                            // falls back to that id, and missing authors fall back to the
                            // community publisher.
                            displayId = metadataEl.Element(ns + "id")?.Value.Trim() ?? packageId;
                            displayName = metadataEl.Element(ns + "title")?.Value.Trim();
                            if (string.IsNullOrWhiteSpace(displayName))
                                displayName = displayId;
                            version = metadataEl.Element(ns + "version")?.Value.Trim() ?? string.Empty;
                            publisher = metadataEl.Element(ns + "authors")?.Value.Trim() ?? "Chocolatey Community";
                        }
                    }

                    // An id ending in "Chocolatey" is skipped when a folder named by what comes
                    // before the suffix exists; for "FooChocolatey" it looks for "Foo".
                    if (displayId.Length > 10 && displayId.EndsWith("Chocolatey", StringComparison.OrdinalIgnoreCase) &&
                        Directory.Exists(Path.Combine(chocoLib, displayId.Substring(0, displayId.Length - 10))))
                        continue;

                    // The uninstall command targets displayId with -y to confirm prompts, e.g.
                    // choco uninstall git -y. It is used for both the normal and the quiet
                    // uninstall string.
                    apps.Add(new InstalledApp
                    {
                        Id = ChocolateyIdPrefix + displayId,
                        DisplayName = displayName,
                        Publisher = publisher,
                        Version = version,
                        Source = AppSource.Chocolatey,
                        Framework = InstallerFramework.Chocolatey,
                        InstallLocation = packageDir,
                        UninstallString = ChocolateyUninstallCommandPrefix + displayId + ChocolateyUninstallCommandSuffix,
                        QuietUninstallString = ChocolateyUninstallCommandPrefix + displayId + ChocolateyUninstallCommandSuffix,
                        EstimatedSizeBytes = CalculateDirectoryBytes(packageDir)
                    });
                }
                catch { /* ignore malformed package */ }
            }
        }
        catch { }
        return apps;
    }

    // -----------------------------------------------------------------------
    // Portable / standalone apps
    // -----------------------------------------------------------------------

    public IReadOnlyList<InstalledApp> ScanPortableApps(
        IReadOnlySet<string> knownPaths,
        IEnumerable<string>? rootsOverride = null)
    {
        var apps = new List<InstalledApp>();
        try
        {
            // Without an override, the roots are the Apps folders under the user profile and under
            // local application data.
            var roots = rootsOverride?.ToList() ??
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Apps"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps"),
            ];

            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                    continue;

                foreach (var subDir in Directory.EnumerateDirectories(root))
                {
                    // The lookup uses the normalized form and the set's own comparer.
                    // ScanAllSources passes a case-insensitive set of normalized locations, so a
                    // folder another scanner already reported is skipped.
                    var normalized = NormalizePath(subDir);
                    if (knownPaths.Contains(normalized))
                        continue;

                    var folderName = Path.GetFileName(subDir);
                    if (string.IsNullOrWhiteSpace(folderName))
                        continue;

                    // Must contain at least one .exe to be a real app
                    var exes = Directory
                        .EnumerateFiles(subDir, PortableExecutableSearchPattern, SearchOption.TopDirectoryOnly)
                        .Where(f =>
                        {
                            // Executables whose names contain -install or unins, e.g.
                            // unins000.exe, are ignored. Only the folder's top level is searched.
                            var name = Path.GetFileName(f);
                            return !name.Contains("-install", StringComparison.OrdinalIgnoreCase) &&
                                   !name.Contains("unins", StringComparison.OrdinalIgnoreCase);
                        })
                        .ToList();

                    // A folder with no remaining executable is not reported.
                    if (exes.Count == 0)
                        continue;

                    // The first qualifying executable becomes the icon. No version or uninstall
                    // string is set for portable entries.
                    apps.Add(new InstalledApp
                    {
                        Id = PortableIdPrefix + folderName,
                        DisplayName = folderName,
                        Publisher = PortablePublisherFallback,
                        Source = AppSource.Portable,
                        Framework = InstallerFramework.Portable,
                        InstallLocation = subDir,
                        DisplayIcon = exes[0],
                        EstimatedSizeBytes = CalculateDirectoryBytes(subDir)
                    });
                }
            }
        }
        catch { }
        return apps;
    }

    // -----------------------------------------------------------------------
    // Private helpers
    // -----------------------------------------------------------------------

    private static string? ReadSteamInstallPath()
    {
        try
        {
            // The HKCU Steam key can store the path with forward slashes. They are turned into
            // backslashes, and the result is used only if that folder exists.
            using var steamKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SteamRegistryRelativePath);
            var raw = steamKey?.GetValue(SteamRegistryInstallPathValue) as string;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var normalized = raw.Replace('/', '\\').Trim();
                if (Directory.Exists(normalized))
                    return normalized;
            }
        }
        catch { }

        // When the registry gives nothing usable or cannot be read, this falls back to Steam under
        // Program Files (x86), and to null when that folder is missing too.
        var pf86 = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Steam");
        return Directory.Exists(pf86) ? pf86 : null;
    }

    private static Dictionary<string, string> ParseVdf(string content)
    {
        // Keys compare ignoring case, so SizeOnDisk and sizeondisk are the same lookup. Nested
        // blocks are flattened, and a repeated key keeps its last value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in VdfPairRegex().Matches(content))
            result[m.Groups["k"].Value] = m.Groups["v"].Value;
        return result;
    }

    private static long CalculateDirectoryBytes(string path)
    {
        try
        {
            // Sums file lengths recursively but stops after 500 files, so large folders get a
            // lower bound: a folder with 1200 files reports only the first 500 enumerated. An
            // unreadable file adds no bytes but still counts toward the cap. A failure in the
            // enumeration itself returns 0 and discards the partial sum.
            long bytes = 0;
            int fileCount = 0;
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try { bytes += new FileInfo(file).Length; } catch { }
                if (++fileCount >= 500) break;
            }
            return bytes;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Trims, drops trailing slashes of either kind and lowercases, e.g. " C:\Apps\Tool\ " becomes
    /// "c:\apps\tool".
    /// </summary>
    private static string NormalizePath(string path)
        => path.Trim().TrimEnd('\\', '/').ToLowerInvariant();

    /// <summary>
    /// Key under HKEY_CURRENT_USER and the value name that ReadSteamInstallPath reads.
    /// </summary>
    private const string SteamRegistryRelativePath = @"SOFTWARE\Valve\Steam";
    private const string SteamRegistryInstallPathValue = "SteamPath";
    /// <summary>
    /// Each source's Id prefix keeps ids apart across scanners, e.g. Steam_ plus the app id.
    /// </summary>
    private const string SteamIdPrefix = "Steam_";
    private const string SteamUninstallUriPrefix = "steam://uninstall/";

    private const string EpicIdPrefix = "Epic_";
    private const string EpicUninstallUriTemplate = "com.epicgames.launcher://apps/";
    private const string EpicUninstallUriSuffix = "?action=uninstall&silent=false";

    private const string ScoopIdPrefix = "Scoop_";
    private const string ScoopUninstallCommandPrefix = @"scoop uninstall ";
    private const string ScoopPublisherName = "Scoop";

    private const string ChocolateyIdPrefix = "Chocolatey_";
    private const string ChocolateyUninstallCommandPrefix = @"choco uninstall ";
    private const string ChocolateyUninstallCommandSuffix = " -y";

    private const string PortableIdPrefix = "Portable_";
    private const string PortableExecutableSearchPattern = "*.exe";
    private const string PortablePublisherFallback = "Portable Application";
    private const string UnknownDeveloperFallback = "Unknown Developer";
}
