/*
 * Records what an installer adds to the machine so it can be undone later. Uninstall registry
 * entries, services and scheduled tasks are snapshotted before and after the installer runs. When
 * the process is elevated, a kernel trace runs on a worker thread at the same time and fills three
 * concurrent sets with the files, directories and registry keys created by the installer's process
 * tree; the waiting method reads these sets afterwards. Once the installer and its traced children
 * finish, the trace is stopped and the second snapshot is taken. The two snapshots and the traced
 * sets are then merged into a manifest, which is saved and returned.
 */
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Win32;
using Braranex.Core.Abstractions;
using Braranex.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cleanup
{
    public sealed class UninstallRecorder
    {
        /// <summary>
        /// Used to enumerate uninstall subkeys and to read the DisplayName and Publisher values of
        /// new ones.
        /// </summary>
        private readonly IRegistryAccess _registry;
        /// <summary>
        /// Passed to BuildManifest so traced paths that no longer exist are dropped.
        /// </summary>
        private readonly IFileSystem _fileSystem;
        private readonly IServiceCatalog _services;
        private readonly IScheduledTaskCatalog _scheduledTasks;
        /// <summary>
        /// Receives every manifest that RunInstallerAsync builds.
        /// </summary>
        private readonly ManifestStore _manifestStore;

        public UninstallRecorder(IRegistryAccess registry, IFileSystem fileSystem, IServiceCatalog services, IScheduledTaskCatalog scheduledTasks, ManifestStore manifestStore)
        {
            _registry = registry;
            _fileSystem = fileSystem;
            _services = services;
            _scheduledTasks = scheduledTasks;
            _manifestStore = manifestStore;
        }

        /// <summary>
        /// Each set compares case-insensitively. Uninstall keys are encoded as
        /// "prefix|view|root\subkey" so that BuildManifest and RunInstallerAsync can split them on
        /// the first two '|' and recover the hive, view and path.
        /// </summary>
        public Braranex.Core.Monitor.InstallSnapshot TakeSnapshot()
        {
            var uninstallKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (hive, view) in new[]
            {
                (RegistryHiveKind.LocalMachine, RegistryViewKind.Registry64),
                (RegistryHiveKind.LocalMachine, RegistryViewKind.Registry32),
                (RegistryHiveKind.CurrentUser, RegistryViewKind.Default)
            })
            {
                foreach (var subKey in _registry.EnumerateSubKeys(hive, Constants.UninstallRegistryRoot, view))
                {
                    // The view is part of the string, so a subkey name seen under both
                    // LocalMachine views gives two entries. BuildManifest drops the view and
                    // merges them into one path.
                    uninstallKeys.Add($"{RegistryKeySnapshot.HivePrefix(hive)}|{view}|{Constants.UninstallRegistryRoot}\\{subKey}");
                }
            }
            // Only names and task paths are kept; entries that differ only in case collapse into
            // one.
            var serviceNames = _services.ListServices().Select(entry => entry.ServiceName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var taskPaths = _scheduledTasks.ListScheduledTasks().Select(entry => entry.TaskPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return new Braranex.Core.Monitor.InstallSnapshot(uninstallKeys, serviceNames, taskPaths);
        }

        /// <summary>
        /// Builds a manifest from the snapshot diff plus the traced paths. Only additions are
        /// recorded; keys removed during install are ignored, and so are traced keys the before
        /// snapshot shows to have existed already. Paths under the temp folder are
        /// dropped, and when a file system is given, traced paths that no longer exist are dropped,
        /// which removes files the installer created and deleted again.
        /// </summary>
        public static UninstallManifest BuildManifest(
            Braranex.Core.Monitor.InstallSnapshot before,
            Braranex.Core.Monitor.InstallSnapshot after,
            string appName,
            string? publisher,
            string installerPath,
            IEnumerable<string>? etwCreatedFiles = null,
            IEnumerable<string>? etwCreatedDirectories = null,
            IEnumerable<string>? etwCreatedRegistryKeys = null,
            IFileSystem? fileSystem = null)
        {
            var registryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var newKey in after.UninstallRegistryKeys.Except(before.UninstallRegistryKeys, StringComparer.OrdinalIgnoreCase))
            {
                // A split count of 3 keeps any further '|' inside the path part. Entries without
                // three parts are skipped. For example, "P|Registry32|R\Foo" becomes "P\R\Foo".
                var parts = newKey.Split('|', 3);
                if (parts.Length == 3)
                {
                    registryKeys.Add($"{parts[0]}\\{parts[2]}");
                }
            }

            if (etwCreatedRegistryKeys != null)
            {
                // A traced key that the before snapshot holds, or that lies above one of its keys,
                // existed before the install and was only opened by a create call.
                var existingKeys = before.UninstallRegistryKeys.Select(key => key.Split('|', 3)).Where(parts => parts.Length == 3).Select(parts => $"{parts[0]}\\{parts[2]}\\").ToList();
                foreach (var keyPath in etwCreatedRegistryKeys)
                {
                    if (!string.IsNullOrWhiteSpace(keyPath))
                    {
                        // The test matches the traced key itself or any of its ancestors, because
                        // existing keys end with "\" and the traced key gets "\" appended. For
                        // example, traced "P\Software" skips when "P\Software\...\Foo\" exists. A
                        // match happens only when both sides spell the hive the same way.
                        var expandedKey = ProtectionChecker.ExpandPathAlias(keyPath);
                        if (!existingKeys.Any(existingKey => existingKey.StartsWith(expandedKey + "\\", StringComparison.OrdinalIgnoreCase)))
                        {
                            registryKeys.Add(expandedKey);
                        }
                    }
                }
            }

            // Only new services and tasks are kept, sorted so the manifest has a stable order.
            var services = after.ServiceNames.Except(before.ServiceNames, StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            var tasks = after.ScheduledTaskPaths.Except(before.ScheduledTaskPaths, StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();

            // The temp path ends with a separator; one is added to each path before the prefix
            // test, so the temp folder itself matches and a sibling that merely starts with its
            // name does not.
            var tempPath = Path.GetTempPath();
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (etwCreatedFiles != null)
            {
                foreach (var rawFile in etwCreatedFiles)
                {
                    if (!string.IsNullOrWhiteSpace(rawFile))
                    {
                        // The normalized form is what is tested against the temp folder, checked
                        // for existence and stored.
                        var filePath = ProtectionChecker.NormalizePath(rawFile);
                        if (!(filePath + Path.DirectorySeparatorChar).StartsWith(tempPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // Without a file system, every traced path outside the temp folder is
                            // kept.
                            if (fileSystem == null || fileSystem.FileExists(filePath))
                            {
                                files.Add(filePath);
                            }
                        }
                    }
                }
            }

            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (etwCreatedDirectories != null)
            {
                foreach (var rawDirectory in etwCreatedDirectories)
                {
                    if (!string.IsNullOrWhiteSpace(rawDirectory))
                    {
                        // Directories follow the same filters as files, but existence is checked
                        // with DirectoryExists.
                        var directoryPath = ProtectionChecker.NormalizePath(rawDirectory);
                        if (!(directoryPath + Path.DirectorySeparatorChar).StartsWith(tempPath, StringComparison.OrdinalIgnoreCase))
                        {
                            if (fileSystem == null || fileSystem.DirectoryExists(directoryPath))
                            {
                                directories.Add(directoryPath);
                            }
                        }
                    }
                }
            }

            // The id is a "yyyyMMdd-HHmmss" UTC stamp, a dash and the first 8 of the GUID's 32 hex
            // digits, so ids from the same second still differ. UtcNow is read twice, so
            // RecordedAtUtc can be slightly later than the stamp in the id.
            return new UninstallManifest
            {
                ManifestId = $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}",
                AppName = appName,
                Publisher = publisher,
                InstallerPath = installerPath,
                RecordedAtUtc = DateTimeOffset.UtcNow,
                CreatedFiles = files.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
                CreatedDirectories = directories.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
                CreatedRegistryKeys = registryKeys.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
                CreatedServices = services,
                CreatedScheduledTasks = tasks
            };
        }

        public async Task<UninstallManifest> RunInstallerAsync(
            string installerPath,
            string? arguments = null,
            string? appNameHint = null,
            IProgress<Braranex.Core.Monitor.InstallMonitorProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The file is checked before any snapshot or trace is started.
            if (!File.Exists(installerPath))
            {
                throw new FileNotFoundException(string.Empty, installerPath);
            }

            // The before snapshot is taken before the trace starts and the installer launches, so
            // anything the installer adds appears only in the after snapshot.
            var before = TakeSnapshot();
            // The dictionaries serve as thread-safe sets shared with the trace thread; their byte
            // values are ignored.
            var processIds = new ConcurrentDictionary<int, byte>();
            var createdFiles = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            var createdDirectories = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            var createdRegistryKeys = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            // A fresh name per run keeps concurrent recordings from sharing a kernel session.
            var sessionName = $"BraranexTrace_{Guid.NewGuid():N}";
            using var traceCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            Task? traceTask = null;
            // A null elevation result counts as not elevated. Without a trace, the manifest's
            // files, directories and traced keys stay empty, and only the snapshot diff is
            // recorded.
            if (TraceEventSession.IsElevated().GetValueOrDefault())
            {
                // CancellationToken.None makes the task always start; the token registration
                // inside the trace is what stops it.
                traceTask = Task.Run(() => RunKernelTrace(sessionName, processIds, createdFiles, createdDirectories, createdRegistryKeys, progress, traceCancellation.Token), CancellationToken.None);
            }

            var startInfo = new ProcessStartInfo(installerPath, arguments ?? string.Empty) { UseShellExecute = true };
            // With shell execute, Process.Start can return null when no new process is started;
            // that case is turned into an exception.
            using var installer = Process.Start(startInfo) ?? throw new InvalidOperationException($"Failed to start {installerPath}");
            processIds.TryAdd(installer.Id, 0);
            progress?.Report(new Braranex.Core.Monitor.InstallMonitorProgress(
                Braranex.Core.Monitor.InstallMonitorPhases.WaitingForInstaller,
                processIds.Count, createdFiles.Count, createdRegistryKeys.Count, installerPath));

            // If the caller cancels, this throws and no manifest is built or saved; the linked
            // token still stops the trace.
            await installer.WaitForExitAsync(cancellationToken);

            // Child processes get up to ten more seconds. Without a trace, only the installer's id
            // is in the set, so the loop ends on its first pass.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
            {
                var childRunning = false;
                foreach (var processId in processIds.Keys)
                {
                    if (processId == installer.Id) continue;
                    try
                    {
                        // GetProcessById throws for a process that has already exited; the empty
                        // catch counts that as not running.
                        var child = Process.GetProcessById(processId);
                        using (child)
                        {
                            if (!child.HasExited)
                            {
                                childRunning = true;
                                break;
                            }
                        }
                    }
                    catch { }
                }

                if (!childRunning) break;
                // The delay polls every half second and throws if the caller cancels.
                await Task.Delay(500, cancellationToken);
            }

            // Cancelling fires the registration in RunKernelTrace, which stops the session and
            // ends its blocking Process call.
            traceCancellation.Cancel();
            if (traceTask != null)
            {
                try
                {
                    // The trace gets at most five seconds to finish; a timeout or trace failure is
                    // ignored, and the method goes on.
                    await traceTask.WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
                }
                catch { }
            }

            var after = TakeSnapshot();
            string? displayName = appNameHint;
            string? publisher = null;
            // Only new uninstall keys are read. An appNameHint makes displayName non-null, so the
            // hint wins over any DisplayName. Otherwise the first non-blank value in enumeration
            // order is used; the same holds for Publisher.
            foreach (var newKey in after.UninstallRegistryKeys.Except(before.UninstallRegistryKeys, StringComparer.OrdinalIgnoreCase))
            {
                var parts = newKey.Split('|', 3);
                if (parts.Length == 3)
                {
                    // Any prefix other than "HKCU" is read from LocalMachine.
                    var hive = parts[0] == "HKCU" ? RegistryHiveKind.CurrentUser : RegistryHiveKind.LocalMachine;
                    // A view that does not parse falls back to Default.
                    var view = Enum.TryParse<RegistryViewKind>(parts[1], out var parsedView) ? parsedView : RegistryViewKind.Default;
                    var snapshot = _registry.ReadKeySnapshot(hive, parts[2], view);
                    if (snapshot != null)
                    {
                        if (snapshot.Values.TryGetValue("DisplayName", out var nameValue) && !string.IsNullOrWhiteSpace(nameValue?.ToString()) && displayName == null)
                        {
                            displayName = nameValue.ToString();
                        }
                        if (snapshot.Values.TryGetValue("Publisher", out var publisherValue) && !string.IsNullOrWhiteSpace(publisherValue?.ToString()) && publisher == null)
                        {
                            publisher = publisherValue.ToString();
                        }
                    }
                }
            }

            if (displayName == null)
            {
                // For example, an installer at "C:\dl\setup.exe" is named "setup".
                displayName = Path.GetFileNameWithoutExtension(installerPath);
            }

            // The raw traced names are passed in here; BuildManifest normalizes and filters them.
            var manifest = BuildManifest(before, after, displayName, publisher, installerPath,
                createdFiles.Keys, createdDirectories.Keys, createdRegistryKeys.Keys, _fileSystem);
            _manifestStore.Save(manifest);

            // The final counts come from the filtered manifest, so they can be lower than those
            // reported during tracing.
            progress?.Report(new Braranex.Core.Monitor.InstallMonitorProgress(
                Braranex.Core.Monitor.InstallMonitorPhases.Completed,
                processIds.Count, manifest.CreatedFiles.Count, manifest.CreatedRegistryKeys.Count, null));

            return manifest;
        }

        /// <summary>
        /// Runs on a worker thread and blocks until the session is stopped. The outer empty catch
        /// turns any failure, such as a session that cannot be created, into empty traced sets.
        /// </summary>
        private static void RunKernelTrace(
            string sessionName,
            ConcurrentDictionary<int, byte> processIds,
            ConcurrentDictionary<string, byte> createdFiles,
            ConcurrentDictionary<string, byte> createdDirectories,
            ConcurrentDictionary<string, byte> createdRegistryKeys,
            IProgress<Braranex.Core.Monitor.InstallMonitorProgress>? progress,
            CancellationToken cancellationToken)
        {
            try
            {
                using var session = new TraceEventSession(sessionName, TraceEventSessionOptions.Create);
                // Process events follow the process tree, FileIOInit supplies the file create
                // events, and Registry supplies the key create events. No stack keywords are
                // requested.
                session.EnableKernelProvider(
                    KernelTraceEventParser.Keywords.Process |
                    KernelTraceEventParser.Keywords.FileIOInit |
                    KernelTraceEventParser.Keywords.Registry,
                    KernelTraceEventParser.Keywords.None);

                // Using declarations dispose in reverse order, so this registration is removed
                // before the session is disposed.
                using var registration = cancellationToken.Register(() =>
                {
                    try { session.Stop(true); } catch { }
                });

                session.Source.Kernel.ProcessStart += processEvent =>
                {
                    // Process membership is transitive: a process is tracked if its parent is
                    // tracked, so grandchildren of the installer are followed too. A child started
                    // before its parent id was added (for example before the installer's own id is
                    // added) is missed.
                    if (processIds.ContainsKey(processEvent.ParentID) || processIds.ContainsKey(processEvent.ProcessID))
                    {
                        processIds.TryAdd(processEvent.ProcessID, 0);
                    }
                };
                session.Source.Kernel.FileIOCreate += createEvent =>
                {
                    // Only events from processes in the tracked tree are recorded.
                    if (!processIds.ContainsKey(createEvent.ProcessID)) return;
                    if (string.IsNullOrWhiteSpace(createEvent.FileName)) return;
                    // The event fires on open as well as create; a disposition that only opens or
                    // truncates an existing path never creates it, so that path is not recorded.
                    if (createEvent.CreateDisposition == CreateDisposition.OPEN_EXISTING || createEvent.CreateDisposition == CreateDisposition.TRUNCATE_EXISTING) return;

                    // Bit 0x00000001 of the create options marks a directory open or create; every
                    // other create is counted as a file.
                    if (((int)createEvent.CreateOptions & 0x00000001) != 0)
                    {
                        // The raw kernel file name is stored as-is; BuildManifest normalizes it
                        // later.
                        createdDirectories.TryAdd(createEvent.FileName, 0);
                    }
                    else
                    {
                        createdFiles.TryAdd(createEvent.FileName, 0);
                    }

                    // Progress is reported from the trace thread on every recorded create,
                    // including repeats of a path already in the set.
                    progress?.Report(new Braranex.Core.Monitor.InstallMonitorProgress(
                        Braranex.Core.Monitor.InstallMonitorPhases.WaitingForInstaller,
                        processIds.Count, createdFiles.Count, createdRegistryKeys.Count, createEvent.FileName));
                };
                session.Source.Kernel.RegistryCreate += registryEvent =>
                {
                    if (!processIds.ContainsKey(registryEvent.ProcessID)) return;
                    if (string.IsNullOrWhiteSpace(registryEvent.KeyName)) return;

                    // Registry keys are normalized here rather than in BuildManifest. Keys outside
                    // the machine and user roots come back null and are dropped.
                    var keyPath = NormalizePath(registryEvent.KeyName);
                    if (keyPath != null)
                    {
                        createdRegistryKeys.TryAdd(keyPath, 0);
                    }
                };

                // Blocks this thread, dispatching events to the handlers above, until the session
                // is stopped.
                session.Source.Process();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps kernel registry paths to hive names. For example, "\Registry\Machine\SOFTWARE\X"
        /// becomes "HKEY_LOCAL_MACHINE\SOFTWARE\X", and any other root returns null.
        /// "\Registry\Machine" with no trailing separator also returns null.
        /// </summary>
        public static string? NormalizePath(string kernelPath)
        {
            if (kernelPath.StartsWith(@"\Registry\Machine\", StringComparison.OrdinalIgnoreCase))
            {
                return @"HKEY_LOCAL_MACHINE\" + kernelPath.Substring(@"\Registry\Machine\".Length);
            }
            if (kernelPath.StartsWith(@"\Registry\User\", StringComparison.OrdinalIgnoreCase))
            {
                var userPath = kernelPath.Substring(@"\Registry\User\".Length);
                var separatorIndex = userPath.IndexOf('\\');
                // With no separator after the user segment, as in "\Registry\User\S-1-...", the
                // result is "HKEY_USERS\S-1-...".
                if (separatorIndex > 0)
                {
                    var sid = userPath.Substring(0, separatorIndex);
                    // Any plain SID segment maps to HKEY_CURRENT_USER:
                    // "\Registry\User\S-1-...\Software\X" becomes "HKEY_CURRENT_USER\Software\X".
                    // A "_Classes" segment, or one not starting with "S-1-", stays under
                    // HKEY_USERS.
                    if (!sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase) && sid.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                    {
                        return @"HKEY_CURRENT_USER\" + userPath.Substring(separatorIndex + 1);
                    }
                }
                return @"HKEY_USERS\" + userPath;
            }
            return null;
        }
    }
}
