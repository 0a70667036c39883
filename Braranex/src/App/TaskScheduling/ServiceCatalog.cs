using System.ServiceProcess;
using Braranex.Core.Abstractions;
using Cleanup;
using Microsoft.Win32;

namespace App.TaskScheduling;

/// <summary>
/// Services from the service control manager, with the binary path read from each service's
/// ImagePath value.
/// </summary>
public sealed class ServiceCatalog : IServiceCatalog
{
    private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";

    public IReadOnlyList<ServiceEntry> ListServices()
    {
        using var servicesKey = Registry.LocalMachine.OpenSubKey(ServicesKeyPath);
        var entries = new List<ServiceEntry>();
        foreach (var service in ServiceController.GetServices())
        {
            using (service)
            {
                using var serviceKey = servicesKey?.OpenSubKey(service.ServiceName);
                entries.Add(new ServiceEntry(
                    service.ServiceName,
                    service.DisplayName,
                    serviceKey?.GetValue("ImagePath")?.ToString() ?? string.Empty,
                    service.Status.ToString()));
            }
        }

        return entries;
    }

    /// <summary>
    /// Waits up to 30 seconds for the service to stop; an unknown service throws.
    /// </summary>
    public void StopService(string serviceName)
    {
        using var service = new ServiceController(serviceName);
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
    }
}
