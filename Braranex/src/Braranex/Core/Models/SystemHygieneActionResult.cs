namespace Braranex.Core.Models;

/// <summary>
/// Represents the result of a scheduled task or context menu removal operation.
/// </summary>
public sealed record SystemHygieneActionResult
{
    /// <summary>
    /// Gets a value indicating whether the operation succeeded.
    /// </summary>
    public required bool Succeeded { get; init; }

    /// <summary>
    /// Gets the operation message.
    /// </summary>
    public string Message { get; init; }

    /// <summary>
    /// Gets a value indicating whether elevation is required.
    /// </summary>
    public bool RequiresElevation { get; init; } = false;

    /// <summary>
    /// Gets the error message if the operation failed.
    /// </summary>
    public string Error { get; init; }
}
