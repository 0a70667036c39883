using App.TaskScheduling;
using Braranex.Core.Abstractions;
using Braranex.Core.Installers;
using Braranex.Core.Models;
using Cleanup;
using Microsoft.Win32;
using Xunit;

namespace Braranex.Tests;

public class UninstallTests
{
    /// <summary>
    /// Braced GUID used both as the registry subkey name and as the msiexec product argument, so
    /// both must match the same form.
    /// </summary>
    private const string ProductCode = "{12345678-1234-1234-1234-1234567890AB}";

    [Fact]
    public async Task UninstallAsync_RunsTheCommandOfEachKindOfApp()
    {
        using var env = new TestEnvironment();
        var uninstaller = new AppUninstaller(new ProcessRunner());

        // An Inno Setup uninstaller gets the framework's silent flags after its own arguments.
        string log = Path.Combine(env.Root, "args.log");
        // The script writes its received arguments to the log, so the file shows exactly what the
        // uninstaller was passed.
        string inno = env.Script("Contoso/unins000.exe", $"echo \"$@\" > '{log}'");
        var innoResult = await uninstaller.UninstallAsync(App("Inno", InstallerFramework.InnoSetup) with { UninstallString = $"\"{inno}\" /LOG" }, silent: true);
        Assert.True(innoResult.Succeeded);
        Assert.True(innoResult.UsedSilentMode);
        // The app's own arguments come first and the Inno silent flags are appended after them, in
        // this order.
        Assert.Equal("/LOG /VERYSILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(log).Trim());

        // An unquoted path holding a space is cut where it names the uninstaller, not at the space.
        string nsis = env.Script("Program Files/Contoso/uninst.exe", $"echo \"$@\" > '{log}'");
        // The path holds a space but no quotes, so splitting at the first space would try to run a
        // file that does not exist.
        Assert.True((await uninstaller.UninstallAsync(Nsis() with { UninstallString = $"{nsis} /LOG" }, silent: true)).Succeeded);
        Assert.Equal("/LOG /S", File.ReadAllText(log).Trim());

        // An MSI app is removed by product code through msiexec.exe.
        using (var key = Registry.LocalMachine.CreateSubKey($@"{Constants.UninstallRegistryRoot}\{ProductCode}", true))
        {
            key.SetValue("DisplayName", "Contoso Msi", RegistryValueKind.String);
        }

        var msiResult = await uninstaller.UninstallAsync(App("Msi", InstallerFramework.Msi) with { ProductCode = ProductCode }, silent: true);
        Assert.True(msiResult.Succeeded, msiResult.Message);
        // A successful MSI removal deletes the product's uninstall key.
        Assert.Null(Registry.LocalMachine.OpenSubKey($@"{Constants.UninstallRegistryRoot}\{ProductCode}"));
        // With the key gone, a second removal of the same product code must fail.
        Assert.False((await uninstaller.UninstallAsync(App("Msi", InstallerFramework.Msi) with { ProductCode = ProductCode }, silent: true)).Succeeded);

        // A Store app goes through PackageManager; an unknown package is reported with its error.
        env.WriteStandIn("appx-packages.json", new[] { "Contoso.Notes_1.0.0.0_x64__8wekyb3d8bbwe" });
        var store = App("Store", InstallerFramework.Appx) with { Source = AppSource.AppxUwp, PackageFullName = "Contoso.Notes_1.0.0.0_x64__8wekyb3d8bbwe" };
        Assert.True((await uninstaller.UninstallAsync(store, silent: true)).Succeeded);
        // The removed package must leave the recorded list empty.
        Assert.Equal(0, env.ReadStandIn("appx-packages.json").GetArrayLength());
        var missing = await uninstaller.UninstallAsync(store, silent: true);
        Assert.False(missing.Succeeded);
        // The second call finds no package, and its specific error code must come back as the exit
        // code rather than a generic failure.
        Assert.Equal(unchecked((int)0x80073CF1), missing.ExitCode);

        // An app known only to winget falls back to winget.
        env.WriteStandIn("winget-packages.json", new[] { "Contoso.Tool", "Other.Tool" });
        Assert.True((await uninstaller.UninstallAsync(App("Winget", InstallerFramework.Winget) with { WingetId = "Contoso.Tool" }, silent: true)).Succeeded);
        // Only the matching id is removed; the other entry stays and moves to index 0.
        Assert.Equal("Other.Tool", env.ReadStandIn("winget-packages.json")[0].GetString());

        // With nothing to run, nothing is run.
        var nothing = await uninstaller.UninstallAsync(App("Nothing", InstallerFramework.Unknown), silent: true);
        Assert.False(nothing.Succeeded);
        // -1 marks that no process was started, distinct from any uninstaller's own exit code.
        Assert.Equal(-1, nothing.ExitCode);
        Assert.Contains("No uninstall command", nothing.Message);
    }

    [Fact]
    public async Task UninstallAsync_ReadsRestartCodesAndTimeoutsAsWindowsInstallerMeansThem()
    {
        // 3010 counts as success; 1641 is reported as needing a restart; any other nonzero code
        // fails with that code in the message.
        Assert.True((await new AppUninstaller(new FixedRunner(3010, false)).UninstallAsync(Nsis(), true)).Succeeded);
        Assert.Contains("requires a restart", (await new AppUninstaller(new FixedRunner(1641, false)).UninstallAsync(Nsis(), true)).Message);
        var failed = await new AppUninstaller(new FixedRunner(2, false)).UninstallAsync(Nsis(), true);
        Assert.False(failed.Succeeded);
        Assert.Contains("exit code 2", failed.Message);
        // The given timeout appears in the message in minutes, so 2 minutes reads "2 minutes".
        var timedOut = await new AppUninstaller(new FixedRunner(0, true)).UninstallAsync(Nsis(), true, TimeSpan.FromMinutes(2));
        Assert.False(timedOut.Succeeded);
        Assert.Contains("timed out after 2 minutes", timedOut.Message);
    }

    [Fact]
    public void BuildUninstallCommand_PrefersThePublishersQuietStringThenTheProductCode()
    {
        var quiet = UninstallResolver.BuildUninstallCommand(Nsis() with { QuietUninstallString = "\"C:\\Program Files\\App\\uninst.exe\" /S /quiet" }, silent: true);
        // The publisher's quiet string wins and is taken as already silent: the quotes are
        // stripped from the path and its arguments are kept unchanged.
        Assert.Equal(new UninstallCommand(@"C:\Program Files\App\uninst.exe", "/S /quiet", true), quiet);

        var msi = UninstallResolver.BuildUninstallCommand(App("Msi", InstallerFramework.Msi) with { ProductCode = ProductCode, UninstallString = $"MsiExec.exe /I{ProductCode}" }, silent: true);
        // The product code beats the UninstallString, and its /I is not kept; removal always uses
        // /x with the quiet flags.
        Assert.Equal(new UninstallCommand("msiexec.exe", $"/x {ProductCode} /qn /norestart", true), msi);

        // A raw MsiExec string without product code goes through cmd, with the quiet flags only when silent.
        var raw = App("Raw", InstallerFramework.Unknown) with { UninstallString = $"MsiExec.exe /X{ProductCode}" };
        // Without a product code the raw string runs through "cmd /c", and the quiet flags are
        // added only when silent is requested.
        Assert.Equal(new UninstallCommand("cmd", $"/c MsiExec.exe /X{ProductCode} /qn /norestart", true), UninstallResolver.BuildUninstallCommand(raw, silent: true));
        Assert.Equal(new UninstallCommand("cmd", $"/c MsiExec.exe /X{ProductCode}", false), UninstallResolver.BuildUninstallCommand(raw, silent: false));

        // Scoop's uninstall string already is the whole command.
        var scoop = App("Scoop", InstallerFramework.Scoop) with { Source = AppSource.Scoop, UninstallString = "scoop uninstall spotify" };
        Assert.Equal(new UninstallCommand("cmd", "/c scoop uninstall spotify", false), UninstallResolver.BuildUninstallCommand(scoop, silent: false));

        // Unknown frameworks get no flags and are not silent; interactive runs keep the arguments as given.
        Assert.False(UninstallResolver.BuildUninstallCommand(App("U", InstallerFramework.Unknown) with { UninstallString = @"C:\App\remove.exe /u" }, true)!.IsSilent);
        Assert.Equal("/u", UninstallResolver.BuildUninstallCommand(Nsis() with { UninstallString = @"C:\App\uninst.exe /u" }, false)!.Arguments);
        // A Store app with only a winget id yields no command here.
        Assert.Null(UninstallResolver.BuildUninstallCommand(App("Store", InstallerFramework.Appx) with { Source = AppSource.AppxUwp, WingetId = "X" }, true));
    }

    /// <summary>
    /// The second row has an NSIS-looking path but a product code, and Msi wins, so the rule order
    /// matters.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\App\\unins000.exe\" /SILENT", null, null, InstallerFramework.InnoSetup)]
    [InlineData("C:\\App\\uninst.exe /S", null, "{12345678-1234-1234-1234-1234567890AB}", InstallerFramework.Msi)]
    [InlineData("C:\\Users\\a\\AppData\\Local\\App\\Update.exe --uninstall", null, null, InstallerFramework.Squirrel)]
    [InlineData("C:\\ProgramData\\Package Cache\\burn\\bootstrapper.exe /uninstall", null, null, InstallerFramework.WixBurn)]
    [InlineData("C:\\App\\uninst.exe", null, null, InstallerFramework.Nsis)]
    [InlineData("C:\\App\\remove.exe", null, null, InstallerFramework.Unknown)]
    public void DetectFramework_TakesTheFirstMatchingRule(string uninstall, string? quiet, string? productCode, InstallerFramework expected)
        => Assert.Equal(expected, UninstallResolver.DetectFramework(uninstall, quiet, productCode, AppSource.Win32Registry64));

    [Fact]
    public async Task ProcessRunner_CapturesBothStreamsAndEndsWhatOutlivesItsTime()
    {
        using var env = new TestEnvironment();
        var runner = new ProcessRunner();
        string script = env.Script("tool.sh", "echo out; echo err >&2; exit 3");
        // Both streams are captured separately with their trailing newlines, and the script's exit
        // code 3 is passed through.
        Assert.Equal(new ProcessExecutionResult(3, "out\n", "err\n", false), await runner.RunProcessAsync(script, string.Empty, TimeSpan.FromSeconds(30)));

        string slow = env.Script("slow.sh", "sleep 30");
        var started = DateTime.UtcNow;
        // The timeout returns a result marked TimedOut, while cancellation below throws instead.
        Assert.True((await runner.RunProcessAsync(slow, string.Empty, TimeSpan.FromMilliseconds(300))).TimedOut);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => runner.RunProcessAsync(slow, string.Empty, TimeSpan.FromSeconds(30), cancel.Token));
        // 20 seconds is well under the 30-second sleep, so both runs must have ended the child
        // rather than waited for it.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(20));
    }

    private static InstalledApp App(string name, InstallerFramework framework)
        => new() { Id = "Win32Registry64:" + name, DisplayName = name, Framework = framework };

    private static InstalledApp Nsis() => App("Nsis", InstallerFramework.Nsis) with { UninstallString = @"C:\App\uninst.exe" };

    /// <summary>
    /// Returns a fixed outcome without starting a process, so exit-code handling is tested on its
    /// own.
    /// </summary>
    private sealed class FixedRunner(int exitCode, bool timedOut) : IProcessRunner
    {
        public Task<ProcessExecutionResult> RunProcessAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken = default)
            => Task.FromResult(new ProcessExecutionResult(exitCode, string.Empty, string.Empty, timedOut));
    }
}
