/*
 * Describes one service by its name, display name, binary path and status text.
 */
namespace Braranex.Core.Abstractions;

public sealed record ServiceEntry(
    string ServiceName,
    string DisplayName,
    string BinaryPathName,
    string Status);
