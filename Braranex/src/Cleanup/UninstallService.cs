/*
 * Runs a serial uninstall of selected programs and reports one outcome per program. For each app,
 * UninstallBatchAsync runs the native uninstaller, looks up the stored manifest by display name,
 * and scans for leftovers against the full installed list. When enabled, it moves Safe-tier
 * leftovers through the rollback manager, with the file unlocker as the callback for paths it
 * hands back. Progress reports carry a 1-based item index and a stage text. UninstallApp skips the
 * native uninstaller and only scans and quarantines Safe leftovers, synchronously.
 */
using Braranex.Core.Installers;
using Braranex.Core.Models;
using Braranex.Core.Queue;
using Braranex.Core.Unlocker;

namespace Cleanup;

public sealed class UninstallService
{
    private readonly AppUninstaller _appUninstaller;
    private readonly LeftoverScanner _leftoverScanner;
    private readonly RollbackManager _rollbackManager;
    private readonly IFileUnlocker _fileUnlocker;
    private readonly IOutputValidator _outputValidator;
    private readonly ManifestStore _manifestStore;

    public UninstallService(
        AppUninstaller appUninstaller,
        LeftoverScanner leftoverScanner,
        RollbackManager rollbackManager,
        IFileUnlocker fileUnlocker,
        IOutputValidator outputValidator,
        ManifestStore manifestStore)
    {
        _appUninstaller = appUninstaller;
        _leftoverScanner = leftoverScanner;
        _rollbackManager = rollbackManager;
        _fileUnlocker = fileUnlocker;
        _outputValidator = outputValidator;
        _manifestStore = manifestStore;
    }

    /// <summary>
    /// Executes a serial uninstall queue for a sequential selection of programs.
    /// </summary>
    public async Task<IReadOnlyList<AppUninstallOutcome>> UninstallBatchAsync(
        IReadOnlyList<InstalledApp> appsToUninstall,
        IReadOnlyList<InstalledApp> allInstalledApps,
        UninstallQueueOptions options,
        IProgress<QueueProgressUpdate>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Returning before the restore-point step means an empty selection reports no progress and
        // calls no collaborator.
        var outcomes = new List<AppUninstallOutcome>(appsToUninstall.Count);

        if (appsToUninstall.Count == 0)
        {
            return outcomes;
        }

        // 1. Create a global safety restore point representing the batch (best-effort, limited to 10 seconds)
        if (options.CreateRestorePointBeforeBatch)
        {
            // Index 0 marks this pre-queue stage, because items report from 1.
            progress?.Report(new QueueProgressUpdate(0, appsToUninstall.Count, appsToUninstall[0].DisplayName, "Creating batch restore point..."));
            // With one app named Foo this gives "Braranex queue: Uninstall Foo". With three apps
            // it gives "Braranex queue: Batch uninstall (3 apps)".
            var description = appsToUninstall.Count == 1 
                ? $"Braranex queue: Uninstall {appsToUninstall[0].DisplayName}" 
                : $"Braranex queue: Batch uninstall ({appsToUninstall.Count} apps)";
            
            try
            {
                // Wait returns after 10 seconds even if TryValidate is still running, and the
                // queue starts anyway. A cancellation during the wait is swallowed by the catch
                // and is then thrown by the check at the top of the first iteration.
                Task.Run(() => _outputValidator.TryValidate(description, out _), cancellationToken)
                    .Wait(TimeSpan.FromSeconds(10), cancellationToken);
            }
            catch
            {
                // Best-effort: ignore failure
            }
        }

        // 2. Loop over target applications and run serially
        for (var i = 0; i < appsToUninstall.Count; i++)
        {
            // Cancellation is checked only between apps. Once an app has started, stopping it
            // mid-way depends on the calls below observing the token.
            cancellationToken.ThrowIfCancellationRequested();
            var app = appsToUninstall[i];
            var itemRequiresReboot = false;
            var itemErrors = new List<string>();

            // For the second of three apps this reports 2 of 3.
            progress?.Report(new QueueProgressUpdate(i + 1, appsToUninstall.Count, app.DisplayName, "Uninstalling"));

            // Phase A: Execute native uninstaller
            var runResult = await _appUninstaller.UninstallAsync(
                app,
                options.SilentMode,
                null,
                cancellationToken);

            progress?.Report(new QueueProgressUpdate(i + 1, appsToUninstall.Count, app.DisplayName, "Scanning Leftovers"));

            // Phase B: Capture manifest and scan for leftovers
            var manifest = _manifestStore.Find(app.DisplayName);
            // The scan runs even after a failed native run, so LeftoversFound is reported for
            // every app.
            var leftovers = _leftoverScanner.FindLeftovers(app, allInstalledApps, manifest, cancellationToken);

            // Detect if native installer requested reboot (MSI code 1641, 3010)
            if (runResult.ExitCode == 1641 || runResult.ExitCode == 3010)
            {
                itemRequiresReboot = true;
            }

            // Phase C: Auto-clean Safe tier leftovers if requested
            var leftoversCleaned = 0;
            string? transId = null;

            if (options.AutoCleanSafeLeftovers && runResult.Succeeded)
            {
                // Only the Safe tier is cleaned automatically, and only once the native uninstaller
                // succeeded, since after a failed or aborted run the program is still installed;
                // other tiers are counted in LeftoversCount but left in place.
                var safeLeftovers = leftovers.Where(l => l.Risk == RiskTier.Safe).ToList();
                if (safeLeftovers.Count > 0)
                {
                    progress?.Report(new QueueProgressUpdate(i + 1, appsToUninstall.Count, app.DisplayName, $"Cleaning {safeLeftovers.Count} leftovers..."));

                    var rollbackTransaction = _rollbackManager.QuarantineLeftovers(
                        app,
                        safeLeftovers,
                        false, // Restore point already created globally if needed
                        (path, ex) =>
                        {
                            // The lambda writes to this iteration's itemRequiresReboot and
                            // itemErrors through closure capture. The option flags decide whether
                            // locking processes are ended and whether deletion is deferred to the
                            // next reboot.
                            var unlockRes = _fileUnlocker.UnlockAndDelete(
                                path,
                                options.TerminateLockingProcesses,
                                options.QueueRebootDeletionOnLock);
                            if (unlockRes.QueuedForReboot)
                            {
                                itemRequiresReboot = true;
                            }
                            // A path is recorded as an error only when it was neither deleted now
                            // nor queued for reboot and the unlocker supplied a message. For
                            // example, DeletedImmediately false, QueuedForReboot false and Error
                            // "denied" adds "denied".
                            if (!unlockRes.DeletedImmediately && !unlockRes.QueuedForReboot && unlockRes.Error != null)
                            {
                                itemErrors.Add(unlockRes.Error);
                            }
                        });

                    // Stays null when auto-clean is off, the native uninstaller failed or no Safe
                    // leftovers exist, so the outcome then has no rollback transaction.
                    transId = rollbackTransaction.TransactionId;
                    // The cleaned count is the number of transaction entries, which may be lower
                    // than the Safe leftover count.
                    leftoversCleaned = rollbackTransaction.Entries.Count;
                    if (rollbackTransaction.Status == TransactionStatus.CompletedRebootRequired)
                    {
                        itemRequiresReboot = true;
                    }
                    // Transaction errors follow any unlocker errors gathered by the callback, and
                    // both end up in Warnings.
                    itemErrors.AddRange(rollbackTransaction.Errors);
                }
            }

            // Record outcome per app
            outcomes.Add(new AppUninstallOutcome(
                AppId: app.Id,
                AppName: app.DisplayName,
                NativeUninstallSucceeded: runResult.Succeeded,
                NativeMessage: runResult.Message,
                LeftoversFound: leftovers.Count,
                LeftoversCleaned: leftoversCleaned,
                RebootRequired: itemRequiresReboot,
                TransactionId: transId,
                Warnings: itemErrors));
        }

        return outcomes;
    }

