using App.TaskScheduling;
using Braranex.Core.Abstractions;
using Braranex.Core.Models;
using Braranex.Core.Safety;

namespace Cleanup;

/// <summary>
/// Decides which leftover targets must never be removed because Windows or other programs rely on
/// them, and holds the path and name rules the scanners share.
/// </summary>
public sealed class ProtectionChecker
{
    /// <summary>
    /// Folder and key names too generic to tie a trace to one app.
    /// </summary>
    private static readonly HashSet<string> IgnoredNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Microsoft Corporation", "Windows", "Common Files", "Temp", "Packages", "Programs",
        "Program Files", "Program Files (x86)", "ProgramData", "AppData", "Local", "LocalLow", "Roaming",
        "Users", "Public", "Default", "System32", "SysWOW64", "Start Menu", "Startup", "Desktop",
        "Documents", "Downloads", "Cache", "Logs", "Installer", "Software", "Classes", "WOW6432Node",
        "Policies", "CLSID"
    };

    /// <summary>
    /// Keys below a hive that are shared by Windows and every program; the hive root is "".
    /// </summary>
    private static readonly HashSet<string> SharedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "SOFTWARE", @"SOFTWARE\Microsoft", @"SOFTWARE\Classes", @"SOFTWARE\WOW6432Node",
        @"SOFTWARE\WOW6432Node\Microsoft", @"SOFTWARE\Microsoft\Windows", @"SOFTWARE\Microsoft\Windows\CurrentVersion",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", Constants.UninstallRegistryRoot, @"SOFTWARE\Policies",
        "SYSTEM", @"SYSTEM\CurrentControlSet", @"SYSTEM\CurrentControlSet\Services", "CLSID"
    };

    /// <summary>
    /// Folders that are protected themselves; what lies below them is not, except under Windows.
    /// </summary>
    private static readonly Environment.SpecialFolder[] SharedFolders =
    [
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
        Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu,
        Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
        Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup,
        Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory
    ];

    private static readonly (string LongName, string ShortName)[] HiveAliases =
    [
        ("HKEY_LOCAL_MACHINE", "HKLM"), ("HKEY_CURRENT_USER", "HKCU"), ("HKEY_CLASSES_ROOT", "HKCR"), ("HKEY_USERS", "HKU")
    ];

    public SafetyEvaluation EvaluateLeftover(LeftoverItem item)
    {
        string? reason = item.Kind switch
        {
            LeftoverKind.RegistryKey or LeftoverKind.ShellExtension => EvaluateKey(item.TargetPath),
            LeftoverKind.ScheduledTask => item.TargetPath.TrimStart('\\').StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                ? "Windows' own scheduled tasks are never removed."
                : null,
            LeftoverKind.RegistryValue or LeftoverKind.WindowsService => null,
            _ => EvaluatePath(item.TargetPath)
        };
        return new SafetyEvaluation(reason is not null, reason);
    }

    private static string? EvaluateKey(string keyPath)
    {
        if (!RegistryService.TryParseKeyPath(keyPath, out var hive, out var subKey))
        {
            return null;
        }

        // Under HKEY_USERS each first-level key is a user's hive root.
        if (SharedKeys.Contains(subKey) || (hive == RegistryHiveKind.Users && !subKey.Contains('\\')))
        {
            return $"'{keyPath}' is a hive root or a key shared by Windows and other programs.";
        }

        return null;
    }

    private static string? EvaluatePath(string path)
    {
        string normalized = NormalizePath(path);
        if (normalized.Length == 0 || normalized.Equals(NormalizePath(Path.GetPathRoot(normalized) ?? string.Empty), StringComparison.OrdinalIgnoreCase))
        {
            return $"'{path}' is a drive root.";
        }

        string windows = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (windows.Length > 0 && (normalized.Equals(windows, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(windows + '\\', StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(windows + '/', StringComparison.OrdinalIgnoreCase)))
        {
            return $"'{path}' belongs to Windows.";
        }

        return SharedFolders
            .Select(folder => NormalizePath(Environment.GetFolderPath(folder)))
            .Any(folder => folder.Length > 0 && folder.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            ? $"'{path}' is a folder shared by Windows and other programs."
            : null;
    }

    /// <summary>
    /// Trims spaces and quotes, expands environment variables and drops trailing separators (a
    /// bare root such as "/" is kept); the case is left as it is, so the result still opens.
    /// </summary>
    public static string NormalizePath(string path)
    {
        string expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"').Trim());
        string trimmed = expanded.TrimEnd('\\', '/');
        return trimmed.Length == 0 ? expanded : trimmed;
    }

    public static bool IsIgnoredName(string name) => IgnoredNames.Contains(name.Trim());

    /// <summary>
    /// True when another app, by Id, has the same non-blank publisher.
    /// </summary>
    public static bool HasSamePublisherApp(string? publisher, string appId, IEnumerable<InstalledApp> apps)
        => !string.IsNullOrWhiteSpace(publisher)
           && apps.Any(app => !app.Id.Equals(appId, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(app.Publisher?.Trim(), publisher.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns a long hive name (HKEY_LOCAL_MACHINE\...) into the short form (HKLM\...) that the rest
    /// of the core writes; other paths come back unchanged.
    /// </summary>
    public static string ExpandPathAlias(string keyPath)
    {
        foreach (var (longName, shortName) in HiveAliases)
        {
            if (keyPath.StartsWith(longName, StringComparison.OrdinalIgnoreCase)
                && (keyPath.Length == longName.Length || keyPath[longName.Length] == '\\'))
            {
                return shortName + keyPath[longName.Length..];
            }
        }

        return keyPath;
    }
}
