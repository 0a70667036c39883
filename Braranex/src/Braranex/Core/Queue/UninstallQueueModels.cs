/*
 * Records for the uninstall queue: batch options whose switches all default to true, and each
 * app's result of native uninstall plus leftover cleanup.
 */
namespace Braranex.Core.Queue;

public sealed record UninstallQueueOptions(
    bool SilentMode = true,
    bool CreateRestorePointBeforeBatch = true,
    bool AutoCleanSafeLeftovers = true,
    bool TerminateLockingProcesses = true,
    bool QueueRebootDeletionOnLock = true);

public sealed record AppUninstallOutcome(
    string AppId,
    string AppName,
    bool NativeUninstallSucceeded,
    string NativeMessage,
    int LeftoversFound,
    int LeftoversCleaned,
    bool RebootRequired,
    string? TransactionId,
    IReadOnlyList<string> Warnings);
