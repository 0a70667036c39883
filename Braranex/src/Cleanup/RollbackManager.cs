/*
 * Moves uninstall leftovers into a per-transaction quarantine folder, records how to undo the
 * move, and can replay that record to put things back. QuarantineLeftovers creates a transaction
 * directory under the quarantine root. It moves files and directories into its Backups folder,
 * exports registry keys into one .reg snapshot before deleting them, stops services, disables
 * scheduled tasks, and writes the transaction as JSON. RestoreTransaction, ListTransactions and
 * DeleteTransaction all find a transaction by the same root-plus-id directory and the JSON file
 * inside it, so QuarantineLeftovers must write a transaction before the others can see it.
 */
namespace Cleanup;

using System.Text;
using System.Text.Json;
using App.Strings;
using App.TaskScheduling;
using Braranex.Core.Abstractions;
using Braranex.Core.Models;
using Braranex.Core.Safety;

/// <summary>
/// Quarantine-first rollback store for leftovers removed during uninstall.
/// </summary>
public sealed class RollbackManager
{
    /// <summary>
    /// Used for every write of a transaction file so the JSON on disk is indented; reads use the
    /// serializer's default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IFileSystem fileSystem;
    private readonly IRegistryAccess registryService;
    private readonly IServiceCatalog serviceControl;
    private readonly IScheduledTaskCatalog taskControl;
    private readonly IOutputValidator systemRestoreService;
    private readonly ProtectionChecker safetyClassifier;
    /// <summary>
    /// Parent of every transaction directory; each transaction lives in a subfolder named by its
    /// id.
    /// </summary>
    private readonly string quarantineRoot;

