namespace Braranex.Core.Unlocker;

/// <summary>
/// Neither flag is set when the path stays in place; Error then says why.
/// </summary>
public sealed record UnlockResult(bool DeletedImmediately, bool QueuedForReboot, string? Error);

public interface IFileUnlocker
{
    /// <summary>
    /// Deletes a file or a folder, ending the processes that hold it when allowed, and queues it
    /// for deletion at the next reboot when it still cannot go and the fallback is allowed.
    /// </summary>
    UnlockResult UnlockAndDelete(string path, bool terminateLockingProcesses, bool scheduleRebootFallback);
}
