namespace Cleanup;

/// <summary>
/// Value names of an entry under the Uninstall key.
/// </summary>
public static class RegistryValueNames
{
    /// <summary>
    /// Each constant is the literal value name read from an Uninstall entry. The text must stay
    /// exactly as the registry spells it.
    /// </summary>
    public const string DisplayName = "DisplayName";
    public const string DisplayVersion = "DisplayVersion";
    public const string Publisher = "Publisher";
    public const string UninstallString = "UninstallString";
    public const string QuietUninstallString = "QuietUninstallString";
    public const string InstallLocation = "InstallLocation";
    public const string DisplayIcon = "DisplayIcon";
    public const string EstimatedSize = "EstimatedSize";
    public const string InstallDate = "InstallDate";
}
