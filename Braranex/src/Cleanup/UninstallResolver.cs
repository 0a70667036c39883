using System;
using System.Text.RegularExpressions;
using Braranex.Core.Installers;
using Braranex.Core.Models;

namespace Cleanup;
/// <summary>Resolves installer frameworks and uninstall commands for installed applications.</summary>
public static partial class UninstallResolver
{
    [GeneratedRegex(@"\{[0-9A-Fa-f]{8}-(?:[0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}\}", RegexOptions.Compiled)]
    private static partial Regex MsiCodeRegex();

    /// <summary>Detects installer framework from registry/winget metadata heuristics.</summary>
    public static InstallerFramework DetectFramework(string? uninstallString, string? quietUninstallString, string? productCode, AppSource source, string? wingetId = null)
    {
        if (source == AppSource.AppxUwp)
        {
            return InstallerFramework.Appx;
        }

        // Null strings count as empty, so a registry entry with neither string set still falls
        // through to the wingetId and Unknown checks.
        var combined = ((uninstallString ?? string.Empty) + " " + (quietUninstallString ?? string.Empty)).Trim();
        if (!string.IsNullOrWhiteSpace(productCode) || combined.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            return InstallerFramework.Msi;
        }

        // Order matters: these checks run top to bottom and the first hit wins, so a string
        // holding both "unins000" and "/S" is classed as Inno Setup, never NSIS. Inno names its
        // uninstallers unins000.exe, unins001.exe and so on; NSIS uninst.exe and Squirrel's
        // --uninstall must not match here.
        if (combined.Contains("unins000", StringComparison.OrdinalIgnoreCase) || combined.Contains("unins0", StringComparison.OrdinalIgnoreCase) || combined.Contains("inno", StringComparison.OrdinalIgnoreCase))
        {
            return InstallerFramework.InnoSetup;
        }

        if (combined.Contains("update.exe", StringComparison.OrdinalIgnoreCase) && combined.Contains("--uninstall", StringComparison.OrdinalIgnoreCase))
        {
            return InstallerFramework.Squirrel;
        }

        if (combined.Contains("{44B84D77-", StringComparison.OrdinalIgnoreCase) || combined.Contains("installshield", StringComparison.OrdinalIgnoreCase))
        {
            return InstallerFramework.InstallShield;
        }

        if (combined.Contains("burn", StringComparison.OrdinalIgnoreCase) && combined.Contains("bootstrapper", StringComparison.OrdinalIgnoreCase))
        {
            return InstallerFramework.WixBurn;
        }

        // "/S" is matched ignoring case, so any "/s" in the strings also selects NSIS once the
        // earlier checks have missed.
        if (combined.Contains("uninst.exe", StringComparison.OrdinalIgnoreCase) || combined.Contains("/S", StringComparison.OrdinalIgnoreCase) || combined.Contains("nsis", StringComparison.OrdinalIgnoreCase))
        {
            return InstallerFramework.Nsis;
        }

        // Only reached when no registry heuristic matched; any non-blank wingetId value then
        // marks the app as Winget.
        if (!string.IsNullOrWhiteSpace(wingetId))
        {
            return InstallerFramework.Winget;
        }

        return InstallerFramework.Unknown;
    }

    /// <summary>Parses likely MSI product code from registry strings.</summary>
    public static string? ExtractProductCode(string? uninstallString, string? quietUninstallString)
    {
        // The quiet string is searched first, so its GUID wins when the two strings carry
        // different codes.
        if (!string.IsNullOrWhiteSpace(quietUninstallString))
        {
            var match = MsiCodeRegex().Match(quietUninstallString);
            if (match.Success)
            {
                // Upper-casing gives one stable form, so the same code read as {abc...} or
                // {ABC...} compares equal.
                return match.Value.ToUpperInvariant();
            }
        }

        if (!string.IsNullOrWhiteSpace(uninstallString))
        {
            var match = MsiCodeRegex().Match(uninstallString);
            if (match.Success)
            {
                return match.Value.ToUpperInvariant();
            }
        }

        return null;
    }

    /// <summary>Builds silent uninstall command for an installed application.</summary>
    public static UninstallCommand? BuildUninstallCommand(InstalledApp app, bool silent)
    {
        if (app.Source == AppSource.AppxUwp)
        {
            return null;
        }

        // A publisher-supplied quiet string is preferred over any flags built here; if it splits
        // to a blank file name, the steps below still get a chance.
        if (silent && !string.IsNullOrWhiteSpace(app.QuietUninstallString))
        {
            var (fileName, args) = SplitCommandLine(app.QuietUninstallString);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return new UninstallCommand(fileName, args, true);
            }
        }

