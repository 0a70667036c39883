/*
 * Immutable record of one rollback entry, pairing its original path with an optional quarantined
 * path and a reboot-deletion flag.
 */
namespace Braranex.Core.Models;

public sealed record QuarantinedEntry
{
    public required LeftoverKind Kind { get; init; }

    public required string OriginalPath { get; init; }

    public string? QuarantinedPath { get; init; }

    public bool QueuedForRebootDeletion { get; init; }

    public long SizeBytes { get; init; }
}
