/*
 * Defines the payload records for elevated operations and a client that runs each operation in a
 * separate elevated helper process. The client starts the helper with the runas verb and passes it
 * a random pipe name, a session token and the caller's SID on its command line. It then connects
 * to that pipe, writes one JSON request line and reads one JSON response line. The client throws
 * when the response reports a failure, and otherwise deserializes the result. The security factory
 * builds a pipe ACL that grants access to administrators, authenticated users and one chosen user.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braranex.Core.Models;
using Braranex.Core.Queue;

namespace Braranex.Core.Ipc;

public sealed record CleanLeftoversPayload(
    InstalledApp App,
    IReadOnlyList<LeftoverItem> Items,
    bool CreateRestorePoint,
    bool TerminateLockingProcesses
);

public sealed record RunUninstallBatchPayload(
    IReadOnlyList<InstalledApp> Targets,
    IReadOnlyList<InstalledApp> AllInstalledApps,
    UninstallQueueOptions Options
);

public sealed record MonitorInstallPayload(
    string InstallerPath,
    string Arguments,
    string AppNameHint
);

public sealed record UnlockDeletePayload(
    string Path,
    bool TerminateLockingProcesses,
    bool ScheduleRebootFallback
);

public static class IpcPipeSecurityFactory
{
    /// <summary>
    /// Administrators get full control and authenticated users get read/write. A callerSid that
    /// parses adds read/write for that SID. A malformed callerSid adds nothing, and the current
    /// user is then not used as a fallback; only a null or blank callerSid brings in the current
    /// process user.
    /// </summary>
    public static PipeSecurity CreateRestrictedPipeSecurity(string? callerSid = null)
    {
        var security = new PipeSecurity();

        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));

        if (!string.IsNullOrWhiteSpace(callerSid))
        {
            try
            {
                var sid = new SecurityIdentifier(callerSid);
                security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            catch
            {
            }
        }
        else if (WindowsIdentity.GetCurrent().User is { } sid)
        {
            security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        }

        return security;
    }
}

public sealed class ElevatedHelperClient
{
    /// <summary>
    /// Case-insensitive matching affects only deserialization, so response and result property
    /// names may differ in case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly string _helperExePath;

    public ElevatedHelperClient(string helperExePath)
    {
        _helperExePath = helperExePath;
    }

    /// <summary>
    /// Every call starts a fresh helper process, so the pipe name and token are unique to that
    /// call.
    /// </summary>
    public async Task<TResult> InvokeElevatedAsync<TPayload, TResult>(
        string method,
        TPayload payload,
        CancellationToken ct = default)
    {
        if (!File.Exists(_helperExePath))
            throw new FileNotFoundException("Elevated helper executable not found.", _helperExePath);

        // Launch elevated helper using runas and a named pipe endpoint.
        var pipeName = $"Braranex.Elevated.{Guid.NewGuid():N}";
        // The 32 random bytes become a 64-character uppercase hex string, which is sent on the
        // command line and again inside the request.
        var sessionTokenBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var sessionToken = Convert.ToHexString(sessionTokenBytes);
        // When the current identity has no SID, this is empty and is still passed as an empty
        // quoted argument.
        var callerSid = WindowsIdentity.GetCurrent().User?.Value ?? string.Empty;

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = _helperExePath,
            Arguments = $"--pipe \"{pipeName}\" --token \"{sessionToken}\" --caller-sid \"{callerSid}\"",
            UseShellExecute = true,
            Verb = "runas", // UAC triggers here
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        };

        using var proc = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("User cancelled or elevation failed.");

        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The wait of up to 60000 ms covers the time the user spends on the elevation prompt.
            // Cancellation through ct is not rewrapped.
            await client.ConnectAsync(60000, ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("The elevated helper did not respond within 60 seconds (UAC prompt was delayed or dismissed).");
        }

        var request = new IpcRequest
        {
            Token = sessionToken,
            Method = method,
            PayloadJson = JsonSerializer.Serialize(payload, JsonOpts)
        };

        // Without a byte order mark, the first bytes on the pipe are the JSON itself. AutoFlush
        // sends each line at once, and leaveOpen leaves disposal of the pipe to the client's
        // using.
        var utf8 = new UTF8Encoding(false);
        using var writer = new StreamWriter(client, utf8, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, Encoding.UTF8, leaveOpen: true);

        // Each direction carries exactly one newline-terminated line. A null read means the helper
        // closed its end.
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOpts));
        var responseLine = await reader.ReadLineAsync(ct) ?? throw new InvalidOperationException("Elevated helper closed pipe without a response.");
        var response = JsonSerializer.Deserialize<IpcResponse>(responseLine, JsonOpts) ?? throw new InvalidOperationException("Invalid IPC response.");

        if (!response.Ok)
            throw new InvalidOperationException(response.Error ?? "Elevated operation failed.");

        // For bool, ResultJson is ignored and true is returned, because Ok has already been
        // checked.
        if (typeof(TResult) == typeof(bool))
            return (TResult)(object)true;

        // A missing ResultJson becomes the JSON literal null; for a reference-type TResult this
        // yields null and the exception below.
        var result = JsonSerializer.Deserialize<TResult>(response.ResultJson ?? "null", JsonOpts);
        return result ?? throw new InvalidOperationException("Empty IPC result payload.");
    }
}
