// Stand-in for the Windows registry (Microsoft.Win32) on Linux builds: keys are folders under
// <root>/registry/<HIVE>/..., the values of a key are in its ".values.json" file.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using WindowsStandIns;

namespace Microsoft.Win32;

public enum RegistryHive
{
    ClassesRoot = unchecked((int)0x80000000),
    CurrentUser = unchecked((int)0x80000001),
    LocalMachine = unchecked((int)0x80000002),
    Users = unchecked((int)0x80000003),
}

public enum RegistryView { Default = 0, Registry64 = 0x100, Registry32 = 0x200 }

// Values are never expanded here, so both options read the same.
public enum RegistryValueOptions { None = 0, DoNotExpandEnvironmentNames = 1 }

public enum RegistryValueKind
{
    None = -1, Unknown = 0, String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11,
}

public static class Registry
{
    public static readonly RegistryKey ClassesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
    public static readonly RegistryKey Users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
}

public sealed class RegistryKey : IDisposable
{
    private const string ValuesFile = ".values.json";
    private readonly string _hive;          // e.g. HKEY_LOCAL_MACHINE
    private readonly RegistryView _view;
    private readonly string[] _path;        // logical path below the hive, as given

    private RegistryKey(string hive, RegistryView view, string[] path, string name)
    {
        _hive = hive; _view = view; _path = path; Name = name;
    }

