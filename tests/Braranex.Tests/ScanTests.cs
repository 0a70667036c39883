using App.TaskScheduling;
using Braranex.Core.Models;
using Cleanup;
using Debloat;
using Xunit;

namespace Braranex.Tests;

public class ScanTests
{
    /// <summary>
    /// Library folders listed in libraryfolders.vdf are scanned along with the Steam root. For
    /// appid 10, found in both, the root's manifest wins. The redistributables manifest is not
    /// listed. An installdir that does not exist gives a null InstallLocation.
    /// </summary>
    [Fact]
    public void LauncherScans_FindSteamEpicAndChocolateyApps()
    {
        using var env = new TestEnvironment();
        var scanner = new InstalledAppScanner2();
        string library = Path.Combine(env.Root, "Library");
        env.File("Steam/steamapps/libraryfolders.vdf", $"\"libraryfolders\" {{ \"1\" {{ \"path\" \"{library}\" }} }}");
        env.File("Steam/steamapps/appmanifest_10.acf", "\"AppState\" { \"appid\" \"10\" \"name\" \" Counter \" \"installdir\" \"Counter\" \"SizeOnDisk\" \"4096\" \"buildid\" \"77\" }");
        env.File("Steam/steamapps/common/Counter/game.exe", "MZ");
        env.File("Steam/steamapps/appmanifest_228980.acf", "\"AppState\" { \"appid\" \"228980\" \"name\" \"Steamworks Common Redistributables\" }");
        env.File("Library/steamapps/appmanifest_20.acf", "\"AppState\" { \"appid\" \"20\" \"name\" \"Second\" \"installdir\" \"Missing\" }");
        env.File("Library/steamapps/appmanifest_10.acf", "\"AppState\" { \"appid\" \"10\" \"name\" \"Counter again\" }");

        var steam = scanner.ScanSteamApps(Path.Combine(env.Root, "Steam")).OrderBy(app => app.Id).ToList();
        Assert.Equal(["Steam_10", "Steam_20"], steam.Select(app => app.Id));
        Assert.Equal(("Counter", "build 77", 4096L, "steam://uninstall/10"), (steam[0].DisplayName, steam[0].Version, steam[0].EstimatedSizeBytes, steam[0].UninstallString));
        Assert.Null(steam[1].InstallLocation);

        // The trailing backslash is trimmed from InstallLocation, and the unparsable broken.item
        // is skipped.
        env.File("Epic/game.item", "{\"DisplayName\":\"Fortress\",\"AppName\":\"Fort\",\"InstallLocation\":\"D:\\\\Games\\\\Fortress\\\\\",\"AppVersionString\":\"1.2\",\"InstallSize\":99,\"LaunchExecutable\":\"Fort Game.exe\"}");
        env.File("Epic/broken.item", "{");
        var epic = Assert.Single(scanner.ScanEpicApps(Path.Combine(env.Root, "Epic")));
        Assert.Equal(("Epic_Fort", @"D:\Games\Fortress", 99L), (epic.Id, epic.InstallLocation, epic.EstimatedSizeBytes));
        Assert.Equal("com.epicgames.launcher://apps/Fort?action=uninstall&silent=false", epic.UninstallString);

        // Each folder becomes an app, named by its folder, taking its metadata from a .nuspec when
        // one is present.
        env.File("choco/git/git.nuspec", "<package xmlns=\"http://schemas.microsoft.com/packaging/2015/06/nuspec.xsd\"><metadata><id>git</id><version>2.45.0</version><title>Git</title><authors>The Git Team</authors></metadata></package>");
        env.File("choco/plain/readme.txt", "x");
        env.File("choco/gitChocolatey/readme.txt", "x");
        env.File("choco/chocolatey/readme.txt", "x");
        var choco = scanner.ScanChocolateyApps(Path.Combine(env.Root, "choco")).OrderBy(app => app.Id).ToList();
        Assert.Equal(["Chocolatey_chocolatey", "Chocolatey_git", "Chocolatey_plain"], choco.Select(app => app.Id));
        Assert.Equal(("Git", "2.45.0", "The Git Team", "choco uninstall git -y"), (choco[1].DisplayName, choco[1].Version, choco[1].Publisher, choco[1].QuietUninstallString));
    }

