using System.Text;
using Braranex.Core.Abstractions;
using Cleanup;
using Microsoft.Win32;

namespace App.TaskScheduling;

/// <summary>
/// IRegistryAccess over Microsoft.Win32: ExportKey writes a key with its values and subkeys as
/// .reg text (header line first), DeleteValue removes one value, and ImportRegFile imports a .reg
/// file.
/// </summary>
public sealed class RegistryService : IRegistryAccess
{
    private const string RegFileHeader = "Windows Registry Editor Version 5.00";

    /// <summary>
    /// Takes short (HKLM, HKCU, HKCR, HKU) and long (HKEY_LOCAL_MACHINE...) hive names; false for
    /// anything else.
    /// </summary>
    public static bool TryParseKeyPath(string path, out RegistryHiveKind hive, out string subKey)
    {
        hive = RegistryHiveKind.LocalMachine;
        subKey = string.Empty;
        string expanded = ProtectionChecker.ExpandPathAlias((path ?? string.Empty).Trim());
        int separator = expanded.IndexOf('\\');
        switch ((separator < 0 ? expanded : expanded[..separator]).ToUpperInvariant())
        {
            case "HKLM": hive = RegistryHiveKind.LocalMachine; break;
            case "HKCU": hive = RegistryHiveKind.CurrentUser; break;
            case "HKCR": hive = RegistryHiveKind.ClassesRoot; break;
            case "HKU": hive = RegistryHiveKind.Users; break;
            default: return false;
        }

        subKey = separator < 0 ? string.Empty : expanded[(separator + 1)..].Trim('\\');
        return true;
    }

    public IEnumerable<string> EnumerateSubKeys(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default)
    {
        using var key = Open(hiveKind, path, view);
        return key?.GetSubKeyNames() ?? [];
    }

    public RegistryKeySnapshot? ReadKeySnapshot(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default)
    {
        using var key = Open(hiveKind, path, view);
        if (key is null)
        {
            return null;
        }

        var values = key.GetValueNames().ToDictionary(name => name, name => key.GetValue(name), StringComparer.OrdinalIgnoreCase);
        return new RegistryKeySnapshot(hiveKind, path, view, values, key.GetSubKeyNames());
    }

    public bool KeyExists(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default)
    {
        using var key = Open(hiveKind, path, view);
        return key is not null;
    }

    public void DeleteKey(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default)
    {
        using var baseKey = OpenBase(hiveKind, view);
        baseKey.DeleteSubKeyTree(path, false);
    }

    /// <summary>
    /// Removes the value named <paramref name="valueName"/> from the key.
    /// </summary>
    public void DeleteValue(RegistryHiveKind hiveKind, string path, string valueName, RegistryViewKind view = RegistryViewKind.Default)
    {
        using var key = Open(hiveKind, path, view, writable: true);
        key?.DeleteValue(valueName, false);
    }

    /// <summary>
    /// Exports the key, its values and its subkeys as .reg text; null when the key does not exist.
    /// </summary>
    public string? ExportKey(RegistryHiveKind hiveKind, string path, RegistryViewKind view = RegistryViewKind.Default)
    {
        using var key = Open(hiveKind, path, view);
        if (key is null)
        {
            return null;
        }

        var builder = new StringBuilder().AppendLine(RegFileHeader);
        Export(key, LongHiveName(hiveKind) + (path.Length == 0 ? string.Empty : "\\" + path), builder);
        return builder.ToString();
    }

    /// <summary>
    /// Imports a .reg file as ExportKey writes it: every key is created and its values set again.
    /// </summary>
    public void ImportRegFile(string regFilePath)
    {
        RegistryKey? key = null;
        try
        {
            foreach (string rawLine in File.ReadAllLines(regFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    key?.Dispose();
                    key = null;
                    if (TryParseKeyPath(line[1..^1], out var hive, out var subKey))
                    {
                        using var baseKey = OpenBase(hive, RegistryViewKind.Default);
                        key = baseKey.CreateSubKey(subKey, true);
                    }
                }
                else if (key is not null && (line.StartsWith('"') || line.StartsWith("@=")))
                {
                    int index = 0;
                    string name = line[0] == '@' ? string.Empty : ReadQuoted(line, ref index);
                    index = line.IndexOf('=', index) + 1;
                    var (kind, data) = ParseData(line[index..]);
                    key.SetValue(name, data, kind);
                }
            }
        }
        finally
        {
            key?.Dispose();
        }
    }

