namespace Braranex.Core.Monitor;

/// <summary>
/// Stage names reported in InstallMonitorProgress.
/// </summary>
public static class InstallMonitorPhases
{
    public const string WaitingForInstaller = "Waiting for installer";
    public const string Completed = "Completed";
}
