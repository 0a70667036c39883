using System.Diagnostics;
using App.TaskScheduling;
using Braranex.Core.Ipc;
using Braranex.Core.Unlocker;
using Xunit;

namespace Braranex.Tests;

public class UnlockerRestoreHelperTests
{
    [Fact]
    public void UnlockAndDelete_DeletesFilesAndFoldersAndReportsAMissingPath()
    {
        using var env = new TestEnvironment();
        var unlocker = new FileUnlocker();
        string file = env.File("locked.log", "x");
        string readOnly = env.File("Contoso/sub/readonly.dat", "x");
        // The folder removal below must still succeed with a read-only file inside it.
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);

        Assert.Equal(new UnlockResult(true, false, null), unlocker.UnlockAndDelete(file, true, true));
        Assert.Equal(new UnlockResult(true, false, null), unlocker.UnlockAndDelete(Path.Combine(env.Root, "Contoso"), false, false));
        Assert.False(File.Exists(file) || Directory.Exists(Path.Combine(env.Root, "Contoso")));

        // The second call on the deleted file sets neither flag, and its error names the missing
        // path.
        var missing = unlocker.UnlockAndDelete(file, true, true);
        Assert.False(missing.DeletedImmediately || missing.QueuedForReboot);
        Assert.Contains("does not exist", missing.Error);
    }

    [Fact]
    public void TryValidate_CreatesARestorePointOrReturnsWhyWindowsRefused()
    {
        using var env = new TestEnvironment();
        var restore = new SystemRestoreService(new ProcessRunner());

        // The en dash, apostrophe and embedded quotes must reach the stored description unchanged.
        Assert.True(restore.TryValidate("Braranex – before removing Bob's \"App\"", out string? error), error);
        var point = env.ReadStandIn("restore-points.json")[0];
        Assert.Equal("Braranex – before removing Bob's \"App\"", point.GetProperty("Description").GetString());
        Assert.Equal("APPLICATION_UNINSTALL", point.GetProperty("RestorePointType").GetString());

        Assert.False(restore.TryValidate(string.Empty, out error));
        Assert.Contains("empty string", error);
        // With PATH holding only the test folder, the command cannot be found, and the failure
        // must come back as an error string rather than an exception.
        env.Set("PATH", env.Root);
        Assert.False(restore.TryValidate("x", out error));
        Assert.NotNull(error);
    }

    [Fact]
    public async Task InvokeElevatedAsync_ReportsAMissingHelper()
    {
        // The path does not exist, so the call fails before anything is launched.
        var client = new ElevatedHelperClient(Path.Combine(Path.GetTempPath(), "no-such-helper.exe"));
        var exception = await Assert.ThrowsAsync<FileNotFoundException>(() => client.InvokeElevatedAsync<string, bool>("CreateRestorePoint", "x"));
        Assert.Equal("Elevated helper executable not found.", exception.Message);
    }

    [Fact]
    public async Task Helper_LogsItsStartWithoutTheTokenAndIsRefusedByIntegrityGuard()
    {
        using var env = new TestEnvironment();
        using var helper = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "BraranexHost.dll"), "--pipe", "p1", "--token", "s3cret"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        await helper.WaitForExitAsync();

        Assert.Equal(1, helper.ExitCode);
        // Assert.Single requires exactly one log file under that folder.
        string log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(env.Home, ".local", "share"), "*", SearchOption.AllDirectories)));
        // The token value is masked in the logged command line, while the other arguments stay
        // readable.
        Assert.Contains("--pipe p1 --token ***", log);
        Assert.DoesNotContain("s3cret", log);
        Assert.Contains("IntegrityGuard", log);
    }
}
