/*
 * Installs a downloaded client update into the portable client folder; it is the work of
 * "Hydra Connect Updater.exe". Run reads the UpdateInstallRequest the agent wrote, takes the update
 * mutex, signals the agent's ready event and waits for the agent to exit. Install re-verifies the
 * signed envelope, verifies and stages the package, refuses files held by other applications,
 * moves each managed file into the client folder after moving the old one into a backup, starts the
 * new client with the health pipe and token, and waits for its UpdateHealthMessage. Any failure
 * once the agent has exited restores the backup, leaves an UpdateFailureRecord in the cache and
 * starts the previous client. Checkpoints and retries report through PortableUpdateInstallerTestHooks.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace dorvefen.hydra_connect.Update;

[SupportedOSPlatform("windows")]
public sealed class PortableUpdateInstaller
{
    private const int Attempts = 10;
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromMinutes(2);
    private readonly IReadOnlyDictionary<string, string> _trustedKeys;
    private readonly PortableUpdateInstallerTestHooks _hooks;
    /// <summary>Restart Manager's answer to which applications hold the given files.</summary>
    private readonly Func<IReadOnlyList<string>, IReadOnlyList<string>> _findApplications;

    public PortableUpdateInstaller()
        : this(UpdateTrust.Keys, new PortableUpdateInstallerTestHooks(), UpdateFileAccess.FindApplications)
    {
    }

    internal PortableUpdateInstaller(IReadOnlyDictionary<string, string> trustedKeys, PortableUpdateInstallerTestHooks hooks, Func<IReadOnlyList<string>, IReadOnlyList<string>> findApplications)
    {
        _trustedKeys = trustedKeys;
        _hooks = hooks;
        _findApplications = findApplications;
    }

    /// <summary>Returns 0 once the new client reported healthy, and 1 otherwise.</summary>
    public int Run(string requestPath)
    {
        UpdateInstallRequest request = ReadRequest(requestPath);
        using var mutex = new Mutex(false, request.UpdateMutexName);
        bool taken;
        try
        {
            taken = mutex.WaitOne(TimeSpan.FromMinutes(1));
        }
        catch (AbandonedMutexException)
        {
            taken = true;
        }
        if (!taken)
        {
            return 1;
        }
        try
        {
            _hooks.Checkpoint("mutex");
            // The agent waits on this event and exits once it is set; until then nothing is touched.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, request.ReadyEventName))
            {
                ready.Set();
            }
            if (!WaitForExit(request.ParentProcessId))
            {
                return 1;
            }
            _hooks.Checkpoint("agent-exited");
            return Install(request) ? 0 : 1;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    internal static UpdateInstallRequest ReadRequest(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length > ReleasePackageVerifier.MaximumEnvelopeBytes)
        {
            throw new InvalidDataException("The update request is unavailable.");
        }
        UpdateInstallRequest? request = JsonSerializer.Deserialize<UpdateInstallRequest>(File.ReadAllBytes(file.FullName), UpdateJson.Strict);
        if (request is null || request.SchemaVersion != 1 || new[]
            {
                request.InstallRoot, request.CacheRoot, request.EnvelopePath, request.PackagePath, request.Channel, request.ServerOrigin,
                request.CurrentVersion, request.ReadyEventName, request.HealthPipeName, request.HealthToken, request.UpdateMutexName
            }.Any(string.IsNullOrEmpty))
        {
            throw new InvalidDataException("The update request is invalid.");
        }
        return request;
    }

    /// <summary>Runs after the agent has exited, so every failure ends with the previous client started again.</summary>
    internal bool Install(UpdateInstallRequest request)
    {
        string installRoot = Path.GetFullPath(request.InstallRoot);
        string staging = Path.Combine(request.CacheRoot, "staging");
        string backup = Path.Combine(request.CacheRoot, "backup");
        string environment = request.Channel == "development" ? "Development" : "Production";
        // Each target in replacement order, with the backup of the file it replaced, if any.
        var replaced = new List<(string Target, string? Backup)>();
        string? version = null;
        Process? client = null;
        try
        {
            var envelope = new FileInfo(request.EnvelopePath);
            if (!envelope.Exists || envelope.Length > ReleasePackageVerifier.MaximumEnvelopeBytes)
            {
                throw new InvalidDataException("The update envelope is unavailable.");
            }
            VerifiedClientUpdate update = ReleasePackageVerifier.VerifyEnvelope(File.ReadAllBytes(envelope.FullName), _trustedKeys, request.Channel, new Uri(request.ServerOrigin));
            version = update.Manifest.Version;
            if (Version.Parse(version) <= Version.Parse(request.CurrentVersion))
            {
                throw new InvalidDataException("The update is not newer than the installed client.");
            }
            DeleteDirectory(staging);
            ReleasePackageManifest release = ReleasePackageVerifier.VerifyAndExtract(request.PackagePath, staging, update, environment, request.ServerOrigin).Manifest;
            _hooks.Checkpoint("verified");

            string[] names = release.ManagedFiles.Select(file => file.Path).Append(ReleasePackageVerifier.ReleaseManifestName).ToArray();
            ThrowIfFilesInUse(names.Select(name => ReleasePackageVerifier.ResolveInside(installRoot, name)).Where(File.Exists).ToArray());
            DeleteDirectory(backup);
            foreach (string name in names)
            {
                string target = ReleasePackageVerifier.ResolveInside(installRoot, name);
                string? saved = null;
                if (File.Exists(target))
                {
                    saved = ReleasePackageVerifier.ResolveInside(backup, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    Retry(() => File.Move(target, saved), _hooks.BeforeReplacementRetry);
                }
                replaced.Add((target, saved));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Retry(() => File.Move(ReleasePackageVerifier.ResolveInside(staging, name), target), _hooks.BeforeReplacementRetry);
            }
            _hooks.Checkpoint("replaced");

            string executable = Path.Combine(installRoot, release.Executable);
            using var pipe = new NamedPipeServerStream(request.HealthPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            client = Process.Start(new ProcessStartInfo(executable)
            {
                ArgumentList = { "--update-health", request.HealthPipeName, request.HealthToken },
                UseShellExecute = false,
                WorkingDirectory = installRoot
            }) ?? throw new InvalidOperationException("The new client did not start.");
            UpdateHealthMessage health = ReadHealth(pipe, client);
            if (health.SchemaVersion != 1 || health.Version != version || health.ExecutablePath is null || health.Token is null ||
                !string.Equals(Path.GetFullPath(health.ExecutablePath), executable, StringComparison.OrdinalIgnoreCase) ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(health.Token), Encoding.UTF8.GetBytes(request.HealthToken)))
            {
                throw new InvalidDataException("The new client reported an invalid health message.");
            }
            ReleasePackageVerifier.VerifyInstalledRelease(installRoot, version, environment, request.ServerOrigin);
            _hooks.Checkpoint("healthy");
            client.Dispose();
            DeleteDirectory(backup);
            DeleteDirectory(staging);
            return true;
        }
        catch (Exception exception)
        {
            _hooks.Checkpoint("rollback");
            if (client is not null)
            {
                // The unhealthy client still holds its files, which the restore must replace.
                if (!client.HasExited)
                {
                    client.Kill(entireProcessTree: true);
                    client.WaitForExit();
                }
                client.Dispose();
            }
            for (int index = replaced.Count - 1; index >= 0; index--)
            {
                (string target, string? saved) = replaced[index];
                Retry(() =>
                {
                    File.Delete(target);
                    if (saved is not null)
                    {
                        File.Move(saved, target);
                    }
                }, _hooks.BeforeReplacementRetry);
            }
            string message = exception switch
            {
                UpdateFilesInUseException blocked => UpdateFileAccess.BlockedMessage(blocked.BlockingApplications),
                InvalidDataException when replaced.Count == 0 => "UPDATE FAILED · PACKAGE VERIFICATION",
                _ => "UPDATE FAILED · ROLLED BACK"
            };
            File.WriteAllBytes(Path.Combine(request.CacheRoot, UpdateFailureRecord.FileName),
                JsonSerializer.SerializeToUtf8Bytes(new UpdateFailureRecord(1, version, message), UpdateJson.Strict));
            string previous = Path.Combine(installRoot, "Hydra Connect.exe");
            if (_hooks.StartPreviousClient is { } start)
            {
                start(previous);
            }
            else
            {
                Process.Start(new ProcessStartInfo(previous) { UseShellExecute = false, WorkingDirectory = installRoot })?.Dispose();
            }
            DeleteDirectory(backup);
            DeleteDirectory(staging);
            return false;
        }
    }

    /// <summary>
    /// Waits for the new client to connect and send one JSON message, then end its stream; a client
    /// that exits first, or a timeout, means no health was reported.
    /// </summary>
    private static UpdateHealthMessage ReadHealth(NamedPipeServerStream pipe, Process client)
    {
        using var timeout = new CancellationTokenSource(HealthTimeout);
        Task connected = pipe.WaitForConnectionAsync(timeout.Token);
        Task.WaitAny(connected, client.WaitForExitAsync(timeout.Token));
        if (!connected.IsCompletedSuccessfully)
        {
            throw new TimeoutException("The new client reported no health.");
        }
        using var message = new MemoryStream();
        byte[] buffer = new byte[4096];
        int read;
        while ((read = pipe.ReadAsync(buffer, timeout.Token).AsTask().GetAwaiter().GetResult()) > 0)
        {
            if (message.Length + read > buffer.Length)
            {
                throw new InvalidDataException("The health message is too large.");
            }
            message.Write(buffer, 0, read);
        }
        return JsonSerializer.Deserialize<UpdateHealthMessage>(message.ToArray(), UpdateJson.Strict) ?? throw new InvalidDataException("The health message is empty.");
    }

    /// <summary>The agent has just exited, so its files may be held for a few more seconds.</summary>
    private void ThrowIfFilesInUse(IReadOnlyList<string> paths)
    {
        for (int attempt = 1; ; attempt++)
        {
            IReadOnlyList<string> applications = _findApplications(paths);
            if (applications.Count == 0)
            {
                return;
            }
            if (attempt == Attempts)
            {
                throw new UpdateFilesInUseException(applications);
            }
            _hooks.BeforeAccessRetry?.Invoke(attempt);
            Thread.Sleep(500);
        }
    }

    private static void Retry(Action action, Action<int>? beforeRetry)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception exception) when (attempt < Attempts && exception is IOException or UnauthorizedAccessException)
            {
                beforeRetry?.Invoke(attempt);
                Thread.Sleep(500);
            }
        }
    }

    private static bool WaitForExit(int processId)
    {
        try
        {
            using var parent = Process.GetProcessById(processId);
            return parent.WaitForExit(TimeSpan.FromMinutes(1));
        }
        catch (ArgumentException)
        {
            // No process has this id any more: the agent has already exited.
            return true;
        }
    }

    private static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }
}
