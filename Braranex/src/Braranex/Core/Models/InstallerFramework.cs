/*
 * Names the installer or packaging technology behind an app. It has no converter attribute, so
 * System.Text.Json writes it as a number by default and member order matters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braranex.Core.Models
{
    public enum InstallerFramework
    {
        Unknown,
        Msi,
        InnoSetup,
        Nsis,
        InstallShield,
        WixBurn,
        Squirrel,
        Appx,
        Winget,
        Steam,
        EpicGames,
        Scoop,
        Chocolatey,
        Portable,
        Wix,
        AdvancedInstaller,
        Electron,
        WindowsImaging,
        WixPack
    }
}
