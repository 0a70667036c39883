/*
 * Describes one scheduled task by folder path, name and the executables its actions run.
 */
using System.Collections.Generic;

namespace Braranex.Core.Abstractions;

public sealed record ScheduledTaskEntry(
    string TaskPath,
    string TaskName,
    IReadOnlyList<string> ActionExecutables);
