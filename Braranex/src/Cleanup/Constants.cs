namespace Cleanup;

public static class Constants
{
    /// <summary>
    /// Relative to HKLM (both views) and HKCU.
    /// </summary>
    public const string UninstallRegistryRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
}
