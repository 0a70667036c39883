namespace Braranex.Core.Queue;

/// <summary>
/// Represents a progress status change inside the serial execution queue,
/// including the index of the item currently being evaluated and the stage
/// (e.g. "Uninstalling", "Scanning Leftovers", "Cleaning").
/// </summary>
public sealed record QueueProgressUpdate(int CurrentIndex, int TotalCount, string AppName, string Stage);
