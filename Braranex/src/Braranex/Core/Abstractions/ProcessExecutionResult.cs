/*
 * Holds a process run's exit code, both captured output streams and whether it timed out.
 */
namespace Braranex.Core.Abstractions;

public sealed record ProcessExecutionResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut);
