using Braranex.Core.Models;
using Cleanup;
using Microsoft.Win32;
using Xunit;

namespace Braranex.Tests;

public class HygieneTests
{
    [Fact]
    public async Task ScheduledTasks_AreListedDisabledEnabledAndDeletedButWindowsOwnAreRefused()
    {
        using var env = new TestEnvironment();
        // The Microsoft task is expected to count as protected, so it is hidden unless
        // showProtected is set.
        env.WriteStandIn("tasks.json", new[]
        {
            new { TaskName = @"\Contoso\Updater", TaskToRun = "\"C:\\Contoso\\up.exe\" /check", Author = "Contoso", Enabled = true },
            new { TaskName = @"\Microsoft\Windows\Defrag\ScheduledDefrag", TaskToRun = @"%windir%\system32\defrag.exe -c", Author = "Microsoft", Enabled = true }
        });
        var service = new SystemHygieneService();

        // The default listing leaves out the protected task, so only the Contoso task is returned.
        var visible = Assert.Single(await service.GetScheduledTasksAsync());
        Assert.Equal(("Updater", "Contoso", true), (visible.Name, visible.Author, visible.IsEnabled));
        Assert.True((await service.GetScheduledTasksAsync(showProtected: true)).Last().IsProtected);
        // The quotes and the /check argument are stripped from TaskToRun, leaving only the
        // executable path.
        Assert.Equal([@"C:\Contoso\up.exe"], service.ListScheduledTasks().First(task => task.TaskName == "Updater").ActionExecutables);

        Assert.True((await service.SetScheduledTaskEnabledAsync(@"\Contoso\Updater", false)).Succeeded);
        Assert.False((await service.GetScheduledTasksAsync()).Single().IsEnabled);
        Assert.True((await service.SetScheduledTaskEnabledAsync(@"\Contoso\Updater", true)).Succeeded);
        Assert.True((await service.GetScheduledTasksAsync()).Single().IsEnabled);

        // A protected task is refused in two ways: the async methods return a failed result, while
        // the synchronous DisableScheduledTask throws.
        Assert.False((await service.SetScheduledTaskEnabledAsync(@"\Microsoft\Windows\Defrag\ScheduledDefrag", false)).Succeeded);
        Assert.False((await service.DeleteScheduledTaskAsync(@"\Microsoft\Windows\Defrag\ScheduledDefrag")).Succeeded);
        Assert.Throws<InvalidOperationException>(() => service.DisableScheduledTask(@"\Microsoft\Windows\Defrag\ScheduledDefrag"));
        Assert.True((await service.DeleteScheduledTaskAsync(@"\Contoso\Updater")).Succeeded);
        Assert.Empty(await service.GetScheduledTasksAsync());
        Assert.Single(await service.GetScheduledTasksAsync(showProtected: true));

        // Deleting a task that no longer exists fails and passes on the "cannot find the file"
        // error.
        var unknown = await service.DeleteScheduledTaskAsync(@"\Contoso\Updater");
        Assert.False(unknown.Succeeded);
        Assert.Contains("cannot find the file", unknown.Error);
    }

    [Fact]
    public void ParseScheduledTasks_KeepsOneRowPerTaskAndSkipsRepeatedHeaders()
    {
        // The repeated header row in the middle must be skipped. The second \Vendor\A row must be
        // dropped so that the first row's Command is kept.
        const string header = "\"TaskName\",\"Next Run Time\",\"Status\",\"Task To Run\",\"Scheduled Task State\"";
        string csv = string.Join("\r\n", header,
            "\"\\Vendor\\A\",\"N/A\",\"Ready\",\"a.exe, \"\"quoted\"\"\",\"Enabled\"",
            "\"\\Vendor\\A\",\"N/A\",\"Ready\",\"other.exe\",\"Enabled\"",
            header,
            "\"\\Vendor\\B\",\"N/A\",\"Disabled\",\"b.exe\",\"Disabled\"",
            "\"\\Apple\\Update\",\"N/A\",\"Ready\",\"c.exe\",\"Enabled\"");

        var tasks = SystemHygieneService.ParseScheduledTasks(csv, showProtected: false);

        // \Apple\Update is expected to be left out when showProtected is false.
        Assert.Equal([@"\Vendor\A", @"\Vendor\B"], tasks.Select(task => task.TaskPath));
        Assert.Equal("a.exe, \"quoted\"", tasks[0].Command);
        Assert.False(tasks[1].IsEnabled);
        // Input with no TaskName column yields no tasks, even with showProtected set to true.
        Assert.Empty(SystemHygieneService.ParseScheduledTasks("\"Name\",\"Status\"\r\n\"\\A\",\"Ready\"", true));
    }