    public string Name { get; }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
    {
        var hive = hKey switch
        {
            RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
            RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
            RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
            RegistryHive.Users => "HKEY_USERS",
            _ => throw new ArgumentException("Registry HKEY was out of the legal range.", nameof(hKey)),
        };
        return new RegistryKey(hive, view, [], hive);
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    /// <summary>
    /// writable is ignored, so a key opened read-only still accepts SetValue. Windows throws
    /// UnauthorizedAccessException instead.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var segments = Split(name);
        var path = _path.Concat(segments).ToArray();
        return Find(path) is null ? null : Child(segments, path);
    }

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var segments = Split(subkey);
        var path = _path.Concat(segments).ToArray();
        var dir = HiveFolder();
        foreach (var segment in Physical(path))
            dir = FindChild(dir, segment) ?? Path.Combine(dir, segment);
        Directory.CreateDirectory(dir);
        return Child(segments, path);
    }

    public string[] GetSubKeyNames()
    {
        var dir = Find(_path);
        if (dir is null || !Directory.Exists(dir)) return [];
        return Directory.GetDirectories(dir).Select(d => Path.GetFileName(d)).ToArray();
    }

    public string[] GetValueNames() => ReadValues().Select(p => p.Key).ToArray();

    public object? GetValue(string? name) => GetValue(name, null);

    public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options) => GetValue(name, defaultValue);

    public object? GetValue(string? name, object? defaultValue)
    {
        var entry = FindValue(ReadValues(), name ?? "");
        if (entry is null) return defaultValue;
        var kind = KindOf(entry);
        var data = entry["data"];
        return kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString => data?.GetValue<string>() ?? "",
            RegistryValueKind.DWord => data?.GetValue<int>() ?? 0,
            RegistryValueKind.QWord => data?.GetValue<long>() ?? 0L,
            RegistryValueKind.MultiString => data?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToArray() ?? [],
            _ => Convert.FromBase64String(data?.GetValue<string>() ?? ""),
        };
    }

    public RegistryValueKind GetValueKind(string? name)
    {
        var entry = FindValue(ReadValues(), name ?? "");
        if (entry is null) throw new IOException("The system cannot find the file specified.");
        return KindOf(entry);
    }

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        JsonNode? data;
        try
        {
            data = valueKind switch
            {
                RegistryValueKind.String or RegistryValueKind.ExpandString => JsonValue.Create(value.ToString()),
                RegistryValueKind.DWord => JsonValue.Create(Convert.ToInt32(value, CultureInfo.InvariantCulture)),
                RegistryValueKind.QWord => JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
                RegistryValueKind.MultiString => new JsonArray(((string[])value).Select(s => (JsonNode?)JsonValue.Create(s ?? throw new ArgumentException("RegistryKey.SetValue does not allow a String[] that contains a null String reference."))).ToArray()),
                RegistryValueKind.Binary or RegistryValueKind.None or RegistryValueKind.Unknown => JsonValue.Create(Convert.ToBase64String((byte[])value)),
                _ => throw new ArgumentException("The specified RegistryValueKind is an invalid value.", nameof(valueKind)),
            };
        }
        catch (Exception e) when (e is OverflowException or InvalidCastException or FormatException or InvalidOperationException)
        {
            throw new ArgumentException($"The type of the value object did not match the specified RegistryValueKind or the object could not be properly converted.", e);
        }
        var dir = Find(_path) ?? throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
        var values = ReadValues();
        var key = values.Select(p => p.Key).FirstOrDefault(k => k.Equals(name ?? "", StringComparison.OrdinalIgnoreCase)) ?? name ?? "";
        values[key] = new JsonObject { ["kind"] = valueKind.ToString(), ["data"] = data };
        WriteValues(dir, values);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var values = ReadValues();
        var key = values.Select(p => p.Key).FirstOrDefault(k => k.Equals(name ?? "", StringComparison.OrdinalIgnoreCase));
        if (key is null)
        {
            if (throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
            return;
        }
        values.Remove(key);
        WriteValues(Find(_path)!, values);
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        var path = _path.Concat(Split(subkey)).ToArray();
        if (path.Length == 0) throw new ArgumentException("Cannot delete a registry hive's subtree.");
        var dir = Find(path);
        if (dir is null)
        {
            if (throwOnMissingSubKey) throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
            return;
        }
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Dispose does nothing here. On Windows it closes the handle, and later calls on the key throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() { }

    private bool Redirected => _view == RegistryView.Registry32 && _hive == "HKEY_LOCAL_MACHINE";

    private RegistryKey Child(string[] segments, string[] path) =>
        new(_hive, _view, path, segments.Length == 0 ? Name : Name + "\\" + string.Join('\\', segments));

    private static string[] Split(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var segments = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Key names that would escape or split the folder tree are refused rather than mapped.
        if (segments.Any(s => s is "." or ".." || s.Contains('/')))
            throw new ArgumentException($"The stand-in registry cannot hold the key name '{name}'.");
        return segments;
    }

    private IEnumerable<string> Physical(string[] path)
    {
        if (Redirected && path.Length > 0 && path[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase)
            && !(path.Length > 1 && path[1].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)))
            return path.Take(1).Append("WOW6432Node").Concat(path.Skip(1));
        return path;
    }

    private string HiveFolder() => Path.Combine(StandInFolder.Root, "registry", _hive);

    // Folder of the key at this logical path, or null when it does not exist (the hive itself always exists).
    private string? Find(string[] path)
    {
        var dir = HiveFolder();
        foreach (var segment in Physical(path))
        {
            var child = FindChild(dir, segment);
            if (child is null) return null;
            dir = child;
        }
        return dir;
    }

    private static string? FindChild(string dir, string name)
    {
        if (!Directory.Exists(dir)) return null;
        var exact = Path.Combine(dir, name);
        if (Directory.Exists(exact)) return exact;
        return Directory.GetDirectories(dir).FirstOrDefault(d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private JsonObject ReadValues()
    {
        var dir = Find(_path);
        var file = dir is null ? null : Path.Combine(dir, ValuesFile);
        if (file is null || !File.Exists(file)) return new JsonObject();
        return JsonNode.Parse(File.ReadAllText(file))?.AsObject() ?? new JsonObject();
    }

    private static void WriteValues(string dir, JsonObject values)
    {
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, ValuesFile);
        var temp = file + ".tmp";
        File.WriteAllText(temp, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, file, true);
    }

    private static JsonObject? FindValue(JsonObject values, string name) =>
        values.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;

    private static RegistryValueKind KindOf(JsonObject entry) =>
        Enum.TryParse<RegistryValueKind>(entry["kind"]?.GetValue<string>(), true, out var kind) ? kind : RegistryValueKind.Unknown;
}
