/*
 * Immutable record reporting whether shell integration is enabled and for which executable path,
 * plus an error that stays null when the constructor is called without one.
 */
namespace Braranex.Core.Models;

public sealed record ShellIntegrationStatus {
    public ShellIntegrationStatus(bool IsEnabled, string ExecutablePath, string? Error = null) {
        this.IsEnabled = IsEnabled;
        this.ExecutablePath = ExecutablePath;
        this.Error = Error;
    }
    public bool IsEnabled { get; init; }
    public string ExecutablePath { get; init; }
    public string? Error { get; init; }
    public void Deconstruct(out bool IsEnabled, out string ExecutablePath, out string? Error) {
        IsEnabled = this.IsEnabled;
        ExecutablePath = this.ExecutablePath;
        Error = this.Error;
    }
}