    [Fact]
    public void StartupEntries_AreDeletedAndFolderEntriesDisabledAndEnabled()
    {
        using var env = new TestEnvironment();
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        using (var run = Registry.CurrentUser.CreateSubKey(runKey, true))
        {
            run.SetValue("ContosoAgent", @"C:\Contoso\agent.exe", RegistryValueKind.String);
        }

        var service = new SystemHygieneService();
        var registryEntry = new StartupEntry
        {
            Id = "1", Name = "ContosoAgent", Command = @"C:\Contoso\agent.exe", Location = @"HKCU\" + runKey, Scope = "HKCU",
            IsEnabled = true, RegistryKeyPath = @"HKCU\" + runKey, ValueName = "ContosoAgent"
        };
        Assert.False(service.DeleteStartupEntry(registryEntry with { IsProtected = true }).Succeeded);
        // Only entries under the Run key can be toggled. Any other key gets this fixed message.
        var otherKey = service.SetStartupEntryEnabled(registryEntry with { RegistryKeyPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce" }, false);
        Assert.Equal((false, "This startup entry can't be enabled or disabled; delete it instead."), (otherKey.Succeeded, otherKey.Error));
        Assert.True(service.DeleteStartupEntry(registryEntry).Succeeded);
        Assert.Empty(Registry.CurrentUser.OpenSubKey(runKey)!.GetValueNames());
        // An entry under HKU\S-1-5-18 cannot be deleted.
        Assert.False(service.DeleteStartupEntry(registryEntry with { RegistryKeyPath = @"HKU\S-1-5-18\" + runKey }).Succeeded);

        string shortcut = env.File("Startup/Contoso.lnk", "lnk");
        var folderEntry = new StartupEntry
        {
            Id = "2", Name = "Contoso", Command = shortcut, Location = "Current User Startup Folder", Scope = "StartupFolder", IsEnabled = true
        };
        Assert.True(service.SetStartupEntryEnabled(folderEntry, false).Succeeded);
        // Disabling a startup-folder entry renames the file with a .disabled suffix. Enabling it
        // takes that renamed path as Command and fails if the file is missing.
        Assert.True(File.Exists(shortcut + ".disabled") && !File.Exists(shortcut));
        Assert.True(service.SetStartupEntryEnabled(folderEntry with { Command = shortcut + ".disabled" }, true).Succeeded);
        Assert.True(File.Exists(shortcut));
        Assert.False(service.SetStartupEntryEnabled(folderEntry with { Command = shortcut + ".gone" }, true).Succeeded);
        Assert.True(service.DeleteStartupEntry(folderEntry).Succeeded);
        Assert.False(File.Exists(shortcut));
    }

    [Fact]
    public void ContextMenuEntries_AreDisabledEnabledAndDeleted()
    {
        using var env = new TestEnvironment();
        const string verbPath = @"Software\Classes\*\shell\ContosoOpen";
        using (var command = Registry.CurrentUser.CreateSubKey(verbPath + @"\command", true))
        {
            command.SetValue(null, "\"C:\\Contoso\\open.exe\" \"%1\"", RegistryValueKind.String);
        }

        var service = new SystemHygieneService();
        var entry = new ContextMenuEntry
        {
            Id = "1", Name = "Open with Contoso", TargetScope = "File", RegistryPath = @"HKCU\" + verbPath, HandlerType = "Shell", IsEnabled = true
        };

        Assert.True(service.SetContextMenuEntryEnabled(entry, false).Succeeded);
        // Disabling a shell verb adds a LegacyDisable value on the verb key, and enabling it
        // removes that value again.
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(verbPath)!.GetValue("LegacyDisable"));
        Assert.False(service.SetContextMenuEntryEnabled(entry with { IsProtected = true }, false).Succeeded);
        // A ContextMenuHandler entry cannot be toggled; only Shell verbs can.
        Assert.False(service.SetContextMenuEntryEnabled(entry with { HandlerType = "ContextMenuHandler" }, false).Succeeded);
        Assert.True(service.SetContextMenuEntryEnabled(entry, true).Succeeded);
        Assert.Null(Registry.CurrentUser.OpenSubKey(verbPath)!.GetValue("LegacyDisable"));
        Assert.False(service.SetContextMenuEntryEnabled(entry with { RegistryPath = @"HKCU\Software\Classes\*\shell\Missing" }, false).Succeeded);

        Assert.False(service.DeleteContextMenuKey(entry with { IsProtected = true }).Succeeded);
        // A path with a single segment below the hive is refused for deletion.
        Assert.False(service.DeleteContextMenuKey(entry with { RegistryPath = @"HKCU\Single" }).Succeeded);
        Assert.True(service.DeleteContextMenuKey(entry).Succeeded);
        Assert.Null(Registry.CurrentUser.OpenSubKey(verbPath));
    }
}
