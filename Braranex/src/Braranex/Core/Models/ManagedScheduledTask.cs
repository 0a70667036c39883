namespace Braranex.Core.Models;

/// <summary>
/// Represents a scheduled task managed by Braranex.
/// </summary>
public sealed record ManagedScheduledTask
{
    /// <summary>
    /// Gets the unique task identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets the task path within Task Scheduler.
    /// </summary>
    public required string TaskPath { get; init; }

    /// <summary>
    /// Gets the task name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the task author.
    /// </summary>
    public string Author { get; init; }

    /// <summary>
    /// Gets the task state (e.g., "ready", "running", "disabled").
    /// </summary>
    public required string State { get; init; }

    /// <summary>
    /// Gets the task command or action.
    /// </summary>
    public required string Command { get; init; }

    /// <summary>
    /// Gets the next scheduled run time.
    /// </summary>
    public string NextRunTime { get; init; }

    /// <summary>
    /// Gets a value indicating whether the task is enabled.
    /// </summary>
    public required bool IsEnabled { get; init; }

    /// <summary>
    /// Gets a value indicating whether this is a system task.
    /// </summary>
    public bool IsSystemTask { get; init; } = false;

    /// <summary>
    /// Gets a value indicating whether this task is protected from modification.
    /// </summary>
    public bool IsProtected { get; init; } = false;
}
