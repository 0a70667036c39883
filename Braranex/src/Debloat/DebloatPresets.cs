/*
 * Builds a fixed catalogue of removable Windows packages and reports which of them appear in a
 * given list of installed apps. Each static seed pairs its display text and category with a match
 * predicate. GetPresetItems runs every predicate over the apps, first skipping shell and sign-in
 * components that IsProtected recognises. It then turns each seed into a DebloatPresetItem that
 * carries its first match. The predicates mostly use HasAny's case-insensitive substring search
 * over the app's name fields.
 */
using Braranex.Core.Models;

namespace Debloat;

public sealed class DebloatPresets
{
    /// <summary>
    /// Seed order sets the order of the items built before sorting. Some predicates also require
    /// Source == AppxUwp, so a non-UWP install whose name contains the token does not count as a
    /// match.
    /// </summary>
    private static readonly IReadOnlyList<PresetDefinition> Seeds =
    [
        // Microsoft consumer utility/entertainment apps
        new("Microsoft.ZuneMusic", "Groove Music", "Microsoft consumer media app", DebloatCategory.SafeBloatware,
            "Microsoft's consumer Groove Music app.", "Replaceable with your preferred media player.",
            app => HasAny(app, "Microsoft consumer media app", "Groove Music")),
        new("Microsoft.ZuneVideo", "Movies & TV", "Microsoft video playback app", DebloatCategory.SafeBloatware,
            "Microsoft Movies & TV playback app.", "Replaceable with your preferred video player.",
            app => HasAny(app, "Movies & TV", "Zune Video")),
        new("Microsoft.MicrosoftSolitaireCollection", "Microsoft Solitaire Collection", "Microsoft game", DebloatCategory.SafeBloatware,
            "Microsoft Solitaire Collection.", "Reinstall from the Microsoft Store if needed.",
            app => HasAny(app, "Microsoft game", "Solitaire")),
        new("Microsoft.People", "People", "Microsoft contacts app", DebloatCategory.SafeBloatware,
            "Microsoft People contacts app.", "Reinstall from the Microsoft Store if needed.",
            app => HasAny(app, "Microsoft contacts app", "People")),
        new("Microsoft.WindowsFeedbackHub", "Feedback Hub", "Windows telemetry/feedback app", DebloatCategory.SafeBloatware,
            "Windows Feedback Hub app.", "You can still send feedback through Microsoft services that remain available.",
            app => app.Source == AppSource.AppxUwp && HasAny(app, "Windows telemetry/feedback app", "Feedback Hub")),
        new("Microsoft.GetHelp", "Get Help", "Windows support app", DebloatCategory.SafeBloatware,
            "Windows Get Help app.", "Reinstall from the Microsoft Store if needed.",
            app => HasAny(app, "Get Help", "Microsoft Help")),
        new("Microsoft.WindowsMaps", "Windows Maps", "Microsoft maps app", DebloatCategory.SafeBloatware,
            "Microsoft Maps app.", "Replaceable with mapping web pages or another app.",
            app => HasAny(app, "Microsoft maps app", "Windows Maps", "Microsoft Maps")),

        // Communication and productivity extras
        new("MicrosoftCorporationII.QuickAssist", "Quick Assist", "Remote support utility", DebloatCategory.OptionalMicrosoft,
            "Windows Quick Assist remote support utility.", "Reinstall from Windows Optional Features only if you use Quick Assist.",
            app => HasAny(app, "Microsoft Quick Assist", "Quick Assist")),
        new("Microsoft.WindowsSoundRecorder", "Sound Recorder", "Simple audio recorder", DebloatCategory.OptionalMicrosoft,
            "Windows Sound Recorder app.", "You can replace it with any other audio recorder.",
            app => HasAny(app, "Voice Recorder", "Sound Recorder")),
        new("Microsoft.SkypeApp", "Skype", "Microsoft communication app", DebloatCategory.OptionalMicrosoft,
            "Microsoft Skype app.", "Reinstall from the Microsoft Store if you use Skype.",
            app => HasAny(app, "Skype", "Microsoft.SkypeApp")),
        new("Microsoft.Windows.DevHome", "Dev Home", "Developer productivity tool", DebloatCategory.OptionalMicrosoft,
            "Microsoft Dev Home developer tool.", "Reinstall from the Microsoft Store if you use Dev Home.",
            app => HasAny(app, "Dev Home", "Microsoft.Windows.DevHome")),

        // OEM/trial-ish consumer apps
        new("Disney.37853FC22B2CE", "Disney+", "OEM/trial streaming app", DebloatCategory.OemTrialware,
            "Disney+ streaming trial app.", "Reinstall from the Microsoft Store if you use Disney+.",
            app => HasAny(app, "Disney")),
        new("king.com.CandyCrushSaga", "Candy Crush Saga", "Game/trial app", DebloatCategory.OemTrialware,
            "Candy Crush Saga game.", "Reinstall from the Microsoft Store if you want it.",
            app => app.Source == AppSource.AppxUwp && HasAny(app, "Candy Crush", "CandyCrush", "king.com")),
        new("SpotifyAB.SpotifyMusic", "Spotify", "Music streaming app", DebloatCategory.OemTrialware,
            "Spotify music app.", "Reinstall from Spotify/Microsoft Store if you use Spotify.",
            app => HasAny(app, "Spotify", "SpotifyAB.SpotifyMusic"))
    ];

