using App.TaskScheduling;
using Braranex.Core.Monitor;
using Cleanup;
using Xunit;

namespace Braranex.Tests;

public class RecorderAndUpdateTests
{
    /// <summary>
    /// BuildManifest must keep only what after has and before lacks. Registry paths in any hive
    /// spelling or case must collapse to one short-hive entry each, sorted.
    /// </summary>
    [Fact]
    public void BuildManifest_RecordsWhatTheInstallAddedInOneForm()
    {
        using var env = new TestEnvironment();
        // The trailing slash matters: setup.tmp under this folder is dropped as temporary, while
        // tmpSibling, which shares the name prefix but is another folder, is still recorded.
        env.Set("TMPDIR", Path.Combine(env.Root, "tmp") + "/");
        const string uninstall = Constants.UninstallRegistryRoot;
        var before = new InstallSnapshot([$@"HKLM|Registry64|{uninstall}\Old"], ["OldSvc"], [@"\Old"]);
        var after = new InstallSnapshot(
            [$@"HKLM|Registry64|{uninstall}\Old", $@"HKLM|Registry64|{uninstall}\Contoso", $@"HKLM|Registry32|{uninstall}\Contoso"],
            ["OldSvc", "ContosoSvc"], [@"\Old", @"\Contoso\Updater"]);
        // This path goes in quoted and padded with spaces, and the manifest must hold it bare.
        // deleted.dll is passed too but never created, so it must not appear.
        string kept = env.File("Contoso/app.exe", "MZ");
        string temp = env.File("tmp/setup.tmp", "x");
        string sibling = Path.GetDirectoryName(env.File("tmpSibling/a.txt", "x"))!;

        // The traced keys SOFTWARE and Old existed before the install, as the before snapshot shows.
        var manifest = UninstallRecorder.BuildManifest(before, after, "Contoso", "Contoso Ltd", "/setup.exe",
            [" \"" + kept + "\" ", temp, Path.Combine(env.Root, "Contoso", "deleted.dll")],
            [Path.Combine(env.Root, "Contoso") + "/", Path.Combine(env.Root, "tmp"), sibling],
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\Contoso", @"HKLM\software\contoso", @"HKEY_CURRENT_USER\Software\Contoso", @"HKEY_LOCAL_MACHINE\SOFTWARE", $@"HKLM\{uninstall}\old"],
            new FileSystemService());

        // Both spellings of SOFTWARE\Contoso become one entry. The uninstall key seen in both the
        // 64- and 32-bit views appears once. HKCU sorts ahead of HKLM.
        Assert.Equal([@"HKCU\Software\Contoso", @"HKLM\SOFTWARE\Contoso", $@"HKLM\{uninstall}\Contoso"], manifest.CreatedRegistryKeys);
        Assert.Equal([kept], manifest.CreatedFiles);
        // The trailing slash is trimmed from the folder, and the tmp folder is left out.
        Assert.Equal([Path.Combine(env.Root, "Contoso"), sibling], manifest.CreatedDirectories);
        Assert.Equal(["ContosoSvc"], manifest.CreatedServices);
        Assert.Equal([@"\Contoso\Updater"], manifest.CreatedScheduledTasks);
        Assert.Equal(("Contoso", "Contoso Ltd"), (manifest.AppName, manifest.Publisher));
    }

    /// <summary>
    /// A SID followed by a subkey maps to HKEY_CURRENT_USER. A SID with the _Classes suffix, or
    /// with nothing after it, stays under HKEY_USERS. Any root other than Machine or User gives
    /// null. Root names match ignoring case.
    /// </summary>
    [Theory]
    [InlineData(@"\Registry\Machine\SOFTWARE\Contoso", @"HKEY_LOCAL_MACHINE\SOFTWARE\Contoso")]
    [InlineData(@"\REGISTRY\USER\S-1-5-21-1-2-3\Software\Contoso", @"HKEY_CURRENT_USER\Software\Contoso")]
    [InlineData(@"\Registry\User\S-1-5-21-1_Classes\.contoso", @"HKEY_USERS\S-1-5-21-1_Classes\.contoso")]
    [InlineData(@"\Registry\User\S-1-5-21-1", @"HKEY_USERS\S-1-5-21-1")]
    [InlineData(@"\Registry\A\B", null)]
    public void NormalizePath_MapsKernelRegistryPathsToWin32Form(string kernelPath, string? expected)
        => Assert.Equal(expected, UninstallRecorder.NormalizePath(kernelPath));

