/*
 * Lists and changes three kinds of Windows autostart and shell items: Run values in the registry
 * and startup-folder files, scheduled tasks read through schtasks, and Explorer context menu keys.
 * Each Get method reads the registry, the file system or schtasks CSV output and builds entry
 * records whose Id, RegistryKeyPath or RegistryPath strings start with "HKCU\" or "HKLM\". The Set
 * and Delete methods take those records back and split the paths with ParseBaseKey. The protection
 * flags set while listing are checked again before any change is made. Failures come back as
 * SystemHygieneActionResult values rather than exceptions, except in DisableScheduledTask.
 */
using App.Strings;
using Microsoft.Win32;
using Braranex.Core.Abstractions;
using Braranex.Core.Models;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;

namespace Cleanup;

/// <summary>
/// The class keeps no instance state; its only fields are static read-only lookup sets, so one
/// instance can serve any number of calls.
/// </summary>
public sealed class SystemHygieneService : IScheduledTaskCatalog
{
    /// <summary>
    /// Run value names that DetermineProtection treats as protected, matched without regard to
    /// case; a protected entry can't be disabled or deleted.
    /// </summary>
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows Security",
        "SecurityHealthSystray",
        "WindowsDefender",
        "SmartScreen"
    };

    /// <summary>
    /// Context menu subkey names treated as protected in GetContextMenuEntries, compared without
    /// regard to case.
    /// </summary>
    private static readonly HashSet<string> CoreShellExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetString180(),
        StringTable.GetString181(),
        StringTable.GetString182(),
        StringTable.GetString183(),
        StringTable.GetString184(),
        StringTable.GetString185(),
        StringTable.GetString186(),
        StringTable.GetString187(),
        StringTable.GetString188(),
        StringTable.GetString189(),
        StringTable.GetString190(),
        StringTable.GetString191(),
        StringTable.GetString192(),
        StringTable.GetString193(),
        StringTable.GetString194(),
        StringTable.GetString81(),
        StringTable.GetString82(),
        StringTable.GetString195(),
        StringTable.GetString196(),
        StringTable.GetString197(),
        StringTable.GetString198(),
        StringTable.GetString199()
    };

    /// <summary>
    /// Gathers the four registry sources first and the two startup folders after them. Each reader
    /// swallows its own errors, so one unreadable source only leaves its entries out.
    /// </summary>
    public IReadOnlyList<StartupEntry> GetStartupEntries()
    {
        var items = new List<StartupEntry>();
        ReadRegistryAutoruns(Registry.CurrentUser, "HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", items);
        // No approved key is passed here, so IsStartupEnabled gets null and every entry from this
        // key is reported as enabled.
        ReadRegistryAutoruns(Registry.CurrentUser, "HKCU", StringTable.GetString104(), null, items);
        ReadRegistryAutoruns(Registry.LocalMachine, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", items);
        ReadRegistryAutoruns(Registry.LocalMachine, "HKLM", StringTable.GetString108(), StringTable.GetString109(), items);

        ReadFolderAutoruns(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Current User Startup Folder", items);
        ReadFolderAutoruns(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "All Users Startup Folder", items);

        // false sorts before true, so unprotected entries come first, then entries with a missing
        // target, then the rest by name.
        return items.OrderBy(x => x.IsProtected).ThenByDescending(x => x.TargetMissing).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Adds one StartupEntry for each non-empty value of the Run key. Any exception ends the loop
    /// silently, and entries added before it stay in the list.
    /// </summary>
    private static void ReadRegistryAutoruns(RegistryKey hive, string hiveName, string keyPath, string? approvedSubKeyPath, List<StartupEntry> entries)
    {
        try
        {
            using var key = hive.OpenSubKey(keyPath, false);
            if (key == null) return;
            
            // The approved key is optional; when it is null or absent, IsStartupEnabled treats
            // every value as enabled.
            using var approvedKey = !string.IsNullOrEmpty(approvedSubKeyPath) ? hive.OpenSubKey(approvedSubKeyPath, false) : null;

            foreach (var name in key.GetValueNames())
            {
                var command = key.GetValue(name)?.ToString();
                if (string.IsNullOrWhiteSpace(command)) continue;

                var executablePath = ExtractExecutablePath(command);
                var isEnabled = IsStartupEnabled(approvedKey, name);
                // A target counts as missing only when a path was extracted and no file exists
                // there; a null path is not reported as missing.
                var missing = !string.IsNullOrEmpty(executablePath) && !File.Exists(executablePath);
                var publisher = ExtractPublisher(executablePath);
                var isProtected = DetermineProtection(name, executablePath);

                // RegistryKeyPath holds the hive prefix plus the key, for example
                // "HKCU\Software\...\Run". DeleteStartupEntry splits it back with ParseBaseKey,
                // and SetStartupEntryEnabled compares it to choose the approved key.
                entries.Add(new StartupEntry
                {
                    Id = $"{hiveName}\\{keyPath}\\{name}",
                    Name = name,
                    Command = command,
                    ExecutablePath = executablePath,
                    Location = $"{hiveName}\\{keyPath}",
                    Scope = hiveName,
                    IsEnabled = isEnabled,
                    TargetMissing = missing,
                    Publisher = publisher,
                    IsProtected = isProtected,
                    RegistryKeyPath = $"{hiveName}\\{keyPath}",
                    ValueName = name
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Startup-folder entries are files. A file disabled through SetStartupEntryEnabled carries an
    /// extra ".disabled" suffix, and TargetMissing and IsProtected are false for every file.
    /// </summary>
    private static void ReadFolderAutoruns(string? startupFolder, string scopeLabel, List<StartupEntry> entries)
    {
        if (string.IsNullOrWhiteSpace(startupFolder) || !Directory.Exists(startupFolder)) return;
        try
        {
            var files = Directory.EnumerateFiles(startupFolder);
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                var isDisabled = fileName.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
                // ".disabled" is 9 characters long. For "App.lnk.disabled" (16 characters),
                // Substring(0, 7) gives "App.lnk", and removing the extension gives the name
                // "App".
                var name = isDisabled ? Path.GetFileNameWithoutExtension(fileName.Substring(0, fileName.Length - 9)) : Path.GetFileNameWithoutExtension(fileName);

                entries.Add(new StartupEntry
                {
                    Id = $"folder\\{file}",
                    Name = name,
                    Command = file,
                    ExecutablePath = file,
                    Location = scopeLabel,
                    Scope = "StartupFolder",
                    IsEnabled = !isDisabled,
                    TargetMissing = false,
                    Publisher = ExtractPublisher(file),
                    IsProtected = false
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Protection only blocks disabling, so a protected entry can still be enabled. Folder entries
    /// are renamed, and registry entries get a binary value in a StartupApproved key.
    /// </summary>
    public SystemHygieneActionResult SetStartupEntryEnabled(StartupEntry entry, bool enabled)
    {
        if (entry.IsProtected && !enabled)
            return new SystemHygieneActionResult { Succeeded = false, Error = "Critical security applications cannot be disabled." };

        try
        {
            if (entry.Scope == "StartupFolder")
            {
                var path = entry.Command;
                if (!File.Exists(path)) return new SystemHygieneActionResult { Succeeded = false, Error = "The target file no longer exists." };
                // Disabling appends ".disabled" unless it is already there, and enabling strips
                // the last 9 characters. For example, "App.lnk" becomes "App.lnk.disabled" and
                // then "App.lnk" again.
                var targetPath = !enabled
                    ? (path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? path : path + ".disabled")
                    : (path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - 9) : path);
                // The move is skipped when the name would not change. When it runs, it overwrites
                // any file already at the target name.
                if (!string.Equals(path, targetPath, StringComparison.OrdinalIgnoreCase)) File.Move(path, targetPath, true);
                return new SystemHygieneActionResult { Succeeded = true, Message = enabled ? "Folder startup item restored." : "Folder startup item hidden." };
            }

            if (string.IsNullOrWhiteSpace(entry.ValueName)) return new SystemHygieneActionResult { Succeeded = false, Error = "Registry key value name is missing." };
            
            // For registry entries, Scope holds the hive label set while reading, "HKLM" or
            // "HKCU".
            var hive = entry.Scope == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
            // The listing reads an approved key for the current user's Run key only; the user's
            // other run key has none, so nothing written here would change its state.
            if (entry.Scope == "HKCU" && !string.Equals(entry.RegistryKeyPath, @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run", StringComparison.OrdinalIgnoreCase)) return new SystemHygieneActionResult { Succeeded = false, Error = "This startup entry can't be enabled or disabled; delete it instead." };
            // Entries whose stored path contains the string-table fragment use the string-table
            // approved key; all others use the StartupApproved\Run path that the listing pairs
            // with both Run keys.
            var approvedSubKey = entry.RegistryKeyPath?.Contains(StringTable.GetString122(), StringComparison.OrdinalIgnoreCase) == true ? StringTable.GetString109() : @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            // CreateSubKey opens the approved key for writing and creates it if it doesn't exist
            // yet.
            using var approvedKey = hive.CreateSubKey(approvedSubKey, true);
            if (approvedKey == null) return new SystemHygieneActionResult { Succeeded = false, RequiresElevation = true, Error = "Access denied. Run Braranex as Administrator." };
            
            // The 12-byte value is all zeros except the first byte. IsStartupEnabled reads only
            // bit 0 of that byte: 0x02 & 1 = 0 reads back as enabled, and 0x03 & 1 = 1 reads back
            // as disabled.
            var bytes = new byte[12];
            bytes[0] = enabled ? (byte)0x02 : (byte)0x03;
            approvedKey.SetValue(entry.ValueName, bytes, RegistryValueKind.Binary);
            return new SystemHygieneActionResult { Succeeded = true, Message = enabled ? "Enabled " + entry.Name + "." : "Disabled " + entry.Name + "." };
        }
        catch (UnauthorizedAccessException) { return new SystemHygieneActionResult { Succeeded = false, RequiresElevation = true, Error = "Access denied. Braranex needs Administrator privileges to modify registry keys." }; }
        catch (Exception ex) { return new SystemHygieneActionResult { Succeeded = false, Error = ex.Message }; }
    }

    /// <summary>
    /// Deletion is refused for any protected entry. Folder items are removed as files; registry
    /// items lose their Run value only.
    /// </summary>
    public SystemHygieneActionResult DeleteStartupEntry(StartupEntry entry)
    {
        if (entry.IsProtected) return new SystemHygieneActionResult { Succeeded = false, Error = "Core security services cannot be removed." };
        try
        {
            if (entry.Scope == "StartupFolder")
            {
                // The call reports success even when the file was already gone.
                if (File.Exists(entry.Command)) File.Delete(entry.Command);
                return new SystemHygieneActionResult { Succeeded = true, Message = "Folder startup item removed: " + entry.Name + "." };
            }
            if (string.IsNullOrWhiteSpace(entry.RegistryKeyPath) || string.IsNullOrWhiteSpace(entry.ValueName)) return new SystemHygieneActionResult { Succeeded = false, Error = "Registry key path or value name is missing." };
            
            // For example, "HKCU\Software\Microsoft\Windows\CurrentVersion\Run" becomes the
            // CurrentUser hive and "Software\Microsoft\Windows\CurrentVersion\Run". ParseBaseKey
            // throws on any other prefix, and the general catch below turns that into an error
            // result.
            var (hive, parentPath) = ParseBaseKey(entry.RegistryKeyPath);
            using var key = hive.OpenSubKey(parentPath, true);
            if (key == null) return new SystemHygieneActionResult { Succeeded = false, Error = "Access denied. Run Braranex as Administrator to modify registry keys." };
            // Passing false means a value that no longer exists raises no exception.
            key.DeleteValue(entry.ValueName, false);
            return new SystemHygieneActionResult { Succeeded = true, Message = "Removed " + entry.Name + "." };
        }
        catch (UnauthorizedAccessException) { return new SystemHygieneActionResult { Succeeded = false, RequiresElevation = true, Error = "Access denied. Braranex needs Administrator privileges to remove startup entries." }; }
        catch (Exception ex) { return new SystemHygieneActionResult { Succeeded = false, Error = ex.Message }; }
    }

    /// <summary>
    /// Returns every task, or only non-system ones when showProtected is false. Cancellation is the
    /// only exception that reaches the caller.
    /// </summary>
    public async Task<IReadOnlyList<ManagedScheduledTask>> GetScheduledTasksAsync(bool showProtected = false, CancellationToken cancellationToken = default)
    {
        try
        {
            // The query reads stdout only. Stderr is redirected but never read, and any failure
            // other than cancellation returns an empty list.
            using var process = System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = "schtasks", Arguments = "/query /v /fo csv", RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8 });
            if (process is null) return Array.Empty<ManagedScheduledTask>();
            // Standard output is read to the end before waiting for exit, so the child process
            // can't stall on a full output pipe.
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return ParseScheduledTasks(output, showProtected);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return Array.Empty<ManagedScheduledTask>(); }
    }

    /// <summary>
    /// Public and static, so CSV text can be parsed without starting a process. Columns are found
    /// by header name, not by position.
    /// </summary>
    public static IReadOnlyList<ManagedScheduledTask> ParseScheduledTasks(string csv, bool showProtected)
    {
        if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<ManagedScheduledTask>();
        // Splits on CRLF or LF and drops empty lines; there must be a header line plus at least
        // one data line.
        var lines = csv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2) return Array.Empty<ManagedScheduledTask>();

        var headers = ParseCsvLine(lines[0]);
        // Finds the first header that, once trimmed, equals one of the names without regard to
        // case; the result is -1 when no header matches.
        int IndexOfAny(string[] names) { for (int i = 0; i < headers.Count; i++) { if (names.Any(n => headers[i].Trim().Equals(n, StringComparison.OrdinalIgnoreCase))) return i; } return -1; }
        var taskNameIdx = IndexOfAny(new[] { "TaskName" });
        var nextRunIdx = IndexOfAny(new[] { "Next Run Time" });
        var stateIdx = IndexOfAny(new[] { "Scheduled Task State" });
        var commandIdx = IndexOfAny(new[] { "Task To Run" });
        var authorIdx = IndexOfAny(new[] { "Author" });
        var scheduleTypeIdx = IndexOfAny(new[] { "Schedule Type" });

        // TaskName is the only column that is required. A missing optional column gives "Unknown",
        // null or an empty string for that field.
        if (taskNameIdx == -1) return Array.Empty<ManagedScheduledTask>();

        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<ManagedScheduledTask>();

        for (int i = 1; i < lines.Length; i++)
        {
            var cols = ParseCsvLine(lines[i]);
            if (cols.Count <= taskNameIdx) continue;

            var taskPath = cols[taskNameIdx].Trim();
            // Rows whose task name repeats the header text are skipped, as are blank task names.
            if (string.IsNullOrWhiteSpace(taskPath) || taskPath.Equals("TaskName", StringComparison.OrdinalIgnoreCase)) continue;
            // Only the first row for each task path is kept; later rows with the same path are
            // dropped.
            if (!seenPaths.Add(taskPath)) continue;

            // Tasks under \Microsoft, \Windows or \Apple count as system tasks. IsProtected is set
            // only for the \Microsoft prefix, so the other two can still be changed.
            var isSystem = taskPath.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase) || taskPath.StartsWith(@"\Windows", StringComparison.OrdinalIgnoreCase) || taskPath.StartsWith(@"\Apple", StringComparison.OrdinalIgnoreCase);
            if (isSystem && !showProtected) continue;

            var state = stateIdx >= 0 && stateIdx < cols.Count ? cols[stateIdx].Trim() : "Unknown";
            // When there is no schedule-type column, the state is used again, so the disabled
            // check below depends on the state alone.
            var scheduleType = scheduleTypeIdx >= 0 && scheduleTypeIdx < cols.Count ? cols[scheduleTypeIdx].Trim() : state;
            // A task is enabled unless either its state or its schedule type reads "Disabled".
            var isEnabled = !state.Equals("Disabled", StringComparison.OrdinalIgnoreCase) && !scheduleType.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
            
            var nextRun = nextRunIdx >= 0 && nextRunIdx < cols.Count ? cols[nextRunIdx].Trim() : null;
            var command = commandIdx >= 0 && commandIdx < cols.Count ? cols[commandIdx].Trim() : string.Empty;
            var author = authorIdx >= 0 && authorIdx < cols.Count ? cols[authorIdx].Trim() : null;
            
            // The display name is the last path segment: "\Vendor\Updater\" is trimmed to
            // "\Vendor\Updater", which gives "Updater". A path with no backslash keeps its full
            // text.
            var name = taskPath.TrimEnd('\\');
            var lastSlash = name.LastIndexOf('\\');
            if (lastSlash >= 0 && lastSlash < name.Length - 1) name = name.Substring(lastSlash + 1);

            list.Add(new ManagedScheduledTask { Id = "task\\" + taskPath, TaskPath = taskPath, Name = name, Author = string.IsNullOrWhiteSpace(author) ? null : author, State = state, Command = command, NextRunTime = string.IsNullOrWhiteSpace(nextRun) ? null : nextRun, IsEnabled = isEnabled, IsSystemTask = isSystem, IsProtected = taskPath.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase) });
        }
        // Unprotected tasks come first, then each group is ordered by name.
        return list.OrderBy(x => x.IsProtected).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Every task, protected ones included, with the executable of its "Task To Run".
    /// </summary>
    public IReadOnlyList<ScheduledTaskEntry> ListScheduledTasks()
        => GetScheduledTasksAsync(showProtected: true).GetAwaiter().GetResult()
            .Select(task => new ScheduledTaskEntry(task.TaskPath, task.Name, ExtractExecutablePath(task.Command) is { } executable ? [executable] : []))
            .ToList();

    /// <summary>
    /// Blocks on the async call and throws InvalidOperationException with the error text for any
    /// failure, including a refused \Microsoft task.
    /// </summary>
    public void DisableScheduledTask(string taskName)
    {
        var result = SetScheduledTaskEnabledAsync(taskName, false).GetAwaiter().GetResult();
        if (!result.Succeeded) throw new InvalidOperationException(result.Error);
    }

    public async Task<SystemHygieneActionResult> SetScheduledTaskEnabledAsync(string taskName, bool enable, CancellationToken token = default)
    {
        // Only the \Microsoft prefix is refused here; \Windows and \Apple tasks are passed on to
        // schtasks.
        if (taskName.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase)) return new SystemHygieneActionResult { Succeeded = false, Error = "Protected Windows tasks cannot be changed." };
        // For example, disabling "\Vendor\Updater" runs schtasks with /change /tn \Vendor\Updater
        // /disable.
        return await RunSchtasksAsync(new[] { "/change", "/tn", taskName, enable ? "/enable" : "/disable" }, token);
    }

    public async Task<SystemHygieneActionResult> DeleteScheduledTaskAsync(string taskName, CancellationToken token = default)
    {
        if (taskName.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase)) return new SystemHygieneActionResult { Succeeded = false, Error = "Protected Windows tasks cannot be deleted." };
        return await RunSchtasksAsync(new[] { "/delete", "/tn", taskName, "/f" }, token);
    }

    /// <summary>
    /// Runs schtasks once and maps its exit code and output to a result. Exceptions, including
    /// cancellation, become error results instead of being thrown.
    /// </summary>
    private static async Task<SystemHygieneActionResult> RunSchtasksAsync(IEnumerable<string> arguments, CancellationToken token)
    {
        try
        {
            var startInfo = new ProcessStartInfo { FileName = "schtasks", RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each item as its own argument, so a task name with spaces
            // reaches schtasks as a single argument.
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null) return new SystemHygieneActionResult { Succeeded = false, Error = "Failed to start schtasks.exe." };
            var output = await process.StandardOutput.ReadToEndAsync(token);
            var error = await process.StandardError.ReadToEndAsync(token);
            await process.WaitForExitAsync(token);

            // Exit code 0 means success, and the trimmed standard output becomes the message.
            if (process.ExitCode == 0) return new SystemHygieneActionResult { Succeeded = true, Message = output.Trim() };
            
            // Standard error is preferred as the detail. Standard output is the fallback, and the
            // exit code is reported when both are empty.
            var detail = string.IsNullOrWhiteSpace(error) ? output.Trim() : error.Trim();
            // RequiresElevation is set only when the detail contains the text "access is denied",
            // compared without regard to case.
            var requiresElevation = detail.Contains("access is denied", StringComparison.OrdinalIgnoreCase);
            return new SystemHygieneActionResult { Succeeded = false, RequiresElevation = requiresElevation, Error = string.IsNullOrWhiteSpace(detail) ? $"schtasks.exe returned error {process.ExitCode}." : detail };
        }
        catch (Exception ex) { return new SystemHygieneActionResult { Succeeded = false, Error = ex.Message }; }
    }

    /// <summary>
    /// Reads each listed location and makes one entry for each subkey. Entries of the "Shell" type
    /// take their command from a "command" subkey; the other handler type takes it from the item
    /// key's default value.
    /// </summary>
    public IReadOnlyList<ContextMenuEntry> GetContextMenuEntries()
    {
        var entries = new List<ContextMenuEntry>();
        var locations = new (RegistryKey Hive, string HiveName, string KeyPath, string Scope, string HandlerType)[]
        {
            (Registry.CurrentUser, "HKCU", @"Software\Classes\*\shell", "File", "Shell"),
            (Registry.LocalMachine, "HKLM", @"SOFTWARE\Classes\*\shell", "File", "Shell"),
            (Registry.CurrentUser, "HKCU", @"Software\Classes\Directory\shell", "Folder", "Shell"),
            (Registry.LocalMachine, "HKLM", @"SOFTWARE\Classes\Directory\shell", "Folder", "Shell"),
            (Registry.CurrentUser, "HKCU", @"Software\Classes\Directory\Background\shell", "Background", "Shell"),
            (Registry.LocalMachine, "HKLM", @"SOFTWARE\Classes\Directory\Background\shell", "Background", "Shell"),
            (Registry.LocalMachine, "HKLM", StringTable.GetString157(), "File", StringTable.GetString158()),
            (Registry.LocalMachine, "HKLM", StringTable.GetString159(), "Background", StringTable.GetString158())
        };

        // Errors are caught separately for each location, so a failure in one location doesn't
        // stop the others. Entries already added from the failing location stay in the list.
        foreach (var loc in locations)
        {
            try
            {
                using var rootKey = loc.Hive.OpenSubKey(loc.KeyPath, false);
                if (rootKey == null) continue;

                foreach (var subKeyName in rootKey.GetSubKeyNames())
                {
                    if (string.IsNullOrWhiteSpace(subKeyName)) continue;
                    using var itemKey = rootKey.OpenSubKey(subKeyName, false);
                    if (itemKey == null) continue;

                    string? commandVal = null;
                    if (loc.HandlerType == "Shell")
                    {
                        using var cmdKey = itemKey.OpenSubKey("command", false);
                        commandVal = cmdKey?.GetValue(null)?.ToString();
                    }
                    else commandVal = itemKey.GetValue(null)?.ToString();

                    // The LegacyDisable value only has to exist for the item to count as disabled;
                    // its content is ignored.
                    var isDisabled = itemKey.GetValue("LegacyDisable") != null;
                    // The caption comes from MUIVerb, then from the default value, then from the
                    // subkey name.
                    var caption = itemKey.GetValue("MUIVerb")?.ToString() ?? itemKey.GetValue(null)?.ToString() ?? subKeyName;
                    
                    // A caption starting with '@' or '{' is replaced by the subkey name.
                    if (caption.StartsWith('@') || caption.StartsWith('{')) caption = subKeyName;
                    // An executable path is extracted only for Shell verbs. Entries of the other
                    // handler type are never marked missing and are protected only by name.
                    var exePath = loc.HandlerType == "Shell" ? ExtractExecutablePath(commandVal) : null;
                    var targetMissing = !string.IsNullOrEmpty(exePath) && !File.Exists(exePath);
                    // An entry is protected when its subkey name is in CoreShellExtensions or its
                    // executable lies under C:\Windows\System32, a literal path compared without
                    // regard to case.
                    var isProtected = CoreShellExtensions.Contains(subKeyName) || (exePath?.StartsWith(@"C:\Windows\System32", StringComparison.OrdinalIgnoreCase) == true);

                    // Id and RegistryPath both hold "HKxx\<location>\<subkey>", which the set and
                    // delete methods split with ParseBaseKey.
                    entries.Add(new ContextMenuEntry { Id = $"{loc.HiveName}\\{loc.KeyPath}\\{subKeyName}", Name = caption.Trim(), TargetScope = loc.Scope, RegistryPath = $"{loc.HiveName}\\{loc.KeyPath}\\{subKeyName}", Command = commandVal, HandlerType = loc.HandlerType, IsEnabled = !isDisabled, IsProtected = isProtected, TargetMissing = targetMissing });
                }
            }
            catch { }
        }
        return entries.OrderBy(x => x.IsProtected).ThenByDescending(x => x.TargetMissing).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Protection only blocks disabling, and only Shell verbs can be disabled, but enabling is
    /// allowed for any entry.
    /// </summary>
    public SystemHygieneActionResult SetContextMenuEntryEnabled(ContextMenuEntry entry, bool enable)
    {
        if (entry.IsProtected && !enable) return new SystemHygieneActionResult { Succeeded = false, Error = "Core context menu handlers cannot be disabled." };
        // LegacyDisable only hides shell verbs; a handler of the other type would stay active.
        if (entry.HandlerType != "Shell" && !enable) return new SystemHygieneActionResult { Succeeded = false, Error = "This context menu handler can't be disabled; delete it instead." };
        try
        {
            var (hive, subPath) = ParseBaseKey(entry.RegistryPath);
            using var key = hive.OpenSubKey(subPath, true);
            if (key == null) return new SystemHygieneActionResult { Succeeded = false, Error = "Registry key not found." };

            // Enabling deletes LegacyDisable, with no error if it is already absent. Disabling
            // writes it as an empty string, since only its presence is checked when listing.
            if (enable) key.DeleteValue("LegacyDisable", false);
            else key.SetValue("LegacyDisable", string.Empty, RegistryValueKind.String);
            return new SystemHygieneActionResult { Succeeded = true, Message = enable ? "Enabled " + entry.Name + " context menu item." : "Disabled " + entry.Name + " context menu item." };
        }
        catch (UnauthorizedAccessException) { return new SystemHygieneActionResult { Succeeded = false, RequiresElevation = true, Error = "Access denied. Run Braranex as Administrator to modify shell extensions." }; }
        catch (Exception ex) { return new SystemHygieneActionResult { Succeeded = false, Error = ex.Message }; }
    }

    /// <summary>
    /// Removes the item's whole key, including any command subkey.
    /// </summary>
    public SystemHygieneActionResult DeleteContextMenuKey(ContextMenuEntry entry)
    {
        if (entry.IsProtected) return new SystemHygieneActionResult { Succeeded = false, Error = "Core Windows context menu items cannot be removed." };
        try
        {
            var (hive, subPath) = ParseBaseKey(entry.RegistryPath);
            // For example, "Software\Classes\*\shell\Foo" splits into the parent
            // "Software\Classes\*\shell" and the child "Foo". A path with no backslash, or one
            // only at position 0, is rejected.
            var lastBackslash = subPath.LastIndexOf('\\');
            if (lastBackslash <= 0) return new SystemHygieneActionResult { Succeeded = false, Error = "Invalid shell extension path." };

            var parentPath = subPath.Substring(0, lastBackslash);
            var childName = subPath.Substring(lastBackslash + 1);

            using var parentKey = hive.OpenSubKey(parentPath, true);
            if (parentKey == null) return new SystemHygieneActionResult { Succeeded = false, Error = "Registry parent key not found." };
            // Passing false means a subkey that is already gone raises no exception.
            parentKey.DeleteSubKeyTree(childName, false);
            return new SystemHygieneActionResult { Succeeded = true, Message = "Removed context menu item " + entry.Name + "." };
        }
        catch (UnauthorizedAccessException) { return new SystemHygieneActionResult { Succeeded = false, RequiresElevation = true, Error = "Access denied. Run Braranex as Administrator to remove shell extensions." }; }
        catch (Exception ex) { return new SystemHygieneActionResult { Succeeded = false, Error = ex.Message }; }
    }

    /// <summary>
    /// Environment variables are expanded first. The path is then taken from the first quoted part,
    /// the text up to and including the first ".exe", or the text before the first space, in that
    /// order.
    /// </summary>
    public static string? ExtractExecutablePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var trimmed = Environment.ExpandEnvironmentVariables(command.Trim());
        
        if (trimmed.StartsWith('"'))
        {
            var endQuote = trimmed.IndexOf('"', 1);
            // For "\"C:\Program Files\App\app.exe\" --min", the result is C:\Program
            // Files\App\app.exe. An empty pair of quotes falls through to the later rules.
            if (endQuote > 1) return trimmed.Substring(1, endQuote - 1);
        }

        var exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // For "C:\Program Files\App\app.exe /s", the result is C:\Program Files\App\app.exe. A
        // ".exe" at index 0 doesn't count.
        if (exeIndex > 0) return trimmed.Substring(0, exeIndex + 4).Trim();
        
        var firstSpace = trimmed.IndexOf(' ');
        // With no ".exe" and no space, the whole expanded command is returned.
        return firstSpace > 0 ? trimmed.Substring(0, firstSpace) : trimmed;
    }

    private static bool IsStartupEnabled(RegistryKey? approvedKey, string valueName)
    {
        var val = approvedKey?.GetValue(valueName) as byte[];
        // A missing key, a missing value, a value that isn't binary or an empty array all count as
        // enabled. Otherwise bit 0 of the first byte decides: 0x03 reads as disabled and 0x02 as
        // enabled.
        return val == null || val.Length == 0 || (val[0] & 0x01) == 0;
    }

    /// <summary>
    /// Reads CompanyName from the file's version resource. The result is null when the file doesn't
    /// exist, the name is blank or reading throws.
    /// </summary>
    private static string? ExtractPublisher(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) return null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(executablePath);
            return string.IsNullOrWhiteSpace(info.CompanyName) ? null : info.CompanyName.Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// Protected by value name, or by an executable under C:\Windows\System32; a null or blank path
    /// is never protected by location.
    /// </summary>
    private static bool DetermineProtection(string name, string? exePath)
    {
        if (ProtectedNames.Contains(name)) return true;
        if (!string.IsNullOrWhiteSpace(exePath) && exePath.StartsWith(@"C:\Windows\System32", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static (RegistryKey Hive, string Path) ParseBaseKey(string path)
    {
        // Both prefixes are 5 characters long, so "HKLM\SOFTWARE\X" gives LocalMachine and
        // "SOFTWARE\X".
        if (path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)) return (Registry.LocalMachine, path.Substring(5));
        if (path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase)) return (Registry.CurrentUser, path.Substring(5));
        throw new InvalidOperationException("Unknown hive in path: " + path + ".");
    }

    /// <summary>
    /// Splits one CSV line. Quotes start and end quoted text, a doubled quote inside quotes becomes
    /// one literal quote, and only commas outside quotes separate fields. For example, a,"b
    /// ""c""",d gives a, b "c" and d.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var list = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; } else inQuotes = false; }
                else current.Append(c);
            }
            else
            {
                if (c == '"') inQuotes = true;
                else if (c == ',') { list.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
        }
        // The last field is added even when it is empty, so an empty line gives one empty field
        // and a trailing comma gives an empty last field.
        list.Add(current.ToString());
        return list;
    }
}