    [Fact]
    public void ScanAllSources_FindsScoopAndPortableAppsAndSkipsKnownFolders()
    {
        using var env = new TestEnvironment();
        env.File("home/scoop/apps/ripgrep/current/manifest.json", "{\"version\":\"14.1.0\",\"description\":\"Fast grep\"}");
        env.File("home/scoop/apps/scoop/current/manifest.json", "{}");
        env.File("home/Apps/Editor/editor.exe", "MZ");
        env.File("home/Apps/Known/known.exe", "MZ");
        env.File("home/Apps/Setup/tool-install.exe", "MZ");

        // The excluded path differs in case from the real Known folder and must still match. Setup
        // holds only an installer-named exe, so it is skipped too.
        var apps = new InstalledAppScanner2().ScanAllSources(new HashSet<string> { Path.Combine(env.Home, "APPS", "known") });

        // Scoop's own folder is not listed, and Scoop apps come before portable ones.
        Assert.Equal(["Scoop_ripgrep", "Portable_Editor"], apps.Select(app => app.Id));
        Assert.Equal(("14.1.0", "Scoop", "scoop uninstall ripgrep"), (apps[0].Version, apps[0].Publisher, apps[0].UninstallString));
        Assert.Equal(Path.Combine(env.Home, "Apps", "Editor", "editor.exe"), apps[1].DisplayIcon);
    }

    [Fact]
    public async Task GetExtensionsAsync_ListsFirefoxExtensionsOfEachProfile()
    {
        using var env = new TestEnvironment();
        string profile = "home/.config/Mozilla/Firefox/Profiles/abc.default";
        env.File(profile + "/extensions.json", """
            {"addons":[
              {"id":"blocker@contoso","type":"extension","version":"2.0","location":"app-profile","defaultLocale":{"name":"Contoso Blocker","description":"Blocks"}},
              {"id":"theme@contoso","type":"theme","version":"1.0"},
              {"id":"screenshots@mozilla.org","type":"extension","version":"1.0","location":"app-system-defaults"},
              {"id":"builtin@mozilla.org","type":"extension","location":"app-builtin"}
            ]}
            """);
        env.File(profile + "/extensions/blocker@contoso.xpi", "12345");
        env.File("home/.config/Mozilla/Firefox/Profiles/broken/extensions.json", "{");

        // Themes are left out, and the unreadable profile is skipped rather than failing the scan.
        var extensions = await new ExtensionManager(new FileSystemService()).GetExtensionsAsync();

        // Sorting ignores case, so builtin comes before Contoso. An add-on without defaultLocale
        // is named by its id.
        Assert.Equal(["builtin@mozilla.org", "Contoso Blocker", "screenshots@mozilla.org"], extensions.Select(extension => extension.Name));
        Assert.Equal([true, false, true], extensions.Select(extension => extension.IsSystemOrBuiltin));
        var blocker = extensions[1];
        // The Id joins browser, profile folder and add-on id with '|'. The size is the .xpi's
        // length, 5 bytes.
        Assert.Equal(("Firefox|abc.default|blocker@contoso", "2.0", "Blocks", 5L), (blocker.Id, blocker.Version, blocker.Description, blocker.EstimatedSizeBytes));
        Assert.EndsWith("blocker@contoso.xpi", blocker.InstallPath);
        // With no .xpi on disk, InstallPath is empty rather than null.
        Assert.Equal(string.Empty, extensions[2].InstallPath);
    }

    [Fact]
    public void GetPresetItems_ReportsInstalledAndMissingPresetsAndNeverMatchesProtectedApps()
    {
        InstalledApp[] apps =
        [
            new() { Id = "Scoop_spotify", DisplayName = "Spotify", Source = AppSource.Scoop },
            new() { Id = "win32:candy", DisplayName = "Candy Crush Saga", Source = AppSource.Win32Registry64 },
            new() { Id = "appx:candy", DisplayName = "Candy", PackageFamilyName = "king.com.CandyCrushSaga_kgqvnymyfvs32", Source = AppSource.AppxUwp },
            new() { Id = "appx:shell", DisplayName = "People", PackageFamilyName = "Microsoft.Windows.ShellExperienceHost_cw5n1h2txyewy", Source = AppSource.AppxUwp }
        ];

        var items = new DebloatPresets().GetPresetItems(apps);

        // Every preset is listed whether installed or not, with installed ones first and in name
        // order.
        Assert.Equal(14, items.Count);
        Assert.Equal(["Candy Crush Saga", "Spotify"], items.TakeWhile(item => item.IsInstalled).Select(item => item.DisplayName));
        // The Appx app matched by package family is chosen over the Win32 app with the exact
        // display name.
        Assert.Same(apps[2], items[0].MatchedApp);
        Assert.Same(apps[0], items[1].MatchedApp);
        // The app named People whose package family is the shell host must not be matched.
        var people = items.Single(item => item.DisplayName == "People");
        Assert.False(people.IsInstalled);
        Assert.Null(people.MatchedApp);
        Assert.All(new DebloatPresets().GetPresetItems([]), item => Assert.False(item.IsInstalled));
    }
}
