using System.Text.Json;
using Xunit;

// Tests change process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Braranex.Tests;

/// <summary>
/// A temporary folder of the test's own, holding its WINDOWS_STANDIN folder and its HOME, with the
/// command stand-ins of stubs/bin on PATH; the variables are put back and the folder removed on
/// Dispose.
/// </summary>
internal sealed class TestEnvironment : IDisposable
{
    private readonly Dictionary<string, string?> saved = [];

    public TestEnvironment()
    {
        Set("WINDOWS_STANDIN", StandIn);
        Set("HOME", Home);
        Set("XDG_CONFIG_HOME", null);
        Set("XDG_DATA_HOME", null);
        string bin = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(bin, "stubs", "bin")))
        {
            bin = Path.GetDirectoryName(bin.TrimEnd('/'))!;
        }

        Set("PATH", Path.Combine(bin, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("braranex-").FullName;

    public string Home => Path.Combine(Root, "home");

    public string StandIn => Path.Combine(Root, "standin");

    public void Set(string name, string? value)
    {
        saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// Writes a file below Root, creating its folders, and returns its full path.
    /// </summary>
    public string File(string relativePath, string contents)
    {
        string path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, contents);
        return path;
    }

    /// <summary>
    /// An executable shell script below Root.
    /// </summary>
    public string Script(string relativePath, string body)
    {
        string path = File(relativePath, "#!/bin/sh\n" + body + "\n");
        System.IO.File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public void WriteStandIn(string fileName, object value)
    {
        Directory.CreateDirectory(StandIn);
        System.IO.File.WriteAllText(Path.Combine(StandIn, fileName), JsonSerializer.Serialize(value));
    }

    public JsonElement ReadStandIn(string fileName)
        => JsonDocument.Parse(System.IO.File.ReadAllText(Path.Combine(StandIn, fileName))).RootElement;

    public void Dispose()
    {
        foreach (var (name, value) in saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(Root, recursive: true);
    }
}
