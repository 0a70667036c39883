/*
 * Matches an executable path, an uninstall hint or a display name to one entry of a
 * caller-supplied installed-apps list, and resolves desktop shortcuts and file hashes for the same
 * cleanup flow. FindInstalledApp tries its strongest evidence first: containment in an install
 * location, then text in DisplayIcon or UninstallString, then the parent folder, and last a hint
 * name filtered by publisher. FindInstalledAppByName reuses it before falling back to display-name
 * comparisons. IsSystemPath and IsExcludedExecutable act as guards, so broad roots and excluded
 * command names never anchor a match. The class has no mutable state; its only field is a
 * read-only name set.
 */
using System.Security.Cryptography;
using App.Strings;
using Braranex.Core.Models;

namespace Cleanup;

public static class AppLookup
{
/// <summary>
/// Case-insensitive set of file stems; lookups compare against names stripped of folder and
/// extension, so entries only match in that form.
/// </summary>
private static readonly HashSet<string> ExcludedExecutableNames = new(StringComparer.OrdinalIgnoreCase)
{
StringTable.GetString62(),
StringTable.GetString63(),
StringTable.GetString64(),
StringTable.GetString65(),
StringTable.GetString66(),
StringTable.GetString67(),
StringTable.GetString68(),
StringTable.GetString69(),
StringTable.GetString70(),
StringTable.GetString71(),
StringTable.GetString72(),
StringTable.GetString73(),
StringTable.GetString74(),
StringTable.GetString75(),
StringTable.GetString76(),
StringTable.GetString77(),
StringTable.GetString78(),
StringTable.GetString79(),
StringTable.GetString80(),
StringTable.GetString81(),
StringTable.GetString82(),
StringTable.GetString83(),
StringTable.GetString84(),
StringTable.GetString85(),
StringTable.GetString86()
};

public static bool IsExcludedExecutable(string filePath)
{
if (string.IsNullOrWhiteSpace(filePath))
{
return false;
}

// Trimming comes first so surrounding spaces don't defeat the match, e.g. " C:\x\foo.exe " becomes
// "foo".
var commandName = Path.GetFileNameWithoutExtension(filePath.Trim());
return ExcludedExecutableNames.Contains(commandName);
}

/// <summary>
/// Blank input counts as a system path, so callers treat an unknown location as off-limits.
/// </summary>
public static bool IsSystemPath(string path)
{
if (string.IsNullOrWhiteSpace(path))
{
return true;
}

var normalized = ProtectionChecker.NormalizePath(path);

// Catches a bare drive designator such as "C:", provided NormalizePath leaves the value ending in
// a colon.
if (normalized.Length <= 3 && normalized.EndsWith(':'))
{
return true;
}

var windowsRoot = ProtectionChecker.NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
if (string.IsNullOrWhiteSpace(windowsRoot))
{
windowsRoot = StringTable.GetString47();
}
// Appending the GetString48 suffix before the prefix test means only paths continuing past the
// root with that suffix match, not any name that merely shares the root's leading characters.
if (normalized.Equals(windowsRoot, StringComparison.OrdinalIgnoreCase) ||
normalized.StartsWith(windowsRoot + StringTable.GetString48(), StringComparison.OrdinalIgnoreCase))
{
return true;
}

// Unlike the Windows root, these are matched by equality only: the folders themselves are system
// paths but their subfolders are not. Special folders that resolve to blank are dropped.
var protectedRoots = new[]
{
Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString49()),
StringTable.GetString50(),
StringTable.GetString51(),
StringTable.GetString52(),
StringTable.GetString53()
}
.Where(static root => !string.IsNullOrWhiteSpace(root))
.Select(ProtectionChecker.NormalizePath);

return protectedRoots.Any(root => normalized.Equals(root, StringComparison.OrdinalIgnoreCase));
}