        if (app.Framework == InstallerFramework.Msi && !string.IsNullOrWhiteSpace(app.ProductCode))
        {
            // Building from the product code avoids trusting the registry string, which often
            // holds /I rather than /x.
            var msiArgs = silent ? $"/x {app.ProductCode} /qn /norestart" : $"/x {app.ProductCode}";
            return new UninstallCommand("msiexec.exe", msiArgs, silent);
        }

        if (!string.IsNullOrWhiteSpace(app.UninstallString))
        {
            var raw = app.UninstallString.Trim();
            if (raw.StartsWith("MsiExec.exe", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("msiexec.exe", StringComparison.OrdinalIgnoreCase))
            {
                // The raw string is passed through cmd so its arguments keep their original
                // quoting; /qn is appended only when silent.
                return new UninstallCommand("cmd", silent ? $"/c {raw} /qn /norestart" : $"/c {raw}", silent);
            }

            if (app.Source == AppSource.Scoop)
            {
                // For Scoop the uninstall string already is the whole scoop command.
                return new UninstallCommand("cmd", $"/c {raw}", silent);
            }

            var (fileName, args) = SplitCommandLine(raw);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            if (!silent)
            {
                return new UninstallCommand(fileName, args, false);
            }

            // Flags follow the convention of each framework; Unknown gets none, and the command is
            // then reported as not silent.
            var silentArgs = app.Framework switch
            {
                InstallerFramework.InnoSetup => "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                InstallerFramework.Nsis => "/S",
                InstallerFramework.InstallShield => "/s",
                InstallerFramework.WixBurn => "/quiet /norestart",
                InstallerFramework.Squirrel => args.Contains("--uninstall", StringComparison.OrdinalIgnoreCase) ? "--silent" : "/S",
                _ => string.Empty
            };

            // Joining gives for example args "/uninstall" and Inno flags -> "/uninstall
            // /VERYSILENT /SUPPRESSMSGBOXES /NORESTART"; when either side is blank, only the other
            // is used.
            var merged = string.IsNullOrWhiteSpace(args)
                ? silentArgs
                : string.IsNullOrWhiteSpace(silentArgs)
                    ? args
                    : args + " " + silentArgs;

            return new UninstallCommand(fileName, merged.Trim(), !string.IsNullOrWhiteSpace(silentArgs));
        }

        // Winget is only a silent fallback, used when the registry gave no uninstall string at
        // all.
        if (silent && !string.IsNullOrWhiteSpace(app.WingetId))
        {
            return new UninstallCommand("winget", $"uninstall --exact --id {app.WingetId} --silent --accept-source-agreements --disable-interactivity", true);
        }

        return null;
    }

    /// <summary>Splits a command-line string into executable path and argument segment.</summary>
    public static (string FileName, string Arguments) SplitCommandLine(string command)
    {
        var value = command.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return (string.Empty, string.Empty);
        }

        if (value.StartsWith('"'))
        {
            var end = value.IndexOf('"', 1);
            // end > 1 rejects an empty quoted path (""), and an unclosed quote (end = -1) falls
            // through to the regex.
            if (end > 1)
            {
                var exe = value[1..end].Trim();
                var args = value[(end + 1)..].Trim();
                return (exe, args);
            }
        }

        var exeMatch = System.Text.RegularExpressions.Regex.Match(value, @"^([\w:\\./-]+\.(?:exe|cmd|bat|com))\s*(.*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (exeMatch.Success)
        {
            return (exeMatch.Groups[1].Value.Trim(), exeMatch.Groups[2].Value.Trim());
        }

        // Last resort: as Windows does with an unquoted path, the shortest prefix ending at a space
        // or at the end that names an existing file is the program; without one it breaks at the
        // first space.
        var firstSpace = value.IndexOf(' ');
        if (firstSpace < 0)
        {
            return (value, string.Empty);
        }

        var padded = value + " ";
        for (var space = firstSpace; space > 0; space = padded.IndexOf(' ', space + 1))
        {
            if (File.Exists(padded[..space]))
            {
                return (padded[..space].Trim(), padded[(space + 1)..].Trim());
            }
        }

        return (value[..firstSpace].Trim(), value[(firstSpace + 1)..].Trim());
    }
}
