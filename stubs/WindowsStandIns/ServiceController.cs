// Stand-in for Windows service control (System.ServiceProcess) on Linux builds: services are the stand-in
// registry's HKLM\SYSTEM\CurrentControlSet\Services\<name> keys, their state the key's own "Status" value.
using Microsoft.Win32;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7,
}

public sealed class ServiceController : IDisposable
{
    private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services";

    public ServiceController(string serviceName) => ServiceName = serviceName;

    public string ServiceName { get; }

    public string DisplayName
    {
        get
        {
            using var key = OpenKey();
            return key?.GetValue("DisplayName") as string is { Length: > 0 } name ? name : ServiceName;
        }
    }

    public ServiceControllerStatus Status
    {
        get
        {
            using var key = OpenKey() ?? throw NotFound();
            return Enum.TryParse<ServiceControllerStatus>(key.GetValue("Status") as string, true, out var status)
                ? status : ServiceControllerStatus.Stopped;
        }
    }

    public static ServiceController[] GetServices()
    {
        using var services = Registry.LocalMachine.OpenSubKey(ServicesPath);
        return services?.GetSubKeyNames().Select(n => new ServiceController(n)).ToArray() ?? [];
    }

    /// <summary>
    /// Status becomes Stopped at once and dependent services are untouched. Windows sends a stop
    /// request and returns while the service may still be StopPending.
    /// </summary>
    public void Stop()
    {
        using var key = OpenKey() ?? throw NotFound();
        key.SetValue("Status", "Stopped", RegistryValueKind.String);
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(250);
        }
    }

    public void Dispose() { }

    private RegistryKey? OpenKey() => Registry.LocalMachine.OpenSubKey(ServicesPath + "\\" + ServiceName);

    private InvalidOperationException NotFound() => new($"Service {ServiceName} was not found on computer '.'.");
}
