using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Braranex.Core.Unlocker;

/// <summary>
/// Finds the processes holding a path through the Windows Restart Manager and queues what stays
/// locked with MoveFileEx; both exist on Windows only, elsewhere a failed delete is reported.
/// </summary>
public sealed class FileUnlocker : IFileUnlocker
{
    /// <summary>
    /// RmGetList returns this when the array is missing or too small, together with the number of
    /// entries needed.
    /// </summary>
    private const int ErrorMoreData = 234;
    /// <summary>
    /// With a null new name, MoveFileEx deletes the entry at the next restart instead of moving it.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 0x4;

    public UnlockResult UnlockAndDelete(string path, bool terminateLockingProcesses, bool scheduleRebootFallback)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return new UnlockResult(false, false, $"'{path}' does not exist.");
        }

        // A plain delete is tried first; processes are ended only when it fails and the caller
        // allows it.
        string? error = TryDelete(path);
        if (error is not null && terminateLockingProcesses && OperatingSystem.IsWindows())
        {
            foreach (var process in FindLockingProcesses(path))
            {
                using (process)
                {
                    try
                    {
                        // Ending the whole tree also ends child processes that may hold the path.
                        // The wait is capped at five seconds, after which the next process is
                        // handled.
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(5000);
                    }
                    catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        // Gone already, or not ours to end.
                    }
                }
            }

            error = TryDelete(path);
        }

        if (error is null)
        {
            return new UnlockResult(true, false, null);
        }

        // The reboot fallback counts only when every entry was queued; otherwise the error from
        // the last delete is returned.
        return scheduleRebootFallback && OperatingSystem.IsWindows() && QueueForReboot(path)
            ? new UnlockResult(false, true, null)
            : new UnlockResult(false, false, error);
    }

    private static string? TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Read-only files would stop the recursive delete.
                foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }

                Directory.Delete(path, recursive: true);
            }
            else
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }

            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return exception.Message;
        }
    }

    private static List<Process> FindLockingProcesses(string path)
    {
        string[] files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : [path];
        var processes = new List<Process>();
        // An empty folder has nothing to register, so no process is looked up.
        if (files.Length == 0 || RmStartSession(out uint session, 0, new StringBuilder(64)) != 0)
        {
            return processes;
        }

        try
        {
            uint count = 0;
            uint rebootReasons = 0;
            // The first RmGetList passes no array and only asks for the size; success here means
            // no process holds the files.
            if (RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null) != 0
                || RmGetList(session, out uint needed, ref count, null, ref rebootReasons) != ErrorMoreData)
            {
                return processes;
            }

            var infos = new RmProcessInfo[needed];
            // If more processes appear between the two calls, this call fails and the list stays
            // empty.
            count = needed;
            if (RmGetList(session, out _, ref count, infos, ref rebootReasons) == 0)
            {
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        processes.Add(Process.GetProcessById(infos[i].Process.ProcessId));
                    }
                    catch (ArgumentException)
                    {
                        // Exited since the list was taken.
                    }
                }
            }
        }
        finally
        {
            RmEndSession(session);
        }

        return processes;
    }

    /// <summary>
    /// A folder is removed at reboot only once it is empty, so its files are queued first and the
    /// deepest folders before their parents.
    /// </summary>
    private static bool QueueForReboot(string path)
    {
        IEnumerable<string> entries = Directory.Exists(path)
            ? Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                .Concat(Directory.GetDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(directory => directory.Length))
                .Append(path)
            : [path];
        // Count rather than All, so every entry is attempted even after one fails.
        return entries.Count(entry => !MoveFileEx(entry, null, MoveFileDelayUntilReboot)) == 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RmUniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    /// <summary>
    /// Field order and fixed string sizes must match the native RM_PROCESS_INFO layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint sessionHandle, uint fileCount, string[] fileNames, uint applicationCount, RmUniqueProcess[]? applications, uint serviceCount, string[]? serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint sessionHandle, out uint processInfoNeeded, ref uint processInfoCount, [In, Out] RmProcessInfo[]? affectedApps, ref uint rebootReasons);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);
}
