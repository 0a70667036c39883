/*
 * Finds the browser extensions installed for the current user and removes a chosen one after
 * copying it to a backup folder. GetExtensionsAsync runs the scan on a worker thread. Four
 * user-data roots under the local or roaming application-data folders are each read by a Chromium
 * or a Firefox reader. The readers add BrowserExtension records to one shared list, which is then
 * sorted by browser and name. Chromium names and descriptions are resolved through the extension's
 * _locales message files, and its icon is embedded as a data URI. RemoveExtensionAsync takes one
 * of those records and uses its InstallPath, DataPath, BrowserKey and ExtensionId to back up and
 * delete the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Strings;
using Braranex.Core.Models;

namespace Cleanup;

/// <summary>
/// Each call to GetExtensionsAsync builds a new list, and the readers write only to that list, so
/// separate scans do not share results.
/// </summary>
public sealed class ExtensionManager
{
    private readonly IFileSystem _fileSystem;

    public ExtensionManager(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Wraps the synchronous scan in Task.Run so the directory walks and JSON parsing stay off the
    /// caller's thread; the result is already sorted and is empty when none of the roots exist.
    /// </summary>
    public Task<IReadOnlyList<BrowserExtension>> GetExtensionsAsync()
    {
        return Task.Run(GetInstalledExtensions);
    }

    private IReadOnlyList<BrowserExtension> GetInstalledExtensions()
    {
        // One list is passed to every reader in turn, so later browsers append after earlier ones
        // until the final sort.
        var extensions = new List<BrowserExtension>();

        // Each browser has its own try block, so an error reading one root still lets the
        // remaining browsers be scanned; records added before the error stay in the list.
        try
        {
            // Chrome
            string chromeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
            ReadChromiumExtensions("Google Chrome", "Chrome", chromeRoot, extensions);
        }
        catch
        {
            // Ignore missing roots
        }

        try
        {
            // Edge
            string edgeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data");
            ReadChromiumExtensions("Microsoft Edge", "Edge", edgeRoot, extensions);
        }
        catch
        {
            // Ignore missing roots
        }

        try
        {
            // Uses the same Chromium layout as Chrome and Edge, with the vendor folder, product
            // folder, display name and key taken from StringTable.
            string chromiumRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString318(), StringTable.GetString594(), "User Data");
            ReadChromiumExtensions(StringTable.GetString649(), StringTable.GetString650(), chromiumRoot, extensions);
        }
        catch
        {
            // Ignore missing roots
        }

        try
        {
            // Firefox
            string firefoxRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
            ReadFirefoxExtensions(firefoxRoot, extensions);
        }
        catch
        {
            // Ignore missing roots
        }

        // Sorting by display name puts "Google Chrome" before "Microsoft Edge", which comes before
        // "Mozilla Firefox"; within a browser, records are ordered by extension name.
        return extensions
            .OrderBy(x => x.Browser)
            .ThenBy(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// Walks the Default profile and every "Profile *" folder under one Chromium user-data root and
    /// adds one record per extension folder per profile, so an extension installed in two profiles
    /// appears twice with different Id values.
    /// </summary>
    private void ReadChromiumExtensions(string browserDisplayName, string browserKey, string userDataRoot, List<BrowserExtension> extensions)
    {
        if (!Directory.Exists(userDataRoot))
        {
            return;
        }

        var profileDirs = new List<DirectoryInfo>();
        var defaultProfile = new DirectoryInfo(Path.Combine(userDataRoot, "Default"));
        if (defaultProfile.Exists)
        {
            profileDirs.Add(defaultProfile);
        }

        var root = new DirectoryInfo(userDataRoot);
        // The wildcard matches folders such as "Profile 1" and "Profile 12"; folders with other
        // names in the root are not scanned.
        foreach (var dir in root.GetDirectories("Profile *"))
        {
            profileDirs.Add(dir);
        }

        foreach (var profileDir in profileDirs)
        {
            string extensionRoot = Path.Combine(profileDir.FullName, "Extensions");
            if (!Directory.Exists(extensionRoot))
            {
                continue;
            }

            // Each child of Extensions is named by the extension id and holds one folder per
            // installed version.
            foreach (var extDir in new DirectoryInfo(extensionRoot).GetDirectories())
            {
                string extensionId = extDir.Name;

                // The version folder with the most recent last-write time is taken as the current
                // one.
                var versionDirs = extDir.GetDirectories()
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .ToList();

                // An id folder with no version folders yields no record.
                if (versionDirs.Count == 0)
                {
                    continue;
                }

                var latestVersionDir = versionDirs[0];
                // Only the chosen version folder's manifest is read; if it has none, the extension
                // is skipped.
                string manifestPath = Path.Combine(latestVersionDir.FullName, "manifest.json");

                if (!File.Exists(manifestPath))
                {
                    continue;
                }

                // Any read or parse error inside this block drops only this extension, and the
                // loop goes on with the next id folder.
                try
                {
                    string rawManifest = File.ReadAllText(manifestPath);
                    using var doc = JsonDocument.Parse(rawManifest);
                    var manifestRoot = doc.RootElement;

                    // Missing or null fields fall back: the name to the folder id, the version to
                    // the version folder's name, and the description to empty.
                    string resolvedName = manifestRoot.TryGetProperty("name", out var n) ? n.GetString() ?? extensionId : extensionId;
                    string resolvedVersion = manifestRoot.TryGetProperty("version", out var v) ? v.GetString() ?? latestVersionDir.Name : latestVersionDir.Name;
                    string resolvedDescription = manifestRoot.TryGetProperty("description", out var d) ? d.GetString() ?? string.Empty : string.Empty;

                    // The property name comes from StringTable; a missing property leaves the
                    // locale null, and the resolver then starts with its fixed English tags.
                    string? defaultLocale = manifestRoot.TryGetProperty(StringTable.GetString600(), out var locale) ? locale.GetString() : null;

                    string localizedName = ResolveChromiumLocalizedString(latestVersionDir.FullName, resolvedName, defaultLocale);
                    string localizedDescription = ResolveChromiumLocalizedString(latestVersionDir.FullName, resolvedDescription, defaultLocale);
                    string? iconBase64 = ResolveChromiumIconBase64(latestVersionDir.FullName, manifestRoot);

                    long estimatedSize = 0;
                    try
                    {
                        // The size covers every version folder under the id folder, not just the
                        // latest one; an error while enumerating leaves the estimate at zero
                        // rather than dropping the extension.
                        estimatedSize = extDir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                    }
                    catch { }

                    // DataPath is set only when this folder exists, which lets removal skip the
                    // data step when the extension kept no local settings.
                    string possibleDataPath = Path.Combine(profileDir.FullName, "Local Extension Settings", extensionId);

                    // A record is marked system or built-in when the id is not 32 characters long
                    // or the name is still a __MSG_ placeholder after localization; a 32-character
                    // id with the name "My Tool" gives false.
                    bool isSystem = extensionId.Length != 32 || 
                                    localizedName.StartsWith("__MSG_") ||
                                    localizedName.StartsWith("__MSG_messages_");

                    // The composite Id joins browser key, profile folder name and extension id
                    // with "|", as in "Edge|Profile 1|" followed by the id, so records stay
                    // distinct across browsers and profiles.
                    extensions.Add(new BrowserExtension
                    {
                        Id = $"{browserKey}|{profileDir.Name}|{extensionId}",
                        ExtensionId = extensionId,
                        Browser = browserDisplayName,
                        BrowserKey = browserKey,
                        ProfileName = profileDir.Name,
                        ProfilePath = profileDir.FullName,
                        Name = localizedName,
                        Version = resolvedVersion,
                        Description = localizedDescription,
                        IconBase64 = iconBase64,
                        InstallPath = latestVersionDir.FullName,
                        DataPath = Directory.Exists(possibleDataPath) ? possibleDataPath : null,
                        EstimatedSizeBytes = estimatedSize,
                        IsEnabled = true,
                        IsSystemOrBuiltin = isSystem
                    });
                }
                catch
                {
                    // Skip malformed extension
                }
            }
        }
    }

    /// <summary>
    /// Returns empty for blank input and returns the value unchanged unless it has the form
    /// __MSG_key__. Otherwise it looks the key up in messages.json files: first the manifest's
    /// default locale, then en_US, en and en_GB, then every locale folder.
    /// </summary>
    private static string ResolveChromiumLocalizedString(string extensionPath, string value, string? defaultLocale)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The checks ignore case, so "__msg_Name__" is also treated as a placeholder.
        if (!value.StartsWith("__MSG_", StringComparison.OrdinalIgnoreCase) ||
            !value.EndsWith("__", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // Strips the six-character "__MSG_" prefix and the trailing "__"; for example
        // "__MSG_appName__" gives "appName". If no translation is found, the value is returned
        // unchanged, still in __MSG_ form.
        string rawKey = value[6..^2];
        string localesRoot = Path.Combine(extensionPath, "_locales");
        // Without a _locales folder nothing can be resolved, so the placeholder is returned.
        if (!Directory.Exists(localesRoot))
        {
            return value;
        }

        var localeTags = new List<string>();
        if (!string.IsNullOrWhiteSpace(defaultLocale))
        {
            localeTags.Add(defaultLocale);
        }

        localeTags.AddRange(new[] { "en_US", "en", "en_GB" });

        foreach (string locale in localeTags)
        {
            string messagesPath = Path.Combine(localesRoot, locale, "messages.json");
            if (!File.Exists(messagesPath))
            {
                continue;
            }

            // A file without the key, or with a blank message, falls through to the next locale.
            string? localized = TryReadLocalizedValue(messagesPath, rawKey);
            if (!string.IsNullOrWhiteSpace(localized))
            {
                return localized;
            }
        }

        // Try any other remaining locale folders.
        try
        {
            // This pass also revisits folders already tried. An error while listing ends the
            // search, and the placeholder is returned.
            foreach (string localeDir in Directory.GetDirectories(localesRoot))
            {
                string messagesPath = Path.Combine(localeDir, "messages.json");
                if (!File.Exists(messagesPath))
                {
                    continue;
                }

                string? localized = TryReadLocalizedValue(messagesPath, rawKey);
                if (!string.IsNullOrWhiteSpace(localized))
                {
                    return localized;
                }
            }
        }
        catch
        {
            // Ignore malformed locale files
        }

        return value;
    }

    /// <summary>
    /// Matches the top-level key without regard to case, so "APPNAME" matches "appName", and
    /// returns that entry's "message" string. Returns null for a missing key, for a key without a
    /// message, or for a file that cannot be read or parsed.
    /// </summary>
    private static string? TryReadLocalizedValue(string messagesPath, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(messagesPath));
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.TryGetProperty("message", out var messageElement))
                    {
                        return messageElement.GetString();
                    }
                }
            }
        }
        catch
        {
            // Ignore malformed locale files
        }

        return null;
    }

    /// <summary>
    /// Picks the largest declared icon from the manifest's icons map, reads that file and returns
    /// it as a data URI such as "data:image/png;base64,..."; a missing map, a missing or empty
    /// file, or any error gives null, so the record has no icon.
    /// </summary>
    private static string? ResolveChromiumIconBase64(string extensionPath, JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("icons", out var icons) || icons.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Sizes are tried from largest to smallest; a size whose path is blank is passed over
            // and the search continues.
            string[] preferredSizes = new[] { "128", "64", "48", "32", "24", "16" };
            string? iconPath = null;

            foreach (string size in preferredSizes)
            {
                if (icons.TryGetProperty(size, out var iconElement) && iconElement.ValueKind == JsonValueKind.String)
                {
                    iconPath = iconElement.GetString();
                    if (!string.IsNullOrWhiteSpace(iconPath))
                    {
                        break;
                    }
                }
            }

            // When none of the listed sizes gives a path, the first entry in manifest order with a
            // non-blank path is used, for example in a manifest that declares only "256".
            if (string.IsNullOrWhiteSpace(iconPath))
            {
                foreach (var icon in icons.EnumerateObject())
                {
                    iconPath = icon.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(iconPath))
                    {
                        break;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(iconPath))
            {
                return null;
            }

            // Manifest paths use forward slashes, so "images/icon.png" is converted to the
            // platform separator before being joined to the version folder.
            string absoluteIconPath = Path.Combine(extensionPath, iconPath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(absoluteIconPath))
            {
                return null;
            }

            byte[] iconBytes = File.ReadAllBytes(absoluteIconPath);
            if (iconBytes.Length == 0)
            {
                return null;
            }

            string extension = Path.GetExtension(absoluteIconPath).ToLowerInvariant();
            // The MIME type follows the file extension only; unknown extensions such as ".ico" are
            // labelled image/png.
            string mimeType = extension switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".svg" => "image/svg+xml",
                ".gif" => "image/gif",
                _ => "image/png"
            };

            return $"data:{mimeType};base64,{Convert.ToBase64String(iconBytes)}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads each Firefox profile's extensions.json and adds one record per add-on whose type is
    /// "extension" and whose id is not blank; other add-on types are left out. These records carry
    /// no icon and no DataPath.
    /// </summary>
    private void ReadFirefoxExtensions(string profilesRoot, List<BrowserExtension> extensions)
    {
        if (!Directory.Exists(profilesRoot))
        {
            return;
        }

        var profileDirs = new DirectoryInfo(profilesRoot).GetDirectories();
        foreach (var profileDir in profileDirs)
        {
            string extensionsJsonPath = Path.Combine(profileDir.FullName, "extensions.json");
            if (!File.Exists(extensionsJsonPath))
            {
                continue;
            }

            // One try covers the whole profile, so an error on any add-on entry stops the rest of
            // that profile's list, while other profiles are still read.
            try
            {
                string rawJson = File.ReadAllText(extensionsJsonPath);
                using var doc = JsonDocument.Parse(rawJson);
                if (!doc.RootElement.TryGetProperty("addons", out var addons) || addons.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var addon in addons.EnumerateArray())
                {
                    string? type = addon.TryGetProperty("type", out var t) ? t.GetString() : null;
                    // string.Equals accepts a null type, so add-ons with no type field are skipped
                    // rather than failing.
                    if (!string.Equals(type, "extension", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string? id = addon.TryGetProperty("id", out var idElem) ? idElem.GetString() : null;
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    string resolvedVersion = addon.TryGetProperty("version", out var v) ? v.GetString() ?? string.Empty : string.Empty;
                    string locationType = addon.TryGetProperty("location", out var loc) ? loc.GetString() ?? string.Empty : string.Empty;

                    // Location strings containing "app-builtin" or "system" mark the add-on as
                    // built-in; "app-profile" holds the extensions that the user installed.
                    bool isSystem = locationType.Contains("app-builtin", StringComparison.OrdinalIgnoreCase) || locationType.Contains("system", StringComparison.OrdinalIgnoreCase);

                    // The name starts as the id and is replaced by defaultLocale.name when that is
                    // present; a null value there keeps the id.
                    string resolvedName = id;
                    string resolvedDescription = string.Empty;
                    if (addon.TryGetProperty("defaultLocale", out var defLoc) && defLoc.ValueKind == JsonValueKind.Object)
                    {
                        if (defLoc.TryGetProperty("name", out var localName))
                        {
                            resolvedName = localName.GetString() ?? id;
                        }
                        if (defLoc.TryGetProperty("description", out var localDesc))
                        {
                            resolvedDescription = localDesc.GetString() ?? string.Empty;
                        }
                    }

                    // Two layouts are checked: a packed id.xpi file or an unpacked id folder under
                    // the profile's extensions folder. The file wins; if neither exists,
                    // InstallPath is empty and removal has no files to move.
                    string installPath = Path.Combine(profileDir.FullName, "extensions", id + ".xpi");
                    string possibleDataPath = Path.Combine(profileDir.FullName, "extensions", id);
                    string finalInstallPath = File.Exists(installPath) ? installPath : (Directory.Exists(possibleDataPath) ? possibleDataPath : string.Empty);

                    // The size is the .xpi length or the summed folder contents, matching
                    // whichever path InstallPath took; it stays zero when neither exists.
                    long estimatedSize = 0;
                    if (File.Exists(installPath))
                    {
                        estimatedSize = new FileInfo(installPath).Length;
                    }
                    else if (Directory.Exists(possibleDataPath))
                    {
                        try
                        {
                            estimatedSize = new DirectoryInfo(possibleDataPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                        }
                        catch { }
                    }

                    extensions.Add(new BrowserExtension
                    {
                        Id = $"Firefox|{profileDir.Name}|{id}",
                        ExtensionId = id,
                        Browser = "Mozilla Firefox",
                        BrowserKey = "Firefox",
                        ProfileName = profileDir.Name,
                        ProfilePath = profileDir.FullName,
                        Name = resolvedName,
                        Version = resolvedVersion,
                        Description = resolvedDescription,
                        IconBase64 = null,
                        InstallPath = finalInstallPath,
                        DataPath = null,
                        EstimatedSizeBytes = estimatedSize,
                        IsEnabled = true,
                        IsSystemOrBuiltin = isSystem
                    });
                }
            }
            catch
            {
                // Skip malformed extension
            }
        }
    }

    /// <summary>
    /// Runs on a worker thread and returns true when every step finishes, or false at the first
    /// failing step. Files are copied into a new backup folder under the product's CleanupBackup
    /// folder and then deleted from the browser's folders.
    /// </summary>
    public Task<bool> RemoveExtensionAsync(BrowserExtension extension)
    {
        return Task.Run(() =>
        {
            try
            {
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The folder name joins a StringTable prefix, the browser key, the extension id
                // and a 17-digit UTC timestamp down to milliseconds, so repeated removals of the
                // same extension get separate folders.
                string extensionDir = Path.Combine(localApp, Branding.ProductName, "CleanupBackup", $"{StringTable.GetString966()}{extension.BrowserKey}_{extension.ExtensionId}_{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
                // The backup folder is created first, so it exists even when nothing is later
                // copied into it.
                Directory.CreateDirectory(extensionDir);

                // 1. Move to snapshot backup folder
                if (!string.IsNullOrWhiteSpace(extension.InstallPath) && Directory.Exists(extension.InstallPath))
                {
                    // If the install path is a version directory, move its parent folder (the extension directory)
                    // to backup instead of just deleting it.
                    string? parentDir = Directory.GetParent(extension.InstallPath)?.FullName;
                    // For a Chromium record, InstallPath is Extensions/id/version, whose parent is
                    // named after the id, so the whole id folder with every version is moved. For
                    // an unpacked Firefox folder the parent is named extensions, so the folder
                    // itself is moved.
                    string pathToMove = (parentDir != null && Path.GetFileName(parentDir).Equals(extension.ExtensionId, StringComparison.OrdinalIgnoreCase)) 
                        ? parentDir 
                        : extension.InstallPath;

                    // If copying fails, the partial backup stays and the source is still deleted;
                    // only a failed delete makes the call return false.
                    try
                    {
                        string backupInstallSubDir = Path.Combine(extensionDir, "extension_files");
                        CopyDirectory(pathToMove, backupInstallSubDir);
                        Directory.Delete(pathToMove, true);
                    }
                    catch
                    {
                        // Fallback to straight deletion
                        try { Directory.Delete(pathToMove, true); } catch { return false; }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(extension.InstallPath) && File.Exists(extension.InstallPath))
                {
                    // A packed Firefox .xpi is copied into the backup folder under its own file
                    // name and then deleted; any error here returns false.
                    try
                    {
                        string backupInstallSubFile = Path.Combine(extensionDir, Path.GetFileName(extension.InstallPath));
                        File.Copy(extension.InstallPath, backupInstallSubFile, true);
                        File.Delete(extension.InstallPath);
                    }
                    catch { return false; }
                }

                // 2. Backup/Move Local Extension Settings (only for Chromium extensions)
                if (!string.IsNullOrWhiteSpace(extension.DataPath) && Directory.Exists(extension.DataPath))
                {
                    // The copy and the delete share one try, so a copy error leaves the data
                    // folder in place and returns false.
                    try
                    {
                        string backupDataDir = Path.Combine(extensionDir, "extension_data");
                        CopyDirectory(extension.DataPath, backupDataDir);
                        Directory.Delete(extension.DataPath, true);
                    }
                    catch { return false; }
                }

                // Reports true only when the steps above went through; a failed delete, or a
                // failed copy of a packed file or of the data folder, returned false.
                return true;
            }
            catch
            {
                // Errors outside the inner blocks, such as failing to create the backup folder,
                // also report false instead of faulting the task.
                return false;
            }
        });
    }

    /// <summary>
    /// Recursively copies files and then subfolders into destDir, overwriting same-named files and
    /// creating folders as needed; a missing source copies nothing. Errors are not caught here, so
    /// they reach RemoveExtensionAsync's handlers.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        var dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists)
        {
            return;
        }

        Directory.CreateDirectory(destDir);

        foreach (var file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destDir, file.Name);
            file.CopyTo(targetFilePath, true);
        }

        foreach (var subDir in dir.GetDirectories())
        {
            string newDestDir = Path.Combine(destDir, subDir.Name);
            CopyDirectory(subDir.FullName, newDestDir);
        }
    }
}
