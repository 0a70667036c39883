/*
 * Captures one registry key's values and subkey names for a given hive, subkey path and view.
 * FullPath joins the hive's prefix string, a fixed separator string from the table and the subkey
 * path into a single text path.
 */
using System.Collections.Generic;
using App.Strings;

namespace Braranex.Core.Abstractions;

public sealed record RegistryKeySnapshot(
    RegistryHiveKind Hive,
    string SubKeyPath,
    RegistryViewKind View,
    IReadOnlyDictionary<string, object?> Values,
    IReadOnlyList<string> SubKeyNames)
{
    public string FullPath => HivePrefix(Hive) + StringTable.GetString48() + SubKeyPath;

    /// <summary>
    /// Maps each hive kind to its prefix string from the table; any kind not listed here falls back
    /// to the LocalMachine prefix.
    /// </summary>
    public static string HivePrefix(RegistryHiveKind hive) => hive switch
    {
        RegistryHiveKind.LocalMachine => StringTable.GetString105(),
        RegistryHiveKind.CurrentUser => StringTable.GetString101(),
        RegistryHiveKind.ClassesRoot => StringTable.GetString420(),
        RegistryHiveKind.Users => StringTable.GetString421(),
        _ => StringTable.GetString105()
    };
}
