/*
 * Runs one installed app's uninstall and reports the outcome as an UninstallRunResult. Store
 * packages are removed through the Windows PackageManager. Every other app gets a command from
 * UninstallResolver.BuildUninstallCommand, which is run through the injected IProcessRunner with a
 * timeout. A missing command, a timeout or a package-removal error comes back as a failed result,
 * not as an exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braranex.Core.Abstractions;
using Braranex.Core.Installers;
using Braranex.Core.Models;

namespace Braranex.Core.Installers
{
    /// <summary>Outcome of a single uninstall attempt.</summary>
    public sealed record UninstallRunResult(
        bool Succeeded,
        int ExitCode,
        bool UsedSilentMode,
        string Message);
}

namespace Cleanup
{
    /// <summary>Orchestrates silent/interactive uninstall commands for each installer framework.</summary>
    public sealed class AppUninstaller
    {
        private readonly IProcessRunner _processService;

        public AppUninstaller(IProcessRunner processService)
        {
            _processService = processService;
        }

        /// <summary>Runs an uninstall command for an application model.</summary>
        public async Task<UninstallRunResult> UninstallAsync(
            InstalledApp app,
            bool silent,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default)
        {
            // A null timeout means ten minutes. The timeout message prints it in minutes, so 90
            // seconds shows as "1.5 minutes".
            var effectiveTimeout = timeout ?? TimeSpan.FromMinutes(10);

            // Store packages must branch off before the resolver, because BuildUninstallCommand
            // returns null for AppxUwp and the app would be reported as having no uninstall
            // command.
            if (app.Source == AppSource.AppxUwp)
            {
                return await RunAppxAsync(app, cancellationToken);
            }

            var command = UninstallResolver.BuildUninstallCommand(app, silent);
            if (command is null)
            {
                return new UninstallRunResult(false, -1, false, $"No uninstall command was found for '{app.DisplayName}'.");
            }

            var result = await _processService.RunProcessAsync(command.FileName, command.Arguments, effectiveTimeout, cancellationToken);
            if (result.TimedOut)
            {
                return new UninstallRunResult(false, -1, command.IsSilent, $"Uninstall timed out after {effectiveTimeout.TotalMinutes:0.#} minutes.");
            }

            // 1641 and 3010 are the Windows Installer codes for "restart started" and "restart
            // required". An exit code of 3010 therefore yields success with the restart message.
            var succeeded = result.ExitCode is 0 or 1641 or 3010;
            // Trim drops the trailing space when StandardError is empty, giving "Uninstall failed
            // with exit code 2.".
            var summary = result.ExitCode == 0
                ? "Uninstall completed successfully."
                : result.ExitCode is 1641 or 3010
                    ? "Uninstall completed and requires a restart."
                    : $"Uninstall failed with exit code {result.ExitCode}. {result.StandardError}".Trim();

            return new UninstallRunResult(succeeded, result.ExitCode, command.IsSilent, summary);
        }

        private static async Task<UninstallRunResult> RunAppxAsync(InstalledApp app, CancellationToken cancellationToken)
        {
            // All Appx results report silent mode, including this early failure.
            if (string.IsNullOrWhiteSpace(app.PackageFullName))
            {
                return new UninstallRunResult(false, -1, true, "Package full name is unavailable.");
            }

            try
            {
                var pm = new Windows.Management.Deployment.PackageManager();
                // Cancellation ends the wait here, and the exception lands in the catch as a
                // failed result carrying its HResult.
                var result = await pm.RemovePackageAsync(app.PackageFullName).AsTask(cancellationToken);
                if (result.ExtendedErrorCode is not null)
                {
                    return new UninstallRunResult(false, result.ExtendedErrorCode.HResult, true, result.ErrorText);
                }

                return new UninstallRunResult(true, 0, true, "Package removed successfully.");
            }
            catch (Exception ex)
            {
                return new UninstallRunResult(false, ex.HResult, true, ex.Message);
            }
        }
    }
}
