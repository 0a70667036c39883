using App.TaskScheduling;
using Braranex.Core.Abstractions;
using Braranex.Core.Models;
using Cleanup;
using Microsoft.Win32;
using Xunit;

namespace Braranex.Tests;

public class RollbackTests
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\ContosoSvc";

    /// <summary>
    /// One transaction covering every leftover kind. Each target is taken away, a protected key is
    /// refused, and RestoreTransaction brings back files, folders, keys with their subkeys and a
    /// single Run value.
    /// </summary>
    [Fact]
    public async Task QuarantineLeftovers_TakesEveryKindAwayAndRestoreTransactionBringsThemBack()
    {
        using var env = new TestEnvironment();
        string file = env.File(@"Contoso/settings.ini", "x=1");
        string folder = Path.GetDirectoryName(env.File(@"Contoso/cache/blob.bin", "blob"))!;
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Contoso\App", true))
        {
            key.SetValue("Path", @"C:\Contoso", RegistryValueKind.String);
            using var sub = key.CreateSubKey("Options", true);
            sub.SetValue("Level", 7, RegistryValueKind.DWord);
        }

        using (var run = Registry.CurrentUser.CreateSubKey(RunKey, true))
        {
            run.SetValue("ContosoAgent", @"C:\Contoso\agent.exe", RegistryValueKind.String);
            run.SetValue("Other", @"C:\Other\other.exe", RegistryValueKind.String);
        }

        using (var service = Registry.LocalMachine.CreateSubKey(ServiceKey, true))
        {
            service.SetValue("ImagePath", @"C:\Contoso\svc.exe", RegistryValueKind.ExpandString);
            service.SetValue("Status", "Running", RegistryValueKind.String);
        }

        env.WriteStandIn("tasks.json", new[] { new { TaskName = @"\Contoso\Updater", TaskToRun = @"C:\Contoso\up.exe", Author = "Contoso", Enabled = true } });
        var tasks = new SystemHygieneService();
        var manager = new RollbackManager(new FileSystemService(), new RegistryService(), new ServiceCatalog(), tasks,
            new SystemRestoreService(new ProcessRunner()), new ProtectionChecker(), Path.Combine(env.Root, "quarantine"));
        var app = new InstalledApp { Id = "Win32Registry64:Contoso", DisplayName = "Contoso App" };

        // HKCU\SOFTWARE is protected. It yields the only error and no entry, so seven items give
        // six entries.
        var transaction = manager.QuarantineLeftovers(app,
        [
            Item(LeftoverKind.File, file), Item(LeftoverKind.Directory, folder),
            Item(LeftoverKind.RegistryKey, @"HKCU\Software\Contoso\App"),
            Item(LeftoverKind.RegistryValue, @"HKEY_CURRENT_USER\" + RunKey) with { ValueName = "ContosoAgent" },
            Item(LeftoverKind.WindowsService, "ContosoSvc"), Item(LeftoverKind.ScheduledTask, @"\Contoso\Updater"),
            Item(LeftoverKind.RegistryKey, @"HKCU\SOFTWARE")
        ], createRestorePoint: true);

        Assert.Equal(TransactionStatus.Completed, transaction.Status);
        Assert.Equal(6, transaction.Entries.Count);
        Assert.Contains(@"Skipped quarantine for protected target 'HKCU\SOFTWARE': ", Assert.Single(transaction.Errors));
        // The restore point description must end with the app's display name. The slice takes its
        // last 11 characters, the length of that name.
        Assert.Equal("Contoso App", env.ReadStandIn("restore-points.json")[0].GetProperty("Description").GetString()![^11..]);
        Assert.False(File.Exists(file) || Directory.Exists(folder));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Contoso\App"));
        // Only the named value leaves the Run key; its neighbour stays.
        Assert.Equal(["Other"], Registry.CurrentUser.OpenSubKey(RunKey)!.GetValueNames());
        // The service key stays and its Status reads Stopped, so the service is stopped rather
        // than removed.
        Assert.Equal("Stopped", Registry.LocalMachine.OpenSubKey(ServiceKey)!.GetValue("Status"));
        // The task is disabled, not deleted.
        Assert.False(Assert.Single(await tasks.GetScheduledTasksAsync()).IsEnabled);
        string backup = File.ReadAllText(transaction.RegistryBackupFile!);
        Assert.StartsWith("Windows Registry Editor Version 5.00", backup);
        // The key and the value share one backup file, so the .reg header appears exactly once.
        Assert.Single(backup.Split("Windows Registry Editor").Skip(1));

        var restored = manager.RestoreTransaction(transaction.TransactionId);
        Assert.Equal(TransactionStatus.Restored, restored.Status);
        Assert.Equal("x=1", File.ReadAllText(file));
        Assert.Equal("blob", File.ReadAllText(Path.Combine(folder, "blob.bin")));
        Assert.Equal(@"C:\Contoso", Registry.CurrentUser.OpenSubKey(@"Software\Contoso\App")!.GetValue("Path"));
        Assert.Equal(7, Registry.CurrentUser.OpenSubKey(@"Software\Contoso\App\Options")!.GetValue("Level"));
        Assert.Equal(@"C:\Contoso\agent.exe", Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("ContosoAgent"));

        // Deleting removes the quarantine folder. After that, restoring the same id throws
        // FileNotFoundException.
        manager.DeleteTransaction(transaction.TransactionId);
        Assert.False(Directory.Exists(transaction.QuarantineDirectory));
        Assert.Throws<FileNotFoundException>(() => manager.RestoreTransaction(transaction.TransactionId));
    }

    /// <summary>
    /// A missing service and a protected Windows task each give one error, in item order, and no
    /// entry. With no registry item, no backup file is written.
    /// </summary>
    [Fact]
    public void QuarantineLeftovers_RecordsFailuresAndRefusalsAsErrors()
    {
        using var env = new TestEnvironment();
        env.WriteStandIn("tasks.json", new[] { new { TaskName = @"\Microsoft\Windows\Defrag", TaskToRun = "defrag.exe", Author = "Microsoft", Enabled = true } });
        var manager = new RollbackManager(new FileSystemService(), new RegistryService(), new ServiceCatalog(), new SystemHygieneService(),
            new SystemRestoreService(new ProcessRunner()), new ProtectionChecker(), Path.Combine(env.Root, "quarantine"));

        var transaction = manager.QuarantineLeftovers(new InstalledApp { Id = "x", DisplayName = "" },
            [Item(LeftoverKind.WindowsService, "NoSuchSvc"), Item(LeftoverKind.ScheduledTask, @"\Microsoft\Windows\Defrag") with { Risk = RiskTier.Protected }],
            createRestorePoint: false);

        Assert.Empty(transaction.Entries);
        Assert.Collection(transaction.Errors,
            error => Assert.Contains("NoSuchSvc was not found", error),
            error => Assert.Contains("Windows' own scheduled tasks", error));
        Assert.Null(transaction.RegistryBackupFile);
    }

    [Fact]
    public void FileSystemService_EachMemberDoesWhatItsNameSays()
    {
        using var env = new TestEnvironment();
        var fs = new FileSystemService();
        string file = env.File("data/a.txt", "text");
        string folder = Path.Combine(env.Root, "data", "sub");
        fs.CreateDirectory(folder, false);
        Assert.True(Directory.Exists(folder));
        Assert.Equal([file], fs.EnumerateFiles(Path.Combine(env.Root, "data")));
        Assert.Equal([folder], fs.EnumerateDirectories(Path.Combine(env.Root, "data")));
        Assert.Equal("text", fs.ReadText(file));
        Assert.Null(fs.ResolveShortcutTarget(file));
        // Changing the access time must not change what GetCreationTime reports.
        File.SetLastAccessTimeUtc(file, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Assert.NotEqual(2001, fs.GetCreationTime(file)!.Value.Year);

        string copy = Path.Combine(folder, "b.txt");
        fs.CopyFile(file, copy);
        // CopyFile leaves the source in place.
        Assert.Equal(("text", true), (File.ReadAllText(copy), File.Exists(file)));
        fs.DeleteFile(file);
        Assert.False(File.Exists(file));
        // The folder still holds b.txt here, so DeleteDirectory must remove contents too.
        fs.DeleteDirectory(folder);
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>
    /// A round trip through ExportKey and ImportRegFile covering the default value, a name with
    /// quotes and backslashes, a negative DWORD, a QWORD above 32 bits and binary data.
    /// </summary>
    [Fact]
    public void ExportKeyAndImportRegFile_EveryValueKind()
    {
        using var env = new TestEnvironment();
        var registry = new RegistryService();
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Kinds", true))
        {
            key.SetValue("", "default", RegistryValueKind.String);
            key.SetValue("Quote \"and\" \\slash", "C:\\a \"b\"", RegistryValueKind.String);
            key.SetValue("Expand", "%ProgramFiles%\\App", RegistryValueKind.ExpandString);
            key.SetValue("Multi", new[] { "one", "two" }, RegistryValueKind.MultiString);
            key.SetValue("Dword", -2, RegistryValueKind.DWord);
            key.SetValue("Qword", 1L << 40, RegistryValueKind.QWord);
            key.SetValue("Binary", new byte[] { 0, 1, 254 }, RegistryValueKind.Binary);
        }

        string exported = registry.ExportKey(RegistryHiveKind.CurrentUser, @"Software\Kinds")!;
        string file = env.File("kinds.reg", exported);
        registry.DeleteKey(RegistryHiveKind.CurrentUser, @"Software\Kinds");
        Assert.Null(registry.ReadKeySnapshot(RegistryHiveKind.CurrentUser, @"Software\Kinds"));
        // For a missing key, ExportKey gives null and EnumerateSubKeys gives an empty list rather
        // than throwing.
        Assert.Null(registry.ExportKey(RegistryHiveKind.CurrentUser, @"Software\Kinds"));
        Assert.Empty(registry.EnumerateSubKeys(RegistryHiveKind.CurrentUser, @"Software\Kinds"));

        registry.ImportRegFile(file);
        var values = registry.ReadKeySnapshot(RegistryHiveKind.CurrentUser, @"Software\Kinds")!.Values;
        Assert.Equal("default", values[""]);
        Assert.Equal("C:\\a \"b\"", values["Quote \"and\" \\slash"]);
        Assert.Equal("%ProgramFiles%\\App", values["Expand"]);
        Assert.Equal(new[] { "one", "two" }, values["Multi"]);
        Assert.Equal(-2, values["Dword"]);
        Assert.Equal(1L << 40, values["Qword"]);
        Assert.Equal(new byte[] { 0, 1, 254 }, values["Binary"]);
        using var key2 = Registry.CurrentUser.OpenSubKey(@"Software\Kinds")!;
        // The expand-string value must come back with its kind, still reading %ProgramFiles%
        // unexpanded.
        Assert.Equal(RegistryValueKind.ExpandString, key2.GetValueKind("Expand"));
    }

    /// <summary>
    /// Short and long hive names are accepted in any case. A trailing backslash is trimmed, and a
    /// bare hive gives an empty subkey.
    /// </summary>
    [Theory]
    [InlineData(@"HKLM\SOFTWARE\Contoso", RegistryHiveKind.LocalMachine, @"SOFTWARE\Contoso")]
    [InlineData(@"HKEY_CURRENT_USER\Software\Contoso\", RegistryHiveKind.CurrentUser, @"Software\Contoso")]
    [InlineData(@"hkcr\.contoso", RegistryHiveKind.ClassesRoot, ".contoso")]
    [InlineData(@"HKEY_USERS\S-1-5-21-1", RegistryHiveKind.Users, "S-1-5-21-1")]
    [InlineData("HKCU", RegistryHiveKind.CurrentUser, "")]
    public void TryParseKeyPath_TakesShortAndLongHiveNames(string path, RegistryHiveKind hive, string subKey)
    {
        Assert.True(RegistryService.TryParseKeyPath(path, out var parsedHive, out var parsedSubKey));
        Assert.Equal((hive, subKey), (parsedHive, parsedSubKey));
    }

    /// <summary>
    /// HKEY_CURRENT_CONFIG is not accepted, and the hive name must match whole, so HKLMX fails.
    /// </summary>
    [Theory]
    [InlineData(@"HKEY_CURRENT_CONFIG\Software")]
    [InlineData(@"HKLMX\SOFTWARE")]
    [InlineData(@"C:\Program Files\Contoso")]
    [InlineData("")]
    public void TryParseKeyPath_RefusesAnythingElse(string path) => Assert.False(RegistryService.TryParseKeyPath(path, out _, out _));

    /// <summary>
    /// The filesystem root, HOME with a trailing slash, and a quoted HOME/.config are protected,
    /// but a folder inside .config is not. The same holds for HKLM\SOFTWARE\Microsoft against its
    /// subkeys. The whole of HKCR, a user hive root and Windows' task folders are protected. An
    /// unprotected item has a null reason.
    /// </summary>
    [Fact]
    public void EvaluateLeftover_ProtectsWhatWindowsAndOtherProgramsShare()
    {
        using var env = new TestEnvironment();
        var checker = new ProtectionChecker();
        bool IsProtected(LeftoverKind kind, string path) => checker.EvaluateLeftover(Item(kind, path)).IsProtected;

        Assert.True(IsProtected(LeftoverKind.Directory, "/"));
        Assert.True(IsProtected(LeftoverKind.Directory, env.Home + "/"));
        Assert.True(IsProtected(LeftoverKind.Directory, "\"" + Path.Combine(env.Home, ".config") + "\""));
        Assert.False(IsProtected(LeftoverKind.Directory, Path.Combine(env.Home, ".config", "Contoso")));
        Assert.True(IsProtected(LeftoverKind.RegistryKey, @"HKLM\SOFTWARE\Microsoft"));
        Assert.True(IsProtected(LeftoverKind.ShellExtension, @"HKEY_CLASSES_ROOT"));
        Assert.True(IsProtected(LeftoverKind.RegistryKey, @"HKU\S-1-5-21-1"));
        Assert.False(IsProtected(LeftoverKind.RegistryKey, @"HKLM\SOFTWARE\Microsoft\Contoso"));
        Assert.False(IsProtected(LeftoverKind.RegistryValue, @"HKCU\" + RunKey));
        Assert.True(IsProtected(LeftoverKind.ScheduledTask, @"\Microsoft\Windows\Defrag\ScheduledDefrag"));
        Assert.False(IsProtected(LeftoverKind.ScheduledTask, @"\Contoso\Updater"));
        Assert.Null(checker.EvaluateLeftover(Item(LeftoverKind.File, Path.Combine(env.Root, "a.txt"))).ProtectionReason);
    }

    [Fact]
    public void ProtectionChecker_SharedRules()
    {
        using var env = new TestEnvironment();
        env.Set("CONTOSO_DIR", "/opt/contoso");
        // Quotes and spaces are stripped, %VAR% is expanded, and doubled and trailing slashes are
        // removed.
        Assert.Equal("/opt/contoso/bin", ProtectionChecker.NormalizePath(" \"%CONTOSO_DIR%/bin//\" "));
        Assert.Equal(@"HKLM\SOFTWARE\X", ProtectionChecker.ExpandPathAlias(@"HKEY_LOCAL_MACHINE\SOFTWARE\X"));
        // Only a whole hive name is shortened; HKEY_LOCAL_MACHINEX stays as it is.
        Assert.Equal(@"HKEY_LOCAL_MACHINEX\A", ProtectionChecker.ExpandPathAlias(@"HKEY_LOCAL_MACHINEX\A"));
        Assert.True(ProtectionChecker.IsIgnoredName(" Common Files "));
        Assert.False(ProtectionChecker.IsIgnoredName("Contoso"));

        InstalledApp[] apps = [new() { Id = "a", DisplayName = "A", Publisher = "Contoso " }, new() { Id = "b", DisplayName = "B", Publisher = "contoso" }];
        // Publishers match ignoring case and outer spaces. The app whose id is passed does not
        // count against itself, and a blank publisher never matches.
        Assert.True(ProtectionChecker.HasSamePublisherApp("Contoso", "a", apps));
        Assert.False(ProtectionChecker.HasSamePublisherApp("Contoso", "a", apps[..1]));
        Assert.False(ProtectionChecker.HasSamePublisherApp(" ", "c", [apps[0], apps[0] with { Id = "d", Publisher = " " }]));
    }

    /// <summary>
    /// Items default to Safe risk. Tests override fields with "with".
    /// </summary>
    internal static LeftoverItem Item(LeftoverKind kind, string path)
        => new() { Id = path, Kind = kind, TargetPath = path, Risk = RiskTier.Safe, Reason = "test" };
}