public static InstalledApp? FindInstalledApp(
string? executablePath,
string? uninstallHint,
string? publisher,
IEnumerable<InstalledApp> installedApps)
{
// Materialised once because the list is enumerated by several stages below.
var apps = installedApps as IReadOnlyList<InstalledApp> ?? installedApps.ToList();
if (apps.Count == 0)
{
return null;
}

// An excluded hint disables every stage, including the path-based ones.
if (IsExcludedExecutable(uninstallHint))
{
return null;
}

if (!string.IsNullOrWhiteSpace(executablePath))
{
var normalizedExecutable = ProtectionChecker.NormalizePath(executablePath);
var executableFileName = Path.GetFileName(normalizedExecutable);
if (executableFileName.Equals(StringTable.GetString54(), StringComparison.OrdinalIgnoreCase))
return null;

// Longest install location first, so the most specific nested install wins: with "C:\Apps" and
// "C:\Apps\Tool" both containing the executable, "C:\Apps\Tool" is chosen. The length and
// system-path checks stop a drive root or Program Files from claiming everything.
var exact = apps
.Where(static app => !string.IsNullOrWhiteSpace(app.InstallLocation))
.OrderByDescending(static app => app.InstallLocation.Length)
.FirstOrDefault(app =>
{
var installLocation = ProtectionChecker.NormalizePath(app.InstallLocation!);
return installLocation.Length >= 4 &&
!IsSystemPath(installLocation) &&
normalizedExecutable.StartsWith(installLocation + StringTable.GetString48(), StringComparison.OrdinalIgnoreCase);
});
if (exact != null)
{
return exact;
}

// Plain substring match on the full path; the first app in list order wins.
var textMatch = apps.FirstOrDefault(app =>
(!string.IsNullOrWhiteSpace(app.DisplayIcon) && app.DisplayIcon.Contains(normalizedExecutable, StringComparison.OrdinalIgnoreCase)) ||
(!string.IsNullOrWhiteSpace(app.UninstallString) && app.UninstallString.Contains(normalizedExecutable, StringComparison.OrdinalIgnoreCase)));
if (textMatch != null)
{
return textMatch;
}

// The parent is skipped when it is a system path, e.g. an executable sitting directly in Program
// Files would otherwise match every app whose strings mention that folder.
var parent = Path.GetDirectoryName(normalizedExecutable);
if (!string.IsNullOrWhiteSpace(parent) && !IsSystemPath(parent))
{
var parentMatch = apps.FirstOrDefault(app =>
(!string.IsNullOrWhiteSpace(app.DisplayIcon) && app.DisplayIcon.Contains(parent, StringComparison.OrdinalIgnoreCase)) ||
(!string.IsNullOrWhiteSpace(app.UninstallString) && app.UninstallString.Contains(parent, StringComparison.OrdinalIgnoreCase)));
if (parentMatch != null)
{
return parentMatch;
}
}
}

// Hint names (without folder and extension) shorter than three characters would match too many
// display names.
if (string.IsNullOrWhiteSpace(uninstallHint) || Path.GetFileNameWithoutExtension(uninstallHint).Length < 3)
{
return null;
}

var hintName = Path.GetFileNameWithoutExtension(uninstallHint);
if (IsExcludedExecutable(hintName))
{
return null;
}

// The publisher filter is lenient: it passes when either side is blank or when either contains the
// other, so "Foo" and "Foo Inc" agree.
var publisherNameMatch = apps.FirstOrDefault(app =>
app.DisplayName.Contains(hintName, StringComparison.OrdinalIgnoreCase) &&
(string.IsNullOrWhiteSpace(publisher) ||
string.IsNullOrWhiteSpace(app.Publisher) ||
app.Publisher!.Contains(publisher, StringComparison.OrdinalIgnoreCase) ||
publisher.Contains(app.Publisher, StringComparison.OrdinalIgnoreCase)));

return publisherNameMatch;
}

public static InstalledApp? FindInstalledAppByName(
string? executablePath,
string? displayName,
string? publisher,
IEnumerable<InstalledApp> installedApps)
{
var apps = installedApps as IReadOnlyList<InstalledApp> ?? installedApps.ToList();
if (apps.Count == 0)
{
return null;
}

if (!string.IsNullOrWhiteSpace(executablePath))
{
var executableName = Path.GetFileNameWithoutExtension(executablePath);
// The executable's stem doubles as the hint, so the hint-name stage also runs on it.
var exact = FindInstalledApp(
executablePath,
uninstallHint: executableName,
publisher: publisher,
installedApps: apps);
if (exact != null)
{
return exact;
}
}

if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length < 3)
{
return null;
}

var nameCompact = NormalizeText(displayName);
// Exact match on the trimmed name, or on the compacted form, e.g. "Foo-Bar 2" and "foobar2" both
// compact to "foobar2".
var exactName = apps.FirstOrDefault(app =>
app.DisplayName.Equals(displayName.Trim(), StringComparison.OrdinalIgnoreCase) ||
NormalizeText(app.DisplayName).Equals(nameCompact, StringComparison.OrdinalIgnoreCase));
if (exactName != null)
{
return exactName;
}

