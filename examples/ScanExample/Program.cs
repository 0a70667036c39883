// Scans the launcher and package-manager folders (Steam, Epic, Scoop, Chocolatey, portable apps)
// and prints each app found with the debloat preset items that match it.
using Cleanup;
using Debloat;

var apps = new InstalledAppScanner2().ScanAllSources(new HashSet<string>());
var presetItems = new DebloatPresets().GetPresetItems(apps);
Console.WriteLine($"{apps.Count} app(s) found.");
foreach (var app in apps)
{
    Console.WriteLine($"{app.Source,-10} {app.DisplayName} {app.Version} ({app.InstallLocation})");
    foreach (var item in presetItems.Where(item => item.MatchedApp == app))
    {
        Console.WriteLine($"           debloat preset: {item.DisplayName} [{item.Category}] {item.SafetyNote}");
    }
}
