/*
 * Adds or removes two per-user context-menu verbs for three ProgIds under a classes path in
 * HKEY_CURRENT_USER, and reports whether they are in place. SetEnabled writes or deletes the verb
 * keys, then re-reads state through TryGetStatus, so the returned status reflects the registry
 * after the change. Exceptions are caught and carried in the status message instead of being
 * thrown.
 */
using App.Strings;
using Microsoft.Win32;
using Braranex.Core.Models;

namespace Cleanup;

public sealed class ShellIntegrationManager
{
private const string UninstallVerb = "BraranexUninstall";
private const string UnlockVerb = "BraranexUnlock";
private readonly string _classesRootPath;

public ShellIntegrationManager(string classesRootPath = "Software\\Classes")
{
// Trailing backslashes are trimmed so the key paths built below don't contain doubled separators.
_classesRootPath = classesRootPath.TrimEnd('\\');
}

private static readonly string[] ProgIds = new[]
{
StringTable.GetString98(),
StringTable.GetString99(),
StringTable.GetString100()
};

public ShellIntegrationStatus TryGetStatus(string? executablePath = null)
{
var resolvedExecutablePath = ResolveExecutablePath(executablePath);
try
{
// Active only when every ProgId has a non-empty command for the GetString87 verb; the second verb
// is not checked.
var isUninstallActive = ProgIds.All(progId => IsVerbActive(progId));
return new ShellIntegrationStatus(isUninstallActive, resolvedExecutablePath, null);
}
catch (Exception ex)
{
return new ShellIntegrationStatus(false, resolvedExecutablePath, ex.Message);
}
}

public ShellIntegrationStatus SetEnabled(bool enabled, string? executablePath = null)
{
var resolvedExecutablePath = ResolveExecutablePath(executablePath);
try
{
if (enabled)
{
foreach (var progId in ProgIds)
{
// Each command wraps the resolved executable path between table strings, with a different trailing
// string per verb.
RegisterVerb(progId, StringTable.GetString87(), StringTable.GetString88(), $"{StringTable.GetString89()}{resolvedExecutablePath}{StringTable.GetString90()}", resolvedExecutablePath);
RegisterVerb(progId, StringTable.GetString91(), StringTable.GetString92(), $"{StringTable.GetString89()}{resolvedExecutablePath}{StringTable.GetString93()}", resolvedExecutablePath);
}
}
else
{
foreach (var progId in ProgIds)
{
// Passing false makes deleting a key that is already gone a no-op instead of an error.
Registry.CurrentUser.DeleteSubKeyTree($"{_classesRootPath}{StringTable.GetString48()}{progId}{StringTable.GetString94()}{StringTable.GetString87()}", false);
Registry.CurrentUser.DeleteSubKeyTree($"{_classesRootPath}{StringTable.GetString48()}{progId}{StringTable.GetString94()}{StringTable.GetString91()}", false);
}
}

return TryGetStatus(resolvedExecutablePath);
}
catch (Exception ex)
{
return new ShellIntegrationStatus(false, resolvedExecutablePath, ex.Message);
}
}

private void RegisterVerb(string progId, string verb, string label, string command, string executablePath)
{
// CreateSubKey opens an existing key, so re-enabling overwrites the label, the named value and the
// command in place.
using var verbKey = Registry.CurrentUser.CreateSubKey($"{_classesRootPath}{StringTable.GetString48()}{progId}{StringTable.GetString94()}{verb}", true)!;
verbKey.SetValue(null, label, RegistryValueKind.String);
verbKey.SetValue(StringTable.GetString95(), $"{StringTable.GetString89()}{executablePath}{StringTable.GetString96()}", RegistryValueKind.String);

using var commandKey = Registry.CurrentUser.CreateSubKey($"{_classesRootPath}{StringTable.GetString48()}{progId}{StringTable.GetString94()}{verb}{StringTable.GetString97()}", true)!;
commandKey.SetValue(null, command, RegistryValueKind.String);
}

/// <summary>
/// Uses the override, else the process path, else the base directory, which is a folder rather than
/// an executable.
/// </summary>
private static string ResolveExecutablePath(string? overridePath)
{
if (!string.IsNullOrWhiteSpace(overridePath))
{
return overridePath;
}

var processPath = Environment.ProcessPath;
if (string.IsNullOrWhiteSpace(processPath))
{
return AppContext.BaseDirectory;
}

return processPath;
}

private bool IsVerbActive(string progId)
{
using var commandKey = Registry.CurrentUser.OpenSubKey($"{_classesRootPath}{StringTable.GetString48()}{progId}{StringTable.GetString94()}{StringTable.GetString87()}{StringTable.GetString97()}");
var command = commandKey?.GetValue(null) as string;
return !string.IsNullOrWhiteSpace(command);
}
}