    [Fact]
    public void ParseLatestRelease_ComparesWithTheCurrentVersionAndPicksTheOfficialInstaller()
    {
        const string payload = """
            {"tag_name":"v3.2.0-rc.1","html_url":"https://github.com/prilarel/Braranex/releases/tag/v3.2.0","body":"Fixes","published_at":"2026-12-01T00:00:00Z",
             "assets":[{"name":"source.zip","browser_download_url":"https://github.com/x.zip","size":1},
                       {"name":"Braranex-3.2.0-Setup.exe","browser_download_url":"https://github.com/prilarel/Braranex/releases/download/v3.2.0/Braranex-3.2.0-Setup.exe","size":5000000}]}
            """;

        // The leading v is dropped from the current version. The latest version loses its -rc.1
        // suffix, but ReleaseTag keeps the raw tag. The Setup.exe asset is chosen over source.zip.
        var newer = UpdateChecker.ParseLatestRelease(payload, "v3.1.9");
        Assert.True(newer.UpdateAvailable);
        Assert.Equal(("3.1.9", "3.2.0", "v3.2.0-rc.1", "Braranex-3.2.0-Setup.exe", 5000000L, "Fixes"),
            (newer.CurrentVersion, newer.LatestVersion, newer.ReleaseTag, newer.InstallerFileName, newer.InstallerSizeBytes, newer.ReleaseNotes));
        Assert.True(UpdateChecker.IsTrustedDownloadUrl(newer.DownloadUrl));
        // Build metadata after + is ignored, so this equals the latest and no update is offered.
        Assert.False(UpdateChecker.ParseLatestRelease(payload, "3.2.0+build.5").UpdateAvailable);
        // Version parts compare as numbers: 10 > 2, so 3.10 is newer than 3.2.0.
        Assert.False(UpdateChecker.ParseLatestRelease(payload, "3.10").UpdateAvailable);

        // With no tag_name, the latest is taken to be the current version, with a v added for the
        // tag. No assets means no download URL.
        var untagged = UpdateChecker.ParseLatestRelease("{\"assets\":[]}", "3.1.0");
        Assert.Equal(("3.1.0", "v3.1.0", false, null), (untagged.LatestVersion, untagged.ReleaseTag, untagged.UpdateAvailable, untagged.DownloadUrl));
    }

    /// <summary>
    /// Only https passes, and only on the exact github.com host under this repository's owner or on
    /// the two asset hosts. A host that merely starts with github.com is refused.
    /// </summary>
    [Theory]
    [InlineData("https://github.com/prilarel/Braranex/releases/download/v1/Braranex-v1-Setup.exe", true)]
    [InlineData("https://objects.githubusercontent.com/a/b", true)]
    [InlineData("https://release-assets.githubusercontent.com/a", true)]
    [InlineData("https://github.com/someone/Braranex/releases/download/v1/x.exe", false)]
    [InlineData("http://github.com/prilarel/Braranex/releases/download/v1/x.exe", false)]
    [InlineData("https://github.com.evil.example/prilarel/Braranex/x.exe", false)]
    [InlineData("not a url", false)]
    public void IsTrustedDownloadUrl_TrustsOnlyThisRepositoryAndGitHubAssetHosts(string url, bool trusted)
        => Assert.Equal(trusted, UpdateChecker.IsTrustedDownloadUrl(url));

    [Fact]
    public void ReleasePage_GivesItsTagAndNotes()
    {
        // The query string is cut from the tag, and a /latest page yields no tag.
        Assert.Equal("v3.2.0", UpdateChecker.ExtractTagFromUrl("https://github.com/prilarel/Braranex/releases/tag/v3.2.0?x=1"));
        Assert.Null(UpdateChecker.ExtractTagFromUrl("https://github.com/prilarel/Braranex/releases/latest"));
        const string html = "<div class=\"Box markdown-body my-3\"><p>What's new</p><p>Faster   scans &amp; fixes</p>line<br/>two</div>";
        // Paragraphs and <br/> become newlines, runs of spaces collapse to one, and entities are
        // decoded.
        Assert.Equal("What's new\nFaster scans & fixes\nline\ntwo", UpdateChecker.ExtractReleaseNotes(html));
        Assert.Equal("Notes", UpdateChecker.ExtractReleaseNotes("<div data-description-text=\"\"><p>Notes</p></div>"));
        Assert.Null(UpdateChecker.ExtractReleaseNotes("<html><body>nothing</body></html>"));
        Assert.True(UpdateChecker.CompareVersions("1.10.0", "1.9.9") > 0);
    }
}