    private static void Export(RegistryKey key, string fullName, StringBuilder builder)
    {
        builder.AppendLine().AppendLine($"[{fullName}]");
        foreach (string name in key.GetValueNames())
        {
            var kind = key.GetValueKind(name);
            object? data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            string text = kind switch
            {
                RegistryValueKind.String => Quote(data?.ToString() ?? string.Empty),
                RegistryValueKind.DWord => "dword:" + unchecked((uint)Convert.ToInt32(data)).ToString("x8"),
                RegistryValueKind.Binary => "hex:" + HexBytes(data as byte[] ?? []),
                RegistryValueKind.ExpandString => "hex(2):" + HexBytes(Encoding.Unicode.GetBytes(data + "\0")),
                RegistryValueKind.MultiString => "hex(7):" + HexBytes(Encoding.Unicode.GetBytes(string.Concat(((string[]?)data ?? []).Select(item => item + "\0")) + "\0")),
                RegistryValueKind.QWord => "hex(b):" + HexBytes(BitConverter.GetBytes(Convert.ToInt64(data))),
                _ => "hex(0):" + HexBytes(data as byte[] ?? [])
            };
            builder.AppendLine((name.Length == 0 ? "@" : Quote(name)) + "=" + text);
        }

        foreach (string subKeyName in key.GetSubKeyNames())
        {
            using var subKey = key.OpenSubKey(subKeyName);
            if (subKey is not null)
            {
                Export(subKey, fullName + "\\" + subKeyName, builder);
            }
        }
    }

    private static (RegistryValueKind Kind, object Data) ParseData(string text)
    {
        if (text.StartsWith('"'))
        {
            int index = 0;
            return (RegistryValueKind.String, ReadQuoted(text, ref index));
        }

        if (text.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
        {
            return (RegistryValueKind.DWord, unchecked((int)Convert.ToUInt32(text[6..], 16)));
        }

        // hex:00,01 is binary; hex(N):... carries the value kind N.
        int colon = text.IndexOf(':');
        string prefix = text[..colon];
        var kind = prefix.Equals("hex", StringComparison.OrdinalIgnoreCase)
            ? RegistryValueKind.Binary
            : (RegistryValueKind)Convert.ToInt32(prefix[4..^1], 16);
        byte[] bytes = text[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => Convert.ToByte(part, 16)).ToArray();
        return kind switch
        {
            RegistryValueKind.ExpandString => (kind, Encoding.Unicode.GetString(bytes).TrimEnd('\0')),
            RegistryValueKind.MultiString => (kind, Encoding.Unicode.GetString(bytes).Split('\0', StringSplitOptions.RemoveEmptyEntries)),
            RegistryValueKind.QWord => (kind, BitConverter.ToInt64(bytes)),
            RegistryValueKind.Binary => (kind, bytes),
            _ => (RegistryValueKind.None, bytes)
        };
    }

    private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Reads the quoted string that starts at <paramref name="index"/> and leaves index after its
    /// closing quote.
    /// </summary>
    private static string ReadQuoted(string text, ref int index)
    {
        var builder = new StringBuilder();
        for (index++; index < text.Length && text[index] != '"'; index++)
        {
            if (text[index] == '\\' && index + 1 < text.Length)
            {
                index++;
            }

            builder.Append(text[index]);
        }

        index++;
        return builder.ToString();
    }

    private static string HexBytes(byte[] bytes) => string.Join(",", bytes.Select(b => b.ToString("x2")));

    private static string LongHiveName(RegistryHiveKind hive) => hive switch
    {
        RegistryHiveKind.CurrentUser => "HKEY_CURRENT_USER",
        RegistryHiveKind.ClassesRoot => "HKEY_CLASSES_ROOT",
        RegistryHiveKind.Users => "HKEY_USERS",
        _ => "HKEY_LOCAL_MACHINE"
    };

    private static RegistryKey OpenBase(RegistryHiveKind hive, RegistryViewKind view) => RegistryKey.OpenBaseKey(
        hive switch
        {
            RegistryHiveKind.CurrentUser => RegistryHive.CurrentUser,
            RegistryHiveKind.ClassesRoot => RegistryHive.ClassesRoot,
            RegistryHiveKind.Users => RegistryHive.Users,
            _ => RegistryHive.LocalMachine
        },
        view switch
        {
            RegistryViewKind.Registry64 => RegistryView.Registry64,
            RegistryViewKind.Registry32 => RegistryView.Registry32,
            _ => RegistryView.Default
        });

    private static RegistryKey? Open(RegistryHiveKind hive, string path, RegistryViewKind view, bool writable = false)
    {
        using var baseKey = OpenBase(hive, view);
        return baseKey.OpenSubKey(path, writable);
    }
}
