/*
 * Runs a one-shot helper that serves one request over a named pipe and exits with a status code.
 * RunAsync reads the pipe name, expected token and SID from command-line flags, opens an
 * access-restricted pipe and waits for one client. It then reads one JSON line, checks the request
 * token, and hands the request to DispatchCoreMethodAsync. That method builds a fresh set of
 * cleanup components and runs the branch whose table string equals the method name. Every result
 * or failure goes back as one serialized IpcResponse line, and AppendLog records each stage to a
 * local file.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using App.TaskScheduling;
using Braranex.Core.Ipc;
using Braranex.Core.Unlocker;
using Cleanup;
using Braranex.Core.Security;
using Braranex.Host.Strings;

namespace Braranex.Host.Pipe;

internal static class PipeHostService
{
    /// <summary>
    /// Shared by request parsing, payload parsing and result serialization, so JSON property names
    /// match without regard to case in every direction.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Best-effort logging: every exception is swallowed, so a missing folder, locked file or
    /// denied write can never end the host or change its exit code.
    /// </summary>
    internal static void AppendLog(string message)
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.LookupString00(), StringTable.LookupString01());
            // The log's parent folder may not exist yet on first run, so it is created before the
            // append.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each entry is a prefix, a timestamp in the table's format string, a separator, the
            // message and a newline.
            File.AppendAllText(path, StringTable.LookupString02() + DateTimeOffset.Now.ToString(StringTable.LookupString03()) + StringTable.LookupString04() + message + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Blocks on the async entry point and returns its integer result as the process exit code.
    /// </summary>
    private static int Main(string[] args)
        => RunAsync(args).GetAwaiter().GetResult();

    public static async Task<int> RunAsync(string[] args)
    {
        // The argument list is logged with the value after the token flag masked, so the secret
        // never reaches the log file.
        AppendLog(StringTable.LookupString16() + string.Join(StringTable.LookupString17(), MaskTokenValue(args)));
        try
        {
            // Runs before any argument is used; if it throws, the outer catch logs the exception
            // and the process returns 1 without opening a pipe.
            IntegrityGuard.EnforceApplicationIntegrity(typeof(PipeHostService).Assembly);
            var pipeName = Arg(args, StringTable.LookupString18());
            var expectedToken = Arg(args, StringTable.LookupString19());
            var expectedSid = Arg(args, StringTable.LookupString20());
            if (string.IsNullOrWhiteSpace(pipeName) || string.IsNullOrWhiteSpace(expectedToken))
            {
                AppendLog(StringTable.LookupString21());
                // Exit code 2 is kept for a missing pipe name or token. The SID may be absent and
                // is passed on as it is.
                return 2;
            }

            // Pipe ACL'd so only the given user's SID can connect.
            var security = IpcPipeSecurityFactory.CreateRestrictedPipeSecurity(expectedSid);
            // With one server instance allowed, exactly one client can connect for the life of
            // this process.
            using var pipe = NamedPipeServerStreamAcl.Create(
                pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: 64 * 1024,
                outBufferSize: 64 * 1024,
                pipeSecurity: security);
            AppendLog(StringTable.LookupString22() + pipeName + StringTable.LookupString23());
            // Hard 15-minute session ceiling so an abandoned helper
            // cannot wait for its caller indefinitely.
            using var sessionTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            // The same token bounds the wait for a client, the read of the request line and the
            // dispatched work, so all three share the 15-minute budget.
            await pipe.WaitForConnectionAsync(sessionTimeout.Token);
            AppendLog(StringTable.LookupString24());
            // leaveOpen keeps the pipe alive when the reader and writer are disposed, because the
            // pipe has its own using. A buffer size of -1 selects the default size.
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            // The encoding writes no byte-order mark, so the client's first line starts with JSON.
            // AutoFlush pushes each response line out before the method returns.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };

            // Only one line is read, so each process handles exactly one request.
            var line = await reader.ReadLineAsync(sessionTimeout.Token);
            if (string.IsNullOrWhiteSpace(line))
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(new IpcResponse { Ok = false, Error = StringTable.LookupString25() }));
                return 1;
            }

            IpcResponse response;
            try
            {
                // A line that is valid JSON but deserializes to null becomes an exception and then
                // an error response.
                var request = JsonSerializer.Deserialize<IpcRequest>(line, Json)
                    ?? throw new InvalidOperationException(StringTable.LookupString26());
                // FixedTimeEquals eliminates the timing side channel (a normal
                // == string comparison returns at the first mismatched byte).
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(request.Token),
                        Encoding.UTF8.GetBytes(expectedToken)))
                {
                    throw new UnauthorizedAccessException(StringTable.LookupString27());
                }

                // Reached only after the token matches. A null request token makes GetBytes throw,
                // which also ends in an error response.
                response = await DispatchCoreMethodAsync(request, sessionTimeout.Token);
            }
            catch (Exception ex)
            {
                // Any failure here, from parsing, authentication or the dispatched work, still
                // becomes a reply carrying the exception message.
                response = new IpcResponse { Ok = false, Error = ex.Message };
            }

            await writer.WriteLineAsync(JsonSerializer.Serialize(response, Json));
            // The exit code mirrors the reply: 0 when Ok, otherwise 1.
            return response.Ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Covers failures outside the request handling, such as pipe creation, timeout or a
            // broken connection. These are logged with full exception details.
            AppendLog(StringTable.LookupString28() + ex);
            return 1;
        }
    }

    /// <summary>
    /// A new object graph is built for each request. All components share one file system, registry,
    /// service and task access.
    /// </summary>
    private static async Task<IpcResponse> DispatchCoreMethodAsync(
        IpcRequest request,
        CancellationToken cancellationToken)
    {
        // These instances are built once and passed to several components, so within one request
        // they all see the same service objects.
        var fileSystem = new FileSystemService();
        var registry = new RegistryService();
        var services = new ServiceCatalog();
        var tasks = new SystemHygieneService();
        var processRunner = new ProcessRunner();
        var safety = new ProtectionChecker();
        var leftoverScanner = new LeftoverScanner(fileSystem, registry, services, tasks, safety);
        var restorePoints = new SystemRestoreService(processRunner);
        var manifestStore = new ManifestStore();
        var unlocker = new FileUnlocker();
        var rollbackManager = new RollbackManager(fileSystem, registry, services, tasks, restorePoints, safety);
        var orchestrator = new UninstallService(
            new AppUninstaller(processRunner),
            leftoverScanner,
            rollbackManager,
            unlocker,
            restorePoints,
            manifestStore);

        var method = request.Method;
        // Method names are compared with table strings by ordinal equality; the first matching
        // branch wins.
        if (method == StringTable.LookupString07())
        {
            var payload = Deserialize<RunUninstallBatchPayload>(request.PayloadJson);
            var outcomes = await orchestrator.UninstallBatchAsync(
                payload.Targets,
                payload.AllInstalledApps,
                payload.Options,
                null,
                cancellationToken);
            return Ok(outcomes);
        }

        if (method == StringTable.LookupString08())
        {
            var payload = Deserialize<CleanLeftoversPayload>(request.PayloadJson);
            // The delete callback ignores its second argument and always passes true as the third
            // UnlockAndDelete argument.
            var result = rollbackManager.QuarantineLeftovers(
                payload.App,
                payload.Items,
                payload.CreateRestorePoint,
                (path, _) => unlocker.UnlockAndDelete(path, payload.TerminateLockingProcesses, true));
            return Ok(result);
        }

        if (method == StringTable.LookupString09())
        {
            var payload = Deserialize<UnlockDeletePayload>(request.PayloadJson);
            var result = unlocker.UnlockAndDelete(
                payload.Path,
                payload.TerminateLockingProcesses,
                payload.ScheduleRebootFallback);
            return Ok(result);
        }

        if (method == StringTable.LookupString10())
        {
            // Here the payload is a JSON-encoded string holding the transaction id, not an object.
            var transactionId = Deserialize<string>(request.PayloadJson);
            var result = rollbackManager.RestoreTransaction(transactionId);
            return Ok(result);
        }

        if (method == StringTable.LookupString11())
        {
            var payload = Deserialize<MonitorInstallPayload>(request.PayloadJson);
            // The recorder is created only for this method. It shares the registry, file system,
            // services, tasks and manifest store built above.
            var monitor = new UninstallRecorder(registry, fileSystem, services, tasks, manifestStore);
            var manifest = await monitor.RunInstallerAsync(
                payload.InstallerPath,
                payload.Arguments,
                payload.AppNameHint,
                null,
                cancellationToken);
            return Ok(manifest);
        }

        if (method == StringTable.LookupString12())
        {
            var argument = Deserialize<string>(request.PayloadJson);
            if (!restorePoints.TryValidate(argument, out var error))
            {
                // When validation fails without an error message, a table string is used instead.
                return new IpcResponse { Ok = false, Error = error ?? StringTable.LookupString13() };
            }

            return Ok(true);
        }

        // An unknown method is reported in the reply, and the method name is echoed between two
        // table strings.
        return new IpcResponse { Ok = false, Error = StringTable.LookupString14() + request.Method + StringTable.LookupString15() };
    }

    /// <summary>
    /// A null payload is replaced before parsing. A JSON literal null result becomes an
    /// InvalidOperationException naming the expected type.
    /// </summary>
    private static T Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json ?? string.Empty, Json) ?? throw new InvalidOperationException(StringTable.LookupString05() + typeof(T).Name + StringTable.LookupString06());

    /// <summary>
    /// The result is serialized into a string field, so the reply carries JSON nested inside JSON.
    /// </summary>
    private static IpcResponse Ok<T>(T value)
        => new()
        {
            Ok = true,
            ResultJson = JsonSerializer.Serialize(value, Json)
        };

    // Tiny flag parser: `--flag value` pairs, order-independent.
    private static string? Arg(string[] args, string name)
    {
        // The loop stops one short of the end so args[i + 1] always exists. A flag given last
        // yields null, and the first occurrence wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    private static IEnumerable<string> MaskTokenValue(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // i > 0 keeps args[i - 1] in range. Only the element right after the token flag is
            // replaced, and matching ignores case as in Arg.
            yield return i > 0 && args[i - 1].Equals(StringTable.LookupString19(), StringComparison.OrdinalIgnoreCase)
                ? "***"
                : args[i];
        }
    }
}
