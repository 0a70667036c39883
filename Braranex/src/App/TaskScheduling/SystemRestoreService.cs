using Cleanup;

namespace App.TaskScheduling;

/// <summary>
/// Creates a System Restore point, described by the value given, through Checkpoint-Computer.
/// </summary>
public sealed class SystemRestoreService : IOutputValidator
{
    private readonly IProcessRunner processRunner;

    public SystemRestoreService(IProcessRunner processRunner)
    {
        this.processRunner = processRunner;
    }

    /// <summary>
    /// False, with Windows' message in <paramref name="error"/>, when no restore point was made.
    /// </summary>
    public bool TryValidate(string? value, out string? error)
    {
        // Single quotes are doubled for the PowerShell string and double quotes escaped for the
        // command line.
        string description = (value ?? string.Empty).Replace("'", "''").Replace("\"", "\\\"");
        try
        {
            var result = processRunner.RunProcessAsync(
                "powershell",
                $"-NoProfile -NonInteractive -Command \"Checkpoint-Computer -Description '{description}' -RestorePointType 'APPLICATION_UNINSTALL'\"",
                TimeSpan.FromMinutes(5)).GetAwaiter().GetResult();
            error = result.TimedOut
                ? "Creating the restore point timed out."
                : result.ExitCode == 0
                    ? null
                    : new[] { result.StandardError.Trim(), result.StandardOutput.Trim(), $"powershell exited with code {result.ExitCode}." }
                        .First(text => text.Length > 0);
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }

        return error is null;
    }
}
