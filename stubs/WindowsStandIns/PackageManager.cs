// Stand-in for the Windows SDK projection of the Store's PackageManager (Windows.Management.Deployment)
// on Linux builds: the installed Store packages are the JSON array of full names in <root>/appx-packages.json.
using System.Runtime.InteropServices;
using System.Text.Json;
using WindowsStandIns;

namespace Windows.Management.Deployment;

public sealed class PackageManager
{
    private static readonly object Gate = new();

    public DeploymentOperation RemovePackageAsync(string packageFullName) =>
        new(Task.Run(() => Remove(packageFullName)));

    private static DeploymentResult Remove(string packageFullName)
    {
        lock (Gate)
        {
            var file = Path.Combine(StandInFolder.Root, "appx-packages.json");
            var packages = File.Exists(file) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? [] : [];
            if (packages.RemoveAll(p => string.Equals(p, packageFullName, StringComparison.OrdinalIgnoreCase)) == 0)
                return new DeploymentResult(new COMException("Package was not found.", unchecked((int)0x80073CF1)), "Package was not found.");
            File.WriteAllText(file, JsonSerializer.Serialize(packages, new JsonSerializerOptions { WriteIndented = true }));
            return new DeploymentResult(null, "");
        }
    }
}

/// <summary>The running operation; stands in for IAsyncOperationWithProgress and its AsTask extension.</summary>
public sealed class DeploymentOperation
{
    private readonly Task<DeploymentResult> _task;

    internal DeploymentOperation(Task<DeploymentResult> task) => _task = task;

    public Task<DeploymentResult> AsTask(CancellationToken cancellationToken = default) => _task.WaitAsync(cancellationToken);
}

public sealed class DeploymentResult
{
    internal DeploymentResult(Exception? extendedErrorCode, string errorText)
    {
        ExtendedErrorCode = extendedErrorCode;
        ErrorText = errorText;
    }

    public Exception? ExtendedErrorCode { get; }
    public string ErrorText { get; }
}
