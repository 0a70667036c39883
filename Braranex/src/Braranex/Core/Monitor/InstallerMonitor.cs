/*
 * Defines two records: one groups sets of uninstall registry keys, service names and scheduled
 * task paths, the other carries monitor stage counts and latest event path.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Braranex.Core.Monitor;

/// <summary>
/// Record equality compares these HashSet references rather than their contents, and the sets
/// remain mutable after construction.
/// </summary>
public sealed record InstallSnapshot(HashSet<string> UninstallRegistryKeys, HashSet<string> ServiceNames, HashSet<string> ScheduledTaskPaths);

public sealed record InstallMonitorProgress(string Stage, int TrackedProcessCount, int RecordedFileCount, int RecordedRegistryCount, string LastEventPath);
