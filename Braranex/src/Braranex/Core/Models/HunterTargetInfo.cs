/*
 * Immutable description of one running process. ProcessId and ProcessName are required, so an
 * object initializer that omits either will not compile; every other property may stay unset,
 * leaving null or false.
 */
namespace Braranex.Core.Models;

public sealed record HunterTargetInfo
{
    public required int ProcessId { get; init; }
    public required string ProcessName { get; init; }
    public string? WindowTitle { get; init; }
    public string? ExecutablePath { get; init; }
    public string? InstallDirectory { get; init; }
    public string? Publisher { get; init; }
    public string? FileDescription { get; init; }
    public string? Sha256 { get; init; }
    public bool IsCriticalProcess { get; init; }
    public string? MatchedAppId { get; init; }
    public string? MatchedAppName { get; init; }
}