    public RollbackManager(
        IFileSystem fileSystem,
        IRegistryAccess registryService,
        IServiceCatalog serviceControl,
        IScheduledTaskCatalog taskControl,
        IOutputValidator systemRestoreService,
        ProtectionChecker safetyClassifier,
        string? quarantineRoot = null)
    {
        this.fileSystem = fileSystem;
        this.registryService = registryService;
        this.serviceControl = serviceControl;
        this.taskControl = taskControl;
        this.systemRestoreService = systemRestoreService;
        this.safetyClassifier = safetyClassifier;
        // With no explicit root, transactions go under the local application data folder, then the
        // product's folder, then Quarantine.
        this.quarantineRoot = quarantineRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Branding.ProductName,
            "Quarantine");
    }

    // ─── Create rollback transaction ────────────────────────────────────────

    /// <summary>
    /// Quarantines the leftovers into a new rollback transaction, optionally
    /// attempting to create a restore point first.
    /// </summary>
    public RollbackTransaction QuarantineLeftovers(
        InstalledApp app,
        IEnumerable<LeftoverItem> leftovers,
        bool createRestorePoint = false,
        Action<string, Exception>? onFileLockedFallback = null)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The id is the UTC time to the second plus the first 8 hex digits of a new GUID (the "N"
        // format has no dashes), so ids sort by time and two batches started in the same second
        // still get different folders.
        string txId = $"{now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}";
        string txDir = Path.Combine(quarantineRoot, txId);
        string backupDir = Path.Combine(txDir, "Backups");
        // Backups sits inside the transaction directory; the registry snapshot and the transaction
        // JSON are written beside it later.
        fileSystem.CreateDirectory(backupDir, false);

        string? restorePointDesc = null;
        string? registryBackupFile = null;
        List<string> errors = [];
        List<QuarantinedEntry> quarantinedEntries = [];

        // 1. System Restore Point (best-effort)
        if (createRestorePoint)
        {
            string rpDesc = $"{Branding.ProductName} – before removing {app.DisplayName}";
            // The description is stored on the transaction only when TryValidate accepts it; a
            // failure never stops the batch, and only a non-blank error message is recorded.
            if (systemRestoreService.TryValidate(rpDesc, out string? rpError))
            {
                restorePointDesc = rpDesc;
            }
            else if (!string.IsNullOrWhiteSpace(rpError))
            {
                errors.Add($"Restore point: {rpError}");
            }
        }

        // 2. Classify, quarantine, and capture rollback data for each leftover
        StringBuilder regBuilder = new();
        bool hasRegEntries = false;
        // Numbers backup names; it advances only when a file or directory is about to be moved,
        // not for skipped, missing or registry items.
        int index = 0;

        foreach (LeftoverItem leftover in leftovers)
        {
            // Protected targets are never quarantined.
            SafetyEvaluation safetyEval = safetyClassifier.EvaluateLeftover(leftover);
            // Either the leftover's own tier or the classifier can mark it protected; such items
            // go to the error list and get no entry, so nothing is done to them and nothing is
            // rolled back.
            if (leftover.Risk == RiskTier.Protected || safetyEval.IsProtected)
            {
                errors.Add($"Skipped quarantine for protected target '{leftover.TargetPath}': {safetyEval.ProtectionReason}");
                continue;
            }

            // Each leftover has its own try block, so a failure on one is logged in errors and the
            // loop goes on with the next.
            try
            {
                switch (leftover.Kind)
                {
                    case LeftoverKind.File or LeftoverKind.Shortcut:
                        // A file that is already gone is skipped with no entry and no error.
                        if (fileSystem.FileExists(leftover.TargetPath))
                        {
                            // The index prefix keeps names unique inside Backups: two leftovers
                            // both named app.log become 0-app.log and 1-app.log.
                            string backupDest = Path.Combine(backupDir, $"{index++}-{Path.GetFileName(leftover.TargetPath)}");
                            try
                            {
                                fileSystem.MoveFile(leftover.TargetPath, backupDest);
                                quarantinedEntries.Add(new QuarantinedEntry
                                {
                                    Kind = leftover.Kind,
                                    OriginalPath = leftover.TargetPath,
                                    QuarantinedPath = backupDest,
                                    SizeBytes = leftover.SizeBytes
                                });
                            }
                            catch (IOException exception) when (onFileLockedFallback is not null)
                            {
                                // This catch applies only when a callback was given; without one,
                                // an IOException falls through to the outer catch and is logged as
                                // an error with no entry.
                                onFileLockedFallback(leftover.TargetPath, exception);
                                // The locked file stays where it is, so the entry has no
                                // QuarantinedPath; RestoreTransaction passes over it, and its flag
                                // turns the transaction status into reboot required.
                                quarantinedEntries.Add(new QuarantinedEntry
                                {
                                    Kind = leftover.Kind,
                                    OriginalPath = leftover.TargetPath,
                                    QueuedForRebootDeletion = true,
                                    SizeBytes = leftover.SizeBytes
                                });
                            }
                        }

                        break;

                    case LeftoverKind.Directory:
                        if (fileSystem.DirectoryExists(leftover.TargetPath))
                        {
                            // Directories share the counter and naming scheme used for files.
                            string backupDest = Path.Combine(backupDir, $"{index++}-{Path.GetFileName(leftover.TargetPath)}");
                            try
                            {
                                fileSystem.MoveDirectory(leftover.TargetPath, backupDest);
                                quarantinedEntries.Add(new QuarantinedEntry
                                {
                                    Kind = leftover.Kind,
                                    OriginalPath = leftover.TargetPath,
                                    QuarantinedPath = backupDest,
                                    SizeBytes = leftover.SizeBytes
                                });
                            }
                            catch (IOException exception) when (onFileLockedFallback is not null)
                            {
                                onFileLockedFallback(leftover.TargetPath, exception);
                                quarantinedEntries.Add(new QuarantinedEntry
                                {
                                    Kind = leftover.Kind,
                                    OriginalPath = leftover.TargetPath,
                                    QueuedForRebootDeletion = true,
                                    SizeBytes = leftover.SizeBytes
                                });
                            }
                        }

                        break;

                    case LeftoverKind.RegistryKey or LeftoverKind.ShellExtension:
                        // Capture registry snapshot before deleting the key.
                        if (RegistryService.TryParseKeyPath(leftover.TargetPath, out RegistryHiveKind regHive, out string regKey) &&
                            registryService.KeyExists(regHive, regKey, RegistryViewKind.Default))
                        {
                            // The key is exported before it is deleted, so the snapshot holds its
                            // state at the moment of removal.
                            string? currentRegValue = registryService.ExportKey(regHive, regKey, RegistryViewKind.Default);
                            if (!string.IsNullOrWhiteSpace(currentRegValue))
                            {
                                if (!hasRegEntries)
                                {
                                    // First key - include full format
                                    regBuilder.AppendLine(currentRegValue);
                                    hasRegEntries = true;
                                }
                                else
                                {
                                    // Subsequent keys - skip the header line
                                    IEnumerable<string> cleanValue = currentRegValue.Split('\n').Skip(1);
                                    regBuilder.AppendLine(string.Join('\n', cleanValue));
                                }
                            }
                            // The key is deleted even when the export came back blank, in which
                            // case the snapshot has nothing for it.
                            registryService.DeleteKey(regHive, regKey, RegistryViewKind.Default);
                            // Registry entries get no QuarantinedPath; their undo lives only in
                            // the .reg snapshot.
                            quarantinedEntries.Add(new QuarantinedEntry
                            {
                                Kind = leftover.Kind,
                                OriginalPath = leftover.TargetPath
                            });
                        }

                        break;

                    case LeftoverKind.RegistryValue:
                        // A blank value name skips the leftover entirely, with no entry and no
                        // error.
                        if (!string.IsNullOrWhiteSpace(leftover.ValueName) &&
                            RegistryService.TryParseKeyPath(leftover.TargetPath, out RegistryHiveKind valHive, out string valKey) &&
                            registryService.KeyExists(valHive, valKey, RegistryViewKind.Default))
                        {
                            // For a single value the whole parent key is exported, so importing
                            // the snapshot brings back the value along with the rest of the key as
                            // it was.
                            string? currentRegValue = registryService.ExportKey(valHive, valKey, RegistryViewKind.Default);
                            if (!string.IsNullOrWhiteSpace(currentRegValue))
                            {
                                // Same header rule as for keys, written as one expression.
                                regBuilder.AppendLine(hasRegEntries ? string.Join('\n', currentRegValue.Split('\n').Skip(1)) : currentRegValue);
                                hasRegEntries = true;
                            }
                            registryService.DeleteValue(valHive, valKey, leftover.ValueName, RegistryViewKind.Default);
                            // The original path joins key path and value name with an arrow so the
                            // entry names the value, not just the key.
                            quarantinedEntries.Add(new QuarantinedEntry
                            {
                                Kind = leftover.Kind,
                                OriginalPath = leftover.TargetPath + "->" + leftover.ValueName
                            });
                        }

                        break;

                    case LeftoverKind.WindowsService:
                        // Services are only stopped here, and the entry records just the name that
                        // was passed in.
                        serviceControl.StopService(leftover.TargetPath);
                        quarantinedEntries.Add(new QuarantinedEntry
                        {
                            Kind = leftover.Kind,
                            OriginalPath = leftover.TargetPath
                        });
                        break;

                    case LeftoverKind.ScheduledTask:
                        // Scheduled tasks are disabled rather than deleted.
                        taskControl.DisableScheduledTask(leftover.TargetPath);
                        quarantinedEntries.Add(new QuarantinedEntry
                        {
                            Kind = leftover.Kind,
                            OriginalPath = leftover.TargetPath
                        });
                        break;
                }
            }
            catch (Exception exception)
            {
                // Any exception from moving, exporting, deleting, stopping or disabling ends up
                // here as the target path plus the message.
                errors.Add($"{leftover.TargetPath}: {exception.Message}");
            }
        }

        // 3. Persist the collected registry backup snapshot
        if (hasRegEntries)
        {
            registryBackupFile = Path.Combine(txDir, "registry-backup.reg");
            // The snapshot file is written only when at least one export returned text; otherwise
            // RegistryBackupFile stays null.
            fileSystem.WriteText(registryBackupFile, regBuilder.ToString());
        }

        bool hasQueuedFiles = quarantinedEntries.Any(item => item.QueuedForRebootDeletion);

        // Status is CompletedRebootRequired as soon as one entry is queued for reboot deletion,
        // else Completed; errors do not change it.
        RollbackTransaction transaction = new()
        {
            TransactionId = txId,
            AppId = app.Id,
            AppName = app.DisplayName,
            Status = hasQueuedFiles ? TransactionStatus.CompletedRebootRequired : TransactionStatus.Completed,
            RestorePointDescription = restorePointDesc,
            RegistryBackupFile = registryBackupFile,
            QuarantineDirectory = txDir,
            Entries = quarantinedEntries,
            Errors = errors
        };

        // RestoreTransaction and ListTransactions read this JSON file, so the transaction can only
        // be found once this write succeeds.
        fileSystem.WriteText(
            Path.Combine(txDir, Branding.TransactionFileName),
            JsonSerializer.Serialize(transaction, JsonOptions));

        return transaction;
    }

    // ─── Restore / Rollback ───────────────────────────────────────────────

    public RollbackTransaction RestoreTransaction(string transactionId)
    {
        // The path is rebuilt the same way QuarantineLeftovers laid it out: root, then id, then
        // the transaction file name.
        string txFilePath = Path.Combine(Path.Combine(quarantineRoot, transactionId), Branding.TransactionFileName);
        if (!fileSystem.FileExists(txFilePath))
        {
            throw new FileNotFoundException($"Rollback transaction '{transactionId}' not found.", txFilePath);
        }

        string json = fileSystem.ReadText(txFilePath);
        // A file whose content is JSON null throws here; malformed JSON throws from the serializer
        // itself.
        RollbackTransaction transaction = JsonSerializer.Deserialize<RollbackTransaction>(json)
            ?? throw new InvalidOperationException("Transaction file is corrupted");

        // Copying keeps the errors from the quarantine run and appends restore failures after
        // them.
        List<string> errors = [.. transaction.Errors];

        // 1. Restore registry state first
        if (!string.IsNullOrWhiteSpace(transaction.RegistryBackupFile) &&
            fileSystem.FileExists(transaction.RegistryBackupFile))
        {
            try
            {
                // Registry goes back before files; an import failure is logged and file
                // restoration still runs.
                registryService.ImportRegFile(transaction.RegistryBackupFile);
            }
            catch (Exception exception)
            {
                errors.Add($"Registry restore failure: {exception.Message}");
            }
        }

        // 2. Reverse filesystem files/folders
        foreach (QuarantinedEntry entry in transaction.Entries)
        {
            // Only moved files and directories have a QuarantinedPath; registry, service, task and
            // reboot-queued entries are passed over here.
            if (!string.IsNullOrWhiteSpace(entry.QuarantinedPath))
            {
                try
                {
                    if (entry.Kind == LeftoverKind.File || entry.Kind == LeftoverKind.Shortcut)
                    {
                        // A backup that no longer exists is skipped without an error.
                        if (fileSystem.FileExists(entry.QuarantinedPath))
                        {
                            fileSystem.MoveFile(entry.QuarantinedPath, entry.OriginalPath);
                        }
                    }
                    else if (entry.Kind == LeftoverKind.Directory && fileSystem.DirectoryExists(entry.QuarantinedPath))
                    {
                        fileSystem.MoveDirectory(entry.QuarantinedPath, entry.OriginalPath);
                    }
                }
                catch (Exception exception)
                {
                    errors.Add($"Restore action failed for {entry.OriginalPath}: {exception.Message}");
                }
            }
        }

        // Status becomes Restored even when some steps failed; the failures are listed in Errors.
        RollbackTransaction restoredTransaction = transaction with
        {
            Status = TransactionStatus.Restored,
            Errors = errors
        };

        // Write updated file
        fileSystem.WriteText(txFilePath, JsonSerializer.Serialize(restoredTransaction, JsonOptions));
        // The transaction file now holds this Restored copy, so running the restore again reads it
        // and adds to its errors.
        return restoredTransaction;
    }

    // ─── Listing and cleanup ───────────────────────────────────────────────

    public IReadOnlyList<RollbackTransaction> ListTransactions()
    {
        List<RollbackTransaction> transactions = [];
        // A missing root means nothing was ever quarantined, so an empty list is returned.
        if (!fileSystem.DirectoryExists(quarantineRoot))
        {
            return transactions;
        }

        // Each subdirectory matching the string-table pattern is treated as a possible
        // transaction; folders without a transaction file are ignored.
        foreach (string subDir in fileSystem.EnumerateDirectories(quarantineRoot, StringTable.GetString258(), false))
        {
            string txFile = Path.Combine(subDir, Branding.TransactionFileName);
            if (fileSystem.FileExists(txFile))
            {
                try
                {
                    // Unreadable or malformed files are swallowed by the catch below, so one bad
                    // transaction never hides the rest.
                    string json = fileSystem.ReadText(txFile);
                    RollbackTransaction? tx = JsonSerializer.Deserialize<RollbackTransaction>(json);
                    if (tx is not null)
                    {
                        transactions.Add(tx);
                    }
                }
                catch
                {
                    // skipping malformed tx files
                }
            }
        }

        // Newest first by CreatedAtUtc.
        return transactions
            .OrderByDescending(tx => tx.CreatedAtUtc)
            .ToList();
    }

    public void DeleteTransaction(string transactionId)
    {
        string txDir = Path.Combine(quarantineRoot, transactionId);
        if (fileSystem.DirectoryExists(txDir))
        {
            // This removes the backups together with the record, so RestoreTransaction for this id
            // then throws FileNotFoundException; an unknown id does nothing.
            fileSystem.DeleteDirectory(txDir);
        }
    }
}
