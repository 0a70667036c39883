/*
 * Immutable record tying one app to its quarantined entries, optional registry backup file and
 * restore point description, status and collected errors.
 */
namespace Braranex.Core.Models;

public sealed record RollbackTransaction
{
    public required string TransactionId { get; init; }

    public required string AppId { get; init; }

    public required string AppName { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public TransactionStatus Status { get; init; }

    public string? RestorePointDescription { get; init; }

    public string? RegistryBackupFile { get; init; }

    public string QuarantineDirectory { get; init; } = string.Empty;

    /// <summary>
    /// The property is init-only but the list stays mutable, and a with-copy shares the same list
    /// instance.
    /// </summary>
    public List<QuarantinedEntry> Entries { get; init; } = [];

    public List<string> Errors { get; init; } = [];
}
