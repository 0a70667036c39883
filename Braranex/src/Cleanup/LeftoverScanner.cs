/*
 * Builds a ranked list of leftover items for one installed application by combining recorded
 * install facts with name-based and path-based searches of the file system, shortcuts, registry,
 * services and scheduled tasks. FindLeftovers runs the steps in order. Every step reports through
 * Add into one dictionary keyed by kind plus path, so a trace found twice is kept once. Add runs
 * each candidate through the protection checker, derives its risk tier from the confidence score
 * and keeps whichever version wins. NameVariants derives up to two forms of the display name and
 * publisher, and NameMatches compares folder or key names against them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using App.Strings;
using App.TaskScheduling;
using Braranex.Core.Abstractions;
using Braranex.Core.Models;
using Braranex.Core.Safety;

namespace Cleanup;

/// <summary>
/// Given an installed app, it reconstructs the traces the application left
/// behind: install directories, application data folders, shortcuts, uninstall
/// registration, class registrations, registry values pointing into the install
/// location, services and scheduled tasks. Results are fused with the install
/// manifest, scored, and checked for protection.
/// </summary>
public sealed class LeftoverScanner
{
    /// <summary>
    /// Platform file-system access used for existence checks, enumeration, sizes, special folders
    /// and shortcut resolution.
    /// </summary>
    private readonly IFileSystem _platform;
    private readonly IRegistryAccess _registry;
    private readonly IServiceCatalog _services;
    private readonly IScheduledTaskCatalog _tasks;
    /// <summary>
    /// Consulted by Add for every candidate; a protected verdict overrides the candidate's score,
    /// tier and reason.
    /// </summary>
    private readonly ProtectionChecker _safety;

    /// <summary>
    /// Stores the dependencies without checks; none is used until FindLeftovers runs.
    /// </summary>
    public LeftoverScanner(IFileSystem platform, IRegistryAccess registry, IServiceCatalog services, IScheduledTaskCatalog tasks, ProtectionChecker safety)
    {
        _platform = platform;
        _registry = registry;
        _services = services;
        _tasks = tasks;
        _safety = safety;
    }

    /// <summary>
    /// Finds every leftover trace of <paramref name="app"/>. When
    /// <paramref name="manifest"/> is supplied the recorded install facts are
    /// treated as ground truth; the heuristic sweep afterwards catches everything
    /// else and the two result sets are merged.
    /// </summary>
    public IReadOnlyList<LeftoverItem> FindLeftovers(InstalledApp app, IReadOnlyList<InstalledApp> allApps, UninstallManifest? manifest = null, CancellationToken ct = default)
    {
        // Case-insensitive keys mean paths that differ only in letter case collapse into one
        // finding; the key format itself is built in Add.
        var findings = new Dictionary<string, LeftoverItem>(StringComparer.OrdinalIgnoreCase);

        // Ground truth from a recorded install — the highest confidence in the tool.
        bool sharedPublisher = ProtectionChecker.HasSamePublisherApp(app.Publisher, app.Id, allApps);
        // Manifest entries go in first at 95 or 96, so later heuristic hits on the same path (at
        // most 92) cannot displace them, since Add only replaces on a strictly higher score.
        if (manifest is not null)
        {
            IngestManifest(manifest, findings, ct);
        }

        // The app's own registered install location is itself a residue candidate
        // even when the installer never recorded it.
        if (!string.IsNullOrWhiteSpace(app.InstallLocation) && _platform.DirectoryExists(app.InstallLocation))
        {
            // Scored 92, which RiskFor maps to the Safe tier, yet below the manifest's 96, so a
            // recorded entry for the same folder wins.
            Add(findings, LeftoverKind.Directory, app.InstallLocation, 92, StringTable.GetString255(), false,
                _platform.ComputeSize(app.InstallLocation, ct));
        }

        // Each list has at most two entries, and a blank publisher yields an empty list; the
        // publisher branches below also test Publisher itself before matching. sharedPublisher is
        // computed once above and lowers or suppresses publisher-level findings in both sweeps.
        var nameCandidates = NameVariants(app.DisplayName);
        var publisherCandidates = NameVariants(app.Publisher);

        // Heuristic sweep across roaming, local, common and program roots.
        SweepApplicationData(app, nameCandidates, publisherCandidates, sharedPublisher, findings, ct);

        // Start-menu and desktop shortcuts that point into the install location.
        if (!string.IsNullOrWhiteSpace(app.InstallLocation))
        {
            SweepShortcuts(app.InstallLocation, findings, ct);
        }

        // Uninstall registration, class registrations and registry values.
        SweepRegistry(app, nameCandidates, publisherCandidates, sharedPublisher, findings, ct);
        // Services and scheduled tasks are matched only by install path, so without one this step
        // is skipped.
        if (!string.IsNullOrWhiteSpace(app.InstallLocation))
        {
            SweepServicesAndTasks(app.InstallLocation, findings, ct);
        }

        // Sorted by the tier's enum value, then highest confidence first, then path ignoring case,
        // so items with equal scores come out in a fixed order.
        return findings.Values
                       .OrderBy(f => f.Risk)
                       .ThenByDescending(f => f.ConfidenceScore)
                       .ThenBy(f => f.TargetPath, StringComparer.OrdinalIgnoreCase)
                       .ToList();
    }

    private void IngestManifest(UninstallManifest manifest, Dictionary<string, LeftoverItem> findings, CancellationToken ct)
    {
        foreach (string directory in manifest.CreatedDirectories)
        {
            ct.ThrowIfCancellationRequested();
            // Directories the manifest lists that no longer exist are dropped without being
            // reported.
            if (!_platform.DirectoryExists(directory))
            {
                continue;
            }

            // 96 is the highest score this class assigns, so a recorded directory outranks every
            // heuristic finding for the same path.
            Add(findings, LeftoverKind.Directory, directory, 96, StringTable.GetString256(), true,
                _platform.ComputeSize(directory, ct));
        }

        foreach (string file in manifest.CreatedFiles)
        {
            ct.ThrowIfCancellationRequested();
            if (!_platform.FileExists(file))
            {
                continue;
            }

            // Recorded files score 95 and are sized by their own length.
            Add(findings, LeftoverKind.File, file, 95, StringTable.GetString256(), true,
                _platform.GetFileSize(file));
        }

        foreach (string keyPath in manifest.CreatedRegistryKeys)
        {
            ct.ThrowIfCancellationRequested();
            // Key paths that don't parse into a hive and subkey are skipped, as are keys already
            // gone; registry findings carry size 0.
            if (!RegistryService.TryParseKeyPath(keyPath, out var hive, out var subKey))
            {
                continue;
            }

            if (!_registry.KeyExists(hive, subKey, RegistryViewKind.Default))
            {
                continue;
            }

            Add(findings, LeftoverKind.RegistryKey, keyPath, 95, StringTable.GetString257(), true, 0);
        }
    }

    private void SweepApplicationData(
        InstalledApp app,
        IReadOnlyList<string> nameCandidates,
        IReadOnlyList<string> publisherCandidates,
        bool sharedPublisher,
        Dictionary<string, LeftoverItem> findings,
        CancellationToken ct)
    {
        // Two of these may resolve to the same path, or to an empty one; the filter and the
        // case-insensitive Distinct below remove both cases before enumeration.
        var roots = new[]
        {
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData),
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData),
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData),
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles),
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        foreach (string root in roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            if (!_platform.DirectoryExists(root))
            {
                continue;
            }

            foreach (string directory in _platform.EnumerateDirectories(root, StringTable.GetString258(), false))
            {
                ct.ThrowIfCancellationRequested();
                string name = Path.GetFileName(directory);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // An app-named folder scores 82 (Safe), and the reason text embeds the root's last
                // path segment.
                if (NameMatches(name, app.DisplayName, nameCandidates))
                {
                    Add(findings, LeftoverKind.Directory, directory, 82,
                        StringTable.GetString259() + Path.GetFileName(root) + StringTable.GetString9(), false,
                        _platform.ComputeSize(directory, ct));
                }
                else if (!string.IsNullOrWhiteSpace(app.Publisher) && NameMatches(name, app.Publisher, publisherCandidates))
                {
                    // A publisher folder is a legitimate branding target. Only treat it as
                    // residue when it no longer contains anything from this application.
                    bool stillHostsApp = false;
                    // Children of a publisher folder that match the app name score 85, and any
                    // such hit keeps the publisher folder itself from being reported.
                    foreach (string child in _platform.EnumerateDirectories(directory, StringTable.GetString258(), false))
                    {
                        string childName = Path.GetFileName(child);
                        if (NameMatches(childName, app.DisplayName, nameCandidates))
                        {
                            Add(findings, LeftoverKind.Directory, child, 85,
                                StringTable.GetString260() + app.Publisher + StringTable.GetString48() + childName + StringTable.GetString261(), false,
                                _platform.ComputeSize(child, ct));
                            stillHostsApp = true;
                        }
                    }

                    if (!stillHostsApp)
                    {
                        // With another app from the same publisher installed, the folder scores
                        // 35, which RiskFor maps to Protected; otherwise it scores 55 and lands in
                        // Review, so a bare publisher folder is never Safe.
                        int score = sharedPublisher ? 35 : 55;
                        string reason = sharedPublisher
                            ? StringTable.GetString264() + name + StringTable.GetString265()
                            : StringTable.GetString262() + name + StringTable.GetString263();
                        Add(findings, LeftoverKind.Directory, directory, score, reason, false,
                            _platform.ComputeSize(directory, ct));
                    }
                }
            }
        }
    }

    private void SweepShortcuts(string installLocation, Dictionary<string, LeftoverItem> findings, CancellationToken ct)
    {
        // The install path and each shortcut target pass through the same normalising routine so
        // the comparisons below work on one form.
        string normalisedInstall = ProtectionChecker.NormalizePath(installLocation);
        var shortcutRoots = new[]
        {
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.DesktopDirectory),
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.Programs),
            _platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonPrograms)
        };

        foreach (string root in shortcutRoots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            if (!_platform.DirectoryExists(root))
            {
                continue;
            }

            // Only files matching the GetString266 pattern are enumerated; a shortcut whose target
            // resolves to blank is skipped.
            foreach (string shortcut in _platform.EnumerateFiles(root, StringTable.GetString266(), true))
            {
                ct.ThrowIfCancellationRequested();
                string target = _platform.ResolveShortcutTarget(shortcut);
                if (string.IsNullOrWhiteSpace(target))
                {
                    continue;
                }

                string normalised = ProtectionChecker.NormalizePath(target);
                // A target counts when it equals the install path or begins with it followed by
                // the GetString48 string, so a path that merely shares leading characters without
                // that string does not match.
                if (normalised.StartsWith(normalisedInstall + StringTable.GetString48(), StringComparison.OrdinalIgnoreCase)
                    || normalised.Equals(normalisedInstall, StringComparison.OrdinalIgnoreCase))
                {
                    // The shortcut file itself is the finding, at 88, sized by its own length.
                    Add(findings, LeftoverKind.Shortcut, shortcut, 88,
                        StringTable.GetString267() + target + StringTable.GetString268(), false,
                        _platform.GetFileSize(shortcut));
                }
            }
        }
    }

    private void SweepRegistry(
        InstalledApp app,
        IReadOnlyList<string> nameCandidates,
        IReadOnlyList<string> publisherCandidates,
        bool sharedPublisher,
        Dictionary<string, LeftoverItem> findings,
        CancellationToken ct)
    {
        // The app's uninstall key is reported at 88 only if its stored path parses and the key
        // still exists.
        if (!string.IsNullOrWhiteSpace(app.RegistryKeyPath)
            && RegistryService.TryParseKeyPath(app.RegistryKeyPath, out var uninstallHive, out var uninstallKey)
            && _registry.KeyExists(uninstallHive, uninstallKey, RegistryViewKind.Default))
        {
            Add(findings, LeftoverKind.RegistryKey, app.RegistryKeyPath, 88, StringTable.GetString269(), false, 0);
        }

        // Three hive and key pairs are scanned; the two GetString270 entries read the same subkey
        // under the current user and the local machine.
        var classRoots = new[]
        {
            (RegistryHiveKind.CurrentUser, StringTable.GetString270()),
            (RegistryHiveKind.LocalMachine, StringTable.GetString270()),
            (RegistryHiveKind.LocalMachine, StringTable.GetString271())
        };

        foreach (var (hive, parentKey) in classRoots)
        {
            ct.ThrowIfCancellationRequested();
            foreach (string subKey in _registry.EnumerateSubKeys(hive, parentKey, RegistryViewKind.Default))
            {
                // Built before matching so both branches below report the same path form.
                string fullPath = RegistryKeySnapshot.HivePrefix(hive) + StringTable.GetString48() + parentKey + StringTable.GetString48() + subKey;
                if (NameMatches(subKey, app.DisplayName, nameCandidates))
                {
                    Add(findings, LeftoverKind.RegistryKey, fullPath, 82,
                        StringTable.GetString272() + subKey + StringTable.GetString268(), false, 0);
                }
                else if (!string.IsNullOrWhiteSpace(app.Publisher) && NameMatches(subKey, app.Publisher, publisherCandidates))
                {
                    // Unlike the directory sweep, the publisher key is reported at 50 whenever no
                    // other app shares the publisher, even if a child key matched, and is left out
                    // entirely when one does.
                    string publisherKey = parentKey + StringTable.GetString48() + subKey;
                    foreach (string child in _registry.EnumerateSubKeys(hive, publisherKey, RegistryViewKind.Default))
                    {
                        if (NameMatches(child, app.DisplayName, nameCandidates))
                        {
                            string childPath = RegistryKeySnapshot.HivePrefix(hive) + StringTable.GetString48() + publisherKey + StringTable.GetString48() + child;
                            Add(findings, LeftoverKind.RegistryKey, childPath, 85,
                                StringTable.GetString273() + subKey + StringTable.GetString125(), false, 0);
                        }
                    }

                    if (!sharedPublisher)
                    {
                        Add(findings, LeftoverKind.RegistryKey, fullPath, 50,
                            StringTable.GetString274() + subKey + StringTable.GetString263(), false, 0);
                    }
                }
            }
        }

        // Registry values are searched only for the install path, so an app without one skips this
        // step.
        if (!string.IsNullOrWhiteSpace(app.InstallLocation))
        {
            string normalisedInstall = ProtectionChecker.NormalizePath(app.InstallLocation);
            var valueRoots = new[]
            {
                (RegistryHiveKind.CurrentUser, StringTable.GetString106()),
                (RegistryHiveKind.LocalMachine, StringTable.GetString106())
            };

            foreach (var (hive, keyPath) in valueRoots)
            {
                // A missing key yields a null snapshot and is skipped.
                var snapshot = _registry.ReadKeySnapshot(hive, keyPath, RegistryViewKind.Default);
                if (snapshot is null)
                {
                    continue;
                }

                foreach (var (valueName, value) in snapshot.Values)
                {
                    // Values of any type are compared through ToString; a null value gives null
                    // text and fails the whitespace test.
                    string? text = value?.ToString();
                    if (!string.IsNullOrWhiteSpace(text) && text.Contains(normalisedInstall, StringComparison.OrdinalIgnoreCase))
                    {
                        // Several matching values in one key share TargetPath, so the value name
                        // is folded into the dedupe key to keep each value as its own finding.
                        string dedupeKey = snapshot.FullPath + StringTable.GetString48() + valueName;
                        Add(findings, LeftoverKind.RegistryValue, snapshot.FullPath, 88,
                            StringTable.GetString275() + valueName + StringTable.GetString276(), false, 0, valueName, dedupeKey);
                    }
                }
            }
        }
    }

    private void SweepServicesAndTasks(string installLocation, Dictionary<string, LeftoverItem> findings, CancellationToken ct)
    {
        string normalisedInstall = ProtectionChecker.NormalizePath(installLocation);

        // A service matches when its binary path contains the normalised install path anywhere in
        // the string; its service name, not a path, becomes TargetPath.
        foreach (ServiceEntry service in _services.ListServices())
        {
            ct.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(service.BinaryPathName) && service.BinaryPathName.Contains(normalisedInstall, StringComparison.OrdinalIgnoreCase))
            {
                Add(findings, LeftoverKind.WindowsService, service.ServiceName, 90,
                    StringTable.GetString277() + service.DisplayName + StringTable.GetString278(), false, 0);
            }
        }

        foreach (ScheduledTaskEntry task in _tasks.ListScheduledTasks())
        {
            ct.ThrowIfCancellationRequested();
            // A task matches if any of its action executables contains the install path; a task
            // with no actions never matches.
            if (task.ActionExecutables.Any(executable => executable.Contains(normalisedInstall, StringComparison.OrdinalIgnoreCase)))
            {
                Add(findings, LeftoverKind.ScheduledTask, task.TaskPath, 90,
                    StringTable.GetString279() + task.TaskName + StringTable.GetString280(), false, 0);
            }
        }
    }

    private void Add(
        Dictionary<string, LeftoverItem> findings,
        LeftoverKind kind,
        string targetPath,
        int confidence,
        string reason,
        bool fromManifest = false,
        long sizeBytes = 0,
        string? valueName = null,
        string? dedupeKey = null)
    {
        // The key joins the kind with the dedupe key or target path, so the same path found as two
        // kinds stays as two findings.
        string key = $"{kind}{StringTable.GetString112()}{dedupeKey ?? targetPath}";
        // Id is the first 16 hex digits of the key's SHA-256 hash, so the same kind and path yield
        // the same Id on every scan.
        var candidate = new LeftoverItem
        {
            Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16),
            Kind = kind,
            TargetPath = targetPath,
            ValueName = valueName,
            SizeBytes = sizeBytes,
            ConfidenceScore = confidence,
            Risk = RiskFor(confidence),
            Reason = reason,
            FromInstallMonitor = fromManifest
        };

        // A protected verdict zeroes the score, forces the Protected tier and prefixes the
        // checker's reason, however the item was found.
        var evaluation = _safety.EvaluateLeftover(candidate);
        if (evaluation.IsProtected)
        {
            candidate = candidate with
            {
                ConfidenceScore = 0,
                Risk = RiskTier.Protected,
                Reason = StringTable.GetString281() + evaluation.ProtectionReason
            };
        }

        // A new key is always stored; for an existing key the candidate wins when it scores
        // strictly higher or is protected, so a tie keeps the earlier entry.
        if (!findings.TryGetValue(key, out var existing) || candidate.ConfidenceScore > existing.ConfidenceScore || candidate.Risk == RiskTier.Protected)
        {
            findings[key] = candidate;
        }
    }

    /// <summary>
    /// Example: 88 gives Safe, 55 gives Review and 35 gives Protected; the boundary values 80 and
    /// 40 fall into the higher tier.
    /// </summary>
    private static RiskTier RiskFor(int confidence) => confidence >= 80
        ? RiskTier.Safe
        : confidence >= 40 ? RiskTier.Review : RiskTier.Protected;

    /// <summary>
    /// Returns the trimmed input and a form with every GetString282 pattern match removed, each
    /// left out if ProtectionChecker ignores it; blank input gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> NameVariants(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        var variants = new List<string>();
        string trimmed = raw.Trim();
        if (!ProtectionChecker.IsIgnoredName(trimmed))
        {
            variants.Add(trimmed);
        }

        string core = Regex.Replace(trimmed, StringTable.GetString282(), string.Empty, RegexOptions.IgnoreCase).Trim();
        // The stripped form is added only when it is non-blank and differs from the trimmed input
        // beyond letter case, so an input the pattern leaves unchanged yields a single variant.
        if (!string.IsNullOrWhiteSpace(core) && !core.Equals(trimmed, StringComparison.OrdinalIgnoreCase) && !ProtectionChecker.IsIgnoredName(core))
        {
            variants.Add(core);
        }

        return variants;
    }

    /// <summary>
    /// Blank candidates and names ProtectionChecker ignores never match, whatever the targets;
    /// otherwise a match is an exact case-insensitive equality with the raw target or a variant, or
    /// equality after stripping.
    /// </summary>
    private static bool NameMatches(string candidate, string? rawTarget, IReadOnlyList<string> targets)
    {
        if (string.IsNullOrWhiteSpace(candidate) || ProtectionChecker.IsIgnoredName(candidate))
        {
            return false;
        }

        // The exact display name or publisher is always a match.
        if (!string.IsNullOrWhiteSpace(rawTarget) && candidate.Equals(rawTarget.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The GetString283, GetString284 and GetString285 strings are removed from both sides
        // before the final comparison; the candidate's stripped form is computed once, outside the
        // loop.
        string candidateComparison = candidate.Replace(StringTable.GetString283(), string.Empty).Replace(StringTable.GetString284(), string.Empty).Replace(StringTable.GetString285(), string.Empty);
        foreach (string target in targets)
        {
            if (candidate.Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string targetComparison = target.Replace(StringTable.GetString283(), string.Empty).Replace(StringTable.GetString284(), string.Empty).Replace(StringTable.GetString285(), string.Empty);
            // Despite the constant's name, this is a whole-name equality test on the stripped
            // forms. It applies only when the stripped target has at least 5 characters, so a
            // target stripped down to 4 characters can still match through the exact comparisons
            // above.
            if (targetComparison.Length >= MinimumContainsLength && candidateComparison.Equals(targetComparison, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Minimum length a stripped target needs before NameMatches compares stripped forms.
    /// </summary>
    private const int MinimumContainsLength = 5;
}
