/*
 * Names each kind of leftover item: files, folders, registry keys or values, services, tasks,
 * shell extensions, shortcuts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braranex.Core.Models
{
    public enum LeftoverKind
    {
        File,
        Directory,
        RegistryKey,
        RegistryValue,
        WindowsService,
        ScheduledTask,
        ShellExtension,
        Shortcut
    }
}
