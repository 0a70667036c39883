/*
 * Defines registry hive selectors and 32/64-bit view selectors. It also declares an interface that
 * enumerates, reads, exports, imports and deletes registry keys and values, each addressed by a
 * hive plus a subkey path.
 */
using System.Collections.Generic;
using Braranex.Core.Abstractions;

namespace Braranex.Core.Abstractions
{
    public enum RegistryHiveKind
    {
        LocalMachine,
        CurrentUser,
        ClassesRoot,
        Users
    }

    public enum RegistryViewKind
    {
        Default,
        Registry64,
        Registry32
    }
}

namespace Cleanup
{
    public interface IRegistryAccess
    {
        /// <summary>
        /// Every path-taking member pairs the path with a hive and an optional view. An omitted
        /// view falls back to RegistryViewKind.Default, not to a fixed bitness.
        /// </summary>
        IEnumerable<string> EnumerateSubKeys(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default);
        RegistryKeySnapshot? ReadKeySnapshot(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default);
        bool KeyExists(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default);
        void DeleteKey(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default);
        
        void DeleteValue(RegistryHiveKind hiveKind, string path, string valueName, RegistryViewKind view = RegistryViewKind.Default);
        string? ExportKey(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default);

        void ImportRegFile(string regFilePath);
    }
}