    public IReadOnlyList<DebloatPresetItem> GetPresetItems(IReadOnlyList<InstalledApp> apps)
    {
        // One item is produced per seed whether or not anything matched, so the result always has
        // Seeds.Count entries.
        var items = new List<DebloatPresetItem>(Seeds.Count);

        foreach (var seed in Seeds)
        {
            // Only the first unprotected app in input order that satisfies the predicate is kept,
            // and later duplicates are ignored. If apps is empty or nothing matches, match is
            // null.
            var match = apps.FirstOrDefault(app => !IsProtected(app) && seed.MatchPredicate(app));
            // IsInstalled is derived from match, so it is false exactly when the attached
            // InstalledApp is null.
            items.Add(new DebloatPresetItem(seed.PackageIdPattern, seed.DisplayName, seed.PackagePattern, seed.Category, seed.Description, seed.Notes, match is not null, match));
        }

        // Installed items come first because true sorts above false under OrderByDescending.
        // Within that, items are ordered by the DebloatCategory enum value, then by display name
        // ignoring case.
        return items
            .OrderByDescending(item => item.IsInstalled)
            .ThenBy(item => item.Category)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Any app whose name fields mention one of these shell, Start menu, setup or account-broker
    /// components is never offered as a match, even if a seed predicate would accept it.
    /// </summary>
    private static bool IsProtected(InstalledApp app)
    {
        // The fields are joined with spaces, so a token can match in any of them. Id is not
        // included here, unlike in HasAny.
        var text = $"{app.DisplayName} {app.PackageFullName} {app.PackageFamilyName}";
        return text.Contains("ShellExperienceHost", StringComparison.OrdinalIgnoreCase)
               || text.Contains("StartMenu", StringComparison.OrdinalIgnoreCase)
               || text.Contains("CloudExperienceHost", StringComparison.OrdinalIgnoreCase)
               || text.Contains("AAD.BrokerPlugin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true if any token occurs anywhere in the combined text, ignoring case. For example,
    /// DisplayName "Spotify" satisfies HasAny(app, "Spotify", ...). With no tokens it returns
    /// false.
    /// </summary>
    private static bool HasAny(InstalledApp app, params string[] tokens)
    {
        // Because this is a substring test over the joined text, a short token matches inside
        // longer names and can span the space between two fields.
        var text = $"{app.DisplayName} {app.PackageFamilyName} {app.PackageFullName} {app.Id}";
        return tokens.Any(token => text.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Holds the static description of one preset together with the predicate that decides which
    /// installed app, if any, represents it.
    /// </summary>
    private sealed record PresetDefinition(
        string PackageIdPattern,
        string DisplayName,
        string PackagePattern,
        DebloatCategory Category,
        string Description,
        string Notes,
        Func<InstalledApp, bool> MatchPredicate);
}