// Containment in either direction, or compacted containment when the compact name has at least
// four characters; the closest length wins and ties keep list order because OrderBy is stable.
var ranked = apps
.Where(app =>
app.DisplayName.Contains(displayName.Trim(), StringComparison.OrdinalIgnoreCase) ||
displayName.Trim().Contains(app.DisplayName, StringComparison.OrdinalIgnoreCase) ||
(nameCompact.Length >= 4 && NormalizeText(app.DisplayName).Contains(nameCompact, StringComparison.OrdinalIgnoreCase)))
.OrderBy(app => Math.Abs(app.DisplayName.Length - displayName.Trim().Length))
.FirstOrDefault();

return ranked;
}

public static string? FindDesktopShortcut(string fileName, IEnumerable<string>? desktopDirsOverride = null)
{
if (string.IsNullOrWhiteSpace(fileName))
{
return null;
}

var normalized = fileName.Trim();
var desktopDirs = desktopDirsOverride?.ToArray() ?? new[]
{
Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
};

// Order sets precedence: the three suffixed names are tried before the bare name.
var candidateNames = new[]
{
normalized + StringTable.GetString55(),
normalized + StringTable.GetString56(),
normalized + StringTable.GetString24(),
normalized
};

// Missing directories are skipped; within each directory, exact candidate names are tried before
// the stem scan, and the first directory listed wins.
foreach (var dir in desktopDirs.Where(static d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d)))
{
foreach (var candidateName in candidateNames)
{
try
{
var path = Path.Combine(dir, candidateName);
if (File.Exists(path))
{
return path;
}
}
catch
{
// Ignore invalid desktop paths.
}
}

try
{
// Falls back to any file whose stem matches, whatever its extension, taking the first one
// enumerated.
var stemMatch = Directory.EnumerateFiles(dir)
.FirstOrDefault(path => Path.GetFileNameWithoutExtension(path).Equals(normalized, StringComparison.OrdinalIgnoreCase));
if (stemMatch != null)
{
return stemMatch;
}
}
catch
{
// Ignore inaccessible directories.
}
}

return null;
}

public static string? ResolveShortcutTarget(string? shortcutPath)
{
if (string.IsNullOrWhiteSpace(shortcutPath) || !File.Exists(shortcutPath))
{
return null;
}

var extension = Path.GetExtension(shortcutPath);
// Files with this extension are their own target.
if (extension.Equals(StringTable.GetString24(), StringComparison.OrdinalIgnoreCase))
{
return shortcutPath;
}

if (extension.Equals(StringTable.GetString56(), StringComparison.OrdinalIgnoreCase))
{
try
{
string? url = null;
string? iconFile = null;
// Later lines overwrite earlier ones, so the last non-empty value of each key wins; the URL is
// preferred over the icon file.
foreach (var line in File.ReadLines(shortcutPath))
{
if (line.StartsWith(StringTable.GetString57(), StringComparison.OrdinalIgnoreCase))
{
var value = line.Substring(StringTable.GetString57().Length).Trim();
if (!string.IsNullOrWhiteSpace(value))
{
url = value;
}
}
else if (line.StartsWith(StringTable.GetString58(), StringComparison.OrdinalIgnoreCase))
{
var value = line.Substring(StringTable.GetString58().Length).Trim();
if (!string.IsNullOrWhiteSpace(value))
{
iconFile = value;
}
}
}

return url ?? iconFile;
}
catch
{
return null;
}
}

if (extension.Equals(StringTable.GetString55(), StringComparison.OrdinalIgnoreCase))
{
try
{
// Late-bound COM object created from a ProgID; any failure, including a missing type, yields null.
var shellType = Type.GetTypeFromProgID(StringTable.GetString59());
if (shellType is null)
{
return null;
}

var shell = Activator.CreateInstance(shellType);
if (shell is null)
{
return null;
}

dynamic dynamicShell = shell;
dynamic? dynamicShortcut = dynamicShell.CreateShortcut(shortcutPath);
string? target = dynamicShortcut?.TargetPath as string;
return string.IsNullOrWhiteSpace(target) ? null : target;
}
catch
{
return null;
}
}

// Other extensions are returned unchanged.
return shortcutPath;
}

public static string? ComputeSha256(string? executablePath)
{
if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
{
return null;
}

try
{
// FileShare.ReadWrite allows hashing a file another process still holds open for writing; any I/O
// error yields null.
using var stream = new FileStream(executablePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
// Lowercase hex, 64 characters for a SHA-256 digest.
return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
}
catch
{
return null;
}
}

private static string NormalizeText(string value)
{
// Keeps letters and digits only, lowercased, so spacing and punctuation differences disappear.
return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
}
