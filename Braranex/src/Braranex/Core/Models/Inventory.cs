/*
 * Declares an app's risk tier and the inventory source it came from; both serialize as numbers by
 * default, so order matters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braranex.Core.Models
{
    public enum RiskTier
    {
        Safe,
        Review,
        Protected
    }

    public enum AppSource
    {
        Win32Registry64,
        Win32Registry32,
        Win32UserRegistry,
        MsiProduct,
        AppxUwp,
        Winget,
        Steam,
        EpicGames,
        Scoop,
        Chocolatey,
        Portable
    }
}