    /// <summary>
    /// Synchronous and not cancellable, because the scan gets the default token. No native
    /// uninstaller runs here; only Safe leftovers are quarantined, optionally behind a restore
    /// point.
    /// </summary>
    public AppUninstallOutcome UninstallApp(
        InstalledApp app,
        IReadOnlyList<InstalledApp> allInstalledApps,
        bool terminateLockingProcesses = true,
        bool createRestorePoint = true)
    {
        var manifest = _manifestStore.Find(app.DisplayName);
        var leftovers = _leftoverScanner.FindLeftovers(app, allInstalledApps, manifest, default);
        var safeLeftovers = leftovers.Where(l => l.Risk == RiskTier.Safe).ToList();
        var itemErrors = new List<string>();
        var itemRequiresReboot = false;

        var rollbackTransaction = _rollbackManager.QuarantineLeftovers(
            app,
            safeLeftovers,
            createRestorePoint,
            (path, ex) =>
            {
                var unlockRes = _fileUnlocker.UnlockAndDelete(
                    path,
                    terminateLockingProcesses,
                    true);
                if (unlockRes.QueuedForReboot)
                {
                    itemRequiresReboot = true;
                }
                if (!unlockRes.DeletedImmediately && !unlockRes.QueuedForReboot && unlockRes.Error != null)
                {
                    itemErrors.Add(unlockRes.Error);
                }
            });

        if (rollbackTransaction.Status == TransactionStatus.CompletedRebootRequired)
        {
            itemRequiresReboot = true;
        }
        itemErrors.AddRange(rollbackTransaction.Errors);

        // No native run happens on this path, so the native fields are fixed values and the
        // transaction ID is always taken from the quarantine.
        return new AppUninstallOutcome(
            AppId: app.Id,
            AppName: app.DisplayName,
            NativeUninstallSucceeded: true,
            NativeMessage: string.Empty,
            LeftoversFound: leftovers.Count,
            LeftoversCleaned: rollbackTransaction.Entries.Count,
            RebootRequired: itemRequiresReboot,
            TransactionId: rollbackTransaction.TransactionId,
            Warnings: itemErrors);
    }
}
