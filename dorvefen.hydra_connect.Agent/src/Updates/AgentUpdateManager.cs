/*
 * Tracks the agent's update state and keeps one downloaded update package in a local cache. Start
 * launches RunAsync, which calls CheckAndDownloadAsync on a backoff schedule. DownloadAsync writes
 * the package to a ".partial" file, resumes it with a Range request, hashes the bytes as they
 * arrive, then renames the file into place and records its path and write time. All state sits
 * under _sync, and every change goes through SetState, which raises Changed. Maintenance
 * notifications cancel a running download through a replaceable token source and start a single
 * recheck when maintenance ends.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Networking;
using dorvefen.hydra_connect.Contracts;
using dorvefen.hydra_connect.Update;

namespace dorvefen.hydra_connect.Agent.Updates;

internal sealed partial class AgentUpdateManager : IAsyncDisposable
{
    /// <summary>
    /// Polled before a download starts, on a 503 response, and after every chunk read; true pauses
    /// the download.
    /// </summary>
    private readonly Func<bool> _maintenanceActive;
    /// <summary>
    /// Consulted only when allowMetered is false; true pauses the download before any request is
    /// sent.
    /// </summary>
    private readonly Func<bool> _meteredOrUnknown;
    private readonly HttpClient _http;
    private readonly Uri _serverOrigin;
    private readonly string _channel;
    private readonly string _environment;
    private readonly string _currentVersion;
    /// <summary>
    /// An empty key set disables the manager: the constructor sets Disabled without touching the
    /// cache, and Start and NotifyMaintenanceChanged return at once.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _trustedKeys;
    private readonly SemaphoreSlim _operation = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _sync = new();
    private readonly string _cacheRoot;
    /// <summary>
    /// Set only after the cache root passes its checks and the stale cleanup succeeds; while false,
    /// no worker or recheck ever starts.
    /// </summary>
    private readonly bool _cacheUsable;
    /// <summary>
    /// Cancelled when maintenance begins and replaced when it ends. It is always read under _sync,
    /// so each download links to whichever instance is current.
    /// </summary>
    private CancellationTokenSource _maintenanceStop = new();
    private Task? _worker;
    private Task? _maintenanceRecheck;
    private AgentUpdateState _state;
    private VerifiedClientUpdate? _available;
    private string? _envelopePath;
    private string? _packagePath;
    /// <summary>
    /// The package file's last-write time, recorded together with _packagePath at verification and
    /// cleared with _available.
    /// </summary>
    private long? _verifiedPackageLastWriteUtcTicks;
    private EntityTagHeaderValue? _envelopeTag;
    /// <summary>
    /// Set by ReserveInstallationPreparation and cleared by CancelInstallationPreparation, so only
    /// one preparation can be reserved at a time.
    /// </summary>
    private bool _installationPreparationReserved;
    private string? _preparedRunnerPath;
    private string? _preparedRequestPath;
    public event Action? Changed;
    public AgentUpdateState State { get { lock(_sync) return _state; } }
    public string CacheRoot => _cacheRoot;
    /// <summary>
    /// True when updates are disabled, or when a worker exists and has not finished; false before
    /// Start and after the worker ends.
    /// </summary>
    internal bool IsReadyForStartupHealth => _trustedKeys.Count == 0 || _worker?.IsCompleted == false;

    /// <summary>
    /// Uses the production channel, the system metered-connection check, and a cache folder under
    /// the user's local application data.
    /// </summary>
    public AgentUpdateManager(
        Func<bool> maintenanceActive,
        HttpMessageHandler? handler = null)
        : this(
            maintenanceActive,
            WindowsNetworkCostPolicy.IsMeteredOrUnknown,
            new Uri("https://update-server.example/"),
            UpdateTrust.Channel,
            ProductVersion.Current,
            UpdateTrust.Keys,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AgentBuild.DataDirectoryName, "updates"),
            handler)
    {
    }

    internal AgentUpdateManager(
        Func<bool> maintenanceActive,
        Func<bool> meteredOrUnknown,
        Uri serverOrigin,
        string channel,
        string currentVersion,
        IReadOnlyDictionary<string, string> trustedKeys,
        string cacheRoot,
        HttpMessageHandler? handler = null)
    {
        _maintenanceActive = maintenanceActive;
        _meteredOrUnknown = meteredOrUnknown;
        _serverOrigin = serverOrigin;
        _channel = channel;
        // Only "production" and "development" are accepted, and GetRegularCheckDelay accepts the
        // same two. Any other value throws here, before the HTTP client is created.
        _environment = channel switch
        {
            "production" => "Production",
            "development" => "Development",
            _ => throw new ArgumentException("The update channel is invalid.", nameof(channel))
        };
        _currentVersion = currentVersion;
        _trustedKeys = trustedKeys;
        _cacheRoot = Path.GetFullPath(cacheRoot);
        // The default handler follows no redirects and does no decompression. The download rejects
        // any Content-Encoding and counts raw bytes against the signed size, so decompression must
        // stay off.
        HttpMessageHandler innerHandler = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        };
        // No client-wide timeout is set; each download instead bounds itself with its own one-hour
        // CancelAfter.
        _http = new(innerHandler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Disabled: the cache is never created or checked, and _cacheUsable stays false.
        if(trustedKeys.Count == 0)
        {
            _state = new(AgentUpdatePhase.Disabled, "");
            return;
        }
        try
        {
            // Passing the root as both arguments validates the root itself and creates it if it is
            // missing.
            EnsureSafeCacheDirectory(_cacheRoot, _cacheRoot);
            // Removes runner and request folders left behind by an earlier process before anything
            // else uses the cache.
            CleanupStaleExecutionArtifacts();
            // A failure recorded by an earlier run becomes the starting state, and RunAsync then
            // waits 30 seconds instead of 5.
            _state = ReadPreviousFailure(_cacheRoot) ?? AgentUpdateState.Idle;
            _cacheUsable = true;
        }
        catch(Exception exception) when(exception is IOException or
            UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            // Any cache problem leaves _cacheUsable false, so the manager reports Failed and never
            // starts its worker.
            _state = new(AgentUpdatePhase.Failed, "UPDATE FAILED · UNSAFE CACHE");
        }
    }

    public void Start()
    {
        if(_trustedKeys.Count == 0 || !_cacheUsable) return;
        // The ??= makes repeated Start calls share the same single worker task.
        _worker ??= Task.Run(RunAsync);
    }

    public void NotifyMaintenanceChanged(bool active)
    {
        if(_trustedKeys.Count == 0 || !_cacheUsable) return;
        // Entering maintenance cancels the current stop source, which also cancels any download
        // whose linked token includes it.
        if(active)
        {
            lock(_sync)
            {
                if(!_maintenanceStop.IsCancellationRequested)
                    _maintenanceStop.Cancel();
            }
            SetState(new(AgentUpdatePhase.PausedMaintenance,
                "UPDATE PAUSED · MAINTENANCE", _available?.Manifest.Version));
            return;
        }

        lock(_sync)
        {
            // Leaving maintenance acts only after a pause. A fresh source replaces the cancelled
            // one, so later downloads are not cancelled the moment they start.
            if(!_maintenanceStop.IsCancellationRequested) return;
            _maintenanceStop.Dispose();
            _maintenanceStop = new();
        }
        lock(_sync)
        {
            if(_lifetime.IsCancellationRequested) return;
            // Only one recheck runs at a time; an end-of-maintenance notice that arrives while a
            // recheck is still running starts nothing.
            if(_maintenanceRecheck is null || _maintenanceRecheck.IsCompleted)
            {
                _maintenanceRecheck = Task.Run(async () =>
                {
                    try
                    {
                        // The recheck never allows metered downloads. Cancellation from lifetime
                        // is swallowed, and any other exception stays on the task.
                        await CheckAndDownloadAsync(allowMetered: false, _lifetime.Token);
                    }
                    catch(OperationCanceledException) when(_lifetime.IsCancellationRequested)
                    {
                    }
                });
            }
        }
    }

    /// <summary>
    /// A manual check in which the caller decides whether a metered connection may be used.
    /// </summary>
    public Task CheckNowAsync(bool allowMetered, CancellationToken cancellationToken) =>
        CheckAndDownloadAsync(allowMetered, cancellationToken);

    /// <summary>
    /// Both the test and the set happen inside one lock, so two concurrent callers cannot both
    /// reserve.
    /// </summary>
    public void ReserveInstallationPreparation()
    {
        lock(_sync)
        {
            if(_installationPreparationReserved)
            {
                throw new InvalidOperationException(
                    "An update installation is already being prepared.");
            }
            if(_state.Phase != AgentUpdatePhase.Ready
                || _available is null
                || _envelopePath is null
                || _packagePath is null)
            {
                throw new InvalidOperationException(
                    "No verified client update is ready.");
            }
            _installationPreparationReserved = true;
        }
    }

    public void CancelInstallationPreparation()
    {
        VerifiedClientUpdate? update;
        string? packagePath;
        string? runnerPath;
        string? requestPath;
        // Takes a snapshot and clears the prepared paths under the lock; the slow file deletions
        // and the state change happen outside it.
        lock(_sync)
        {
            // A refused reservation has nothing to undo, and the state stays as it is.
            if(!_installationPreparationReserved) return;
            _installationPreparationReserved = false;
            update = _available;
            packagePath = _packagePath;
            runnerPath = _preparedRunnerPath;
            requestPath = _preparedRequestPath;
            _preparedRunnerPath = null;
            _preparedRequestPath = null;
        }
        if(runnerPath is not null) TryDeleteFile(runnerPath);
        if(requestPath is not null) TryDeleteFile(requestPath);
        // Maintenance takes priority, then a missing update gives NoUpdate. Otherwise only the
        // file size is checked: with a signed size of 1000, a 990-byte file gives Failed and a
        // 1000-byte file gives Ready at 100%.
        SetState(_maintenanceActive()
            ? new(AgentUpdatePhase.PausedMaintenance,
                "UPDATE PAUSED · MAINTENANCE", update?.Manifest.Version)
            : update is null
            ? AgentUpdateState.NoUpdate
            : !HasExpectedPackageFile(packagePath, update.Manifest.PackageSize)
            ? new(AgentUpdatePhase.Failed,
                "UPDATE FAILED · PACKAGE VERIFICATION", update.Manifest.Version)
            : new(AgentUpdatePhase.Ready, "UPDATE v" + update.Manifest.Version + " READY",
                update.Manifest.Version, 100, update.Manifest.ReleaseNotes));
    }

    private async Task RunAsync()
    {
        try
        {
            // Waits 30 seconds before the first check if construction left the state as Failed,
            // and 5 seconds otherwise.
            await Task.Delay(
                State.Phase == AgentUpdatePhase.Failed
                    ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(5),
                _lifetime.Token);
            var failures = 0;
            while(!_lifetime.IsCancellationRequested)
            {
                try
                {
                    await CheckAndDownloadAsync(allowMetered: false, _lifetime.Token);
                    // Counts consecutive checks that end in Failed; any other resulting phase
                    // resets the count to zero.
                    failures = State.Phase == AgentUpdatePhase.Failed ? failures + 1 : 0;
                }
                catch(OperationCanceledException) when(_lifetime.IsCancellationRequested)
                {
                    return;
                }
                // Backoff schedule: one failure waits 15 minutes, two wait an hour, three or more
                // wait 3 hours, and zero uses the channel's jittered regular interval.
                switch(failures)
                {
                    case 1: await Task.Delay(TimeSpan.FromMinutes(15), _lifetime.Token); break;
                    case 2: await Task.Delay(TimeSpan.FromHours(1), _lifetime.Token); break;
                    default:
                        if(failures >= 3)
                            await Task.Delay(TimeSpan.FromHours(3), _lifetime.Token);
                        else
                            await Task.Delay(GetRegularCheckDelay(_channel),
                                _lifetime.Token);
                        break;
                }
            }
        }
        catch(OperationCanceledException) when(_lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// The steps run in a fixed order: pause checks, reuse of a finished file, validation of the
    /// partial file, the request, response validation, streaming, final verification, and the
    /// rename.
    /// </summary>
    private async Task DownloadAsync(
        VerifiedClientUpdate update,
        bool allowMetered,
        CancellationToken cancellationToken)
    {
        // Both pause checks return before the cache is touched, so an earlier partial file stays
        // in place for a later resume.
        if(_maintenanceActive())
        {
            SetState(new AgentUpdateState(
                AgentUpdatePhase.PausedMaintenance,
                "UPDATE PAUSED · MAINTENANCE", update.Manifest.Version));
            return;
        }
        if(!allowMetered && _meteredOrUnknown())
        {
            SetState(new AgentUpdateState(
                AgentUpdatePhase.DownloadPaused,
                "DOWNLOAD PAUSED · METERED CONNECTION",
                update.Manifest.Version,
                ReleaseNotes: update.Manifest.ReleaseNotes));
            return;
        }
        // Each version gets its own folder, and the file name is the last segment of the package
        // URI's path.
        var packageDirectory = Path.Combine(_cacheRoot, "packages", update.Manifest.Version);
        EnsureSafeCacheDirectory(_cacheRoot, packageDirectory);
        var destination = Path.Combine(packageDirectory,
            Path.GetFileName(update.PackageUri.AbsolutePath));
        EnsureSafeCacheFile(_cacheRoot, destination, allowMissing: true);
        // A finished file that already matches both the signed size and the hash is reused without
        // any network request.
        if(File.Exists(destination) &&
            new FileInfo(destination).Length == update.Manifest.PackageSize &&
            HashEquals(destination, update.Manifest.PackageSha256))
        {
            MarkPackageVerified(destination);
            SetState(new(AgentUpdatePhase.Ready,
                "UPDATE v" + update.Manifest.Version + " READY",
                update.Manifest.Version, 100,
                update.Manifest.ReleaseNotes));
            return;
        }
        var partial = destination + ".partial";
        EnsureSafeCacheFile(_cacheRoot, partial, allowMissing: true);
        var existingLength = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        // A partial file that is larger than the signed size, or full-sized with the wrong hash,
        // is discarded. For example, with a size of 1000, a 1200-byte partial file is deleted and
        // the download starts again from 0.
        if(existingLength > update.Manifest.PackageSize ||
            (existingLength == update.Manifest.PackageSize &&
             !HashEquals(partial, update.Manifest.PackageSha256)))
        {
            File.Delete(partial);
            existingLength = 0;
        }
        // Reaching this point at full size means the hash already matched, so the partial file is
        // promoted without downloading.
        if(existingLength == update.Manifest.PackageSize)
        {
            File.Move(partial, destination, overwrite: true);
            MarkPackageVerified(destination);
            SetState(new(AgentUpdatePhase.Ready,
                "UPDATE v" + update.Manifest.Version + " READY",
                update.Manifest.Version, 100,
                update.Manifest.ReleaseNotes));
            return;
        }
        SetState(new(AgentUpdatePhase.Downloading,
            "DOWNLOADING UPDATE v" + update.Manifest.Version,
            update.Manifest.Version, 0, update.Manifest.ReleaseNotes));
        // The download stops on caller cancellation, on disposal, when maintenance begins, or
        // after one hour, whichever comes first.
        using var downloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token, GetMaintenanceStopToken());
        downloadCancellation.CancelAfter(TimeSpan.FromHours(1));
        using var request = new HttpRequestMessage(HttpMethod.Get, update.PackageUri);
        // Requests only the missing tail, an open-ended range starting at the current length.
        if(existingLength > 0)
            request.Headers.Range = new(existingLength, null);
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, downloadCancellation.Token);
        // A 503 body is read up to 16 KiB. The download pauses only if maintenance is active or
        // the body is recognized as a maintenance reply; otherwise the status check below rejects
        // the response.
        if(response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            var body = await ReadBoundedAsync(
                response.Content, 16 * 1024, downloadCancellation.Token);
            if(_maintenanceActive() ||
                ServerApiClient.IsMaintenanceUnavailable(Encoding.UTF8.GetString(body)))
            {
                SetState(new AgentUpdateState(
                    AgentUpdatePhase.PausedMaintenance,
                    "UPDATE PAUSED · MAINTENANCE", update.Manifest.Version));
                return;
            }
        }
        var resumed = existingLength > 0 &&
            response.StatusCode == HttpStatusCode.PartialContent;
        // The server ignored the range and sent the whole file, so the download restarts from zero
        // and the file is opened with Create instead of Append.
        if(existingLength > 0 && response.StatusCode == HttpStatusCode.OK)
            existingLength = 0;
        else if(resumed &&
            (response.Content.Headers.ContentRange is not
                { From: { } from, To: { } to, Length: { } length } ||
             from != existingLength || to < from ||
             length != update.Manifest.PackageSize ||
             to >= update.Manifest.PackageSize ||
             response.Content.Headers.ContentLength is { } lengthHeader &&
             lengthHeader != update.Manifest.PackageSize - existingLength))
        {
            throw new InvalidDataException("The resumed update package response is invalid.");
        }
        // A full reply must be 200, with no content encoding, and any Content-Length must equal
        // the signed size.
        if((!resumed && response.StatusCode != HttpStatusCode.OK) ||
            response.Content.Headers.ContentEncoding.Count != 0 ||
            !resumed && response.Content.Headers.ContentLength is { } fullLength &&
            fullLength != update.Manifest.PackageSize)
        {
            throw new InvalidDataException("The update package response is invalid.");
        }
        var downloaded = existingLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // When resuming, the hash is first fed the bytes already on disk, so the final digest
        // covers the whole file.
        if(existingLength > 0) AppendFileToHash(partial, hash);
        await using(var source = await response.Content.ReadAsStreamAsync(downloadCancellation.Token))
        {
            // WriteThrough and the explicit flushes push the bytes to disk, so a later resume does
            // not depend on data lost from a cache.
            await using var target = new FileStream(partial,
                existingLength > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 64 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous);
            var buffer = new byte[64 * 1024];
            var lastPercentage = -1;
            while(true)
            {
                var read = await source.ReadAsync(buffer, downloadCancellation.Token);
                if(read <= 0) break;
                // The maintenance check runs before each chunk is written. Returning here closes
                // the file and keeps the partial bytes for a later resume.
                if(_maintenanceActive())
                {
                    SetState(new AgentUpdateState(
                        AgentUpdatePhase.PausedMaintenance,
                        "UPDATE PAUSED · MAINTENANCE", update.Manifest.Version));
                    return;
                }
                downloaded += read;
                // The size cap is checked before the write, so the file never grows past the
                // signed size.
                if(downloaded > update.Manifest.PackageSize)
                    throw new InvalidDataException("The update package exceeds its signed size.");
                await target.WriteAsync(buffer.AsMemory(0, read), downloadCancellation.Token);
                hash.AppendData(buffer, 0, read);
                // For example, 250 of 1000 bytes gives 25. State is reported only when the whole
                // percentage changes, so there are at most about a hundred updates.
                var percentage = (int)(downloaded * 100L / update.Manifest.PackageSize);
                if(percentage != lastPercentage)
                {
                    lastPercentage = percentage;
                    SetState(new(AgentUpdatePhase.Downloading,
                        $"DOWNLOADING UPDATE v{update.Manifest.Version} · {percentage}%",
                        update.Manifest.Version, percentage, update.Manifest.ReleaseNotes));
                }
            }
            await target.FlushAsync(downloadCancellation.Token);
            target.Flush(flushToDisk: true);
        }
        // Both the byte count and the digest must match. A failure deletes the partial file, so
        // the next attempt starts from zero.
        if(downloaded != update.Manifest.PackageSize ||
            !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),
                Convert.FromHexString(update.Manifest.PackageSha256)))
        {
            TryDeleteFile(partial);
            throw new InvalidDataException("The downloaded update package failed verification.");
        }
        // The file takes its final name only after verification, replacing any older file with
        // that name.
        File.Move(partial, destination, overwrite: true);
        MarkPackageVerified(destination);
        SetState(new(AgentUpdatePhase.Ready,
            "UPDATE v" + update.Manifest.Version + " READY",
            update.Manifest.Version, 100, update.Manifest.ReleaseNotes));
    }

    /// <summary>
    /// Forgets the update and the cached package paths, then deletes every version folder, because
    /// a null keepVersion matches no folder name.
    /// </summary>
    private void ClearAvailable()
    {
        lock(_sync)
        {
            _available = null;
            _envelopePath = null;
            _packagePath = null;
            _verifiedPackageLastWriteUtcTicks = null;
            _envelopeTag = null;
        }
        CleanupPackageCache(null);
        SetState(AgentUpdateState.NoUpdate);
    }

    /// <summary>
    /// The state is assigned under the lock, but Changed is raised outside it, on the caller's
    /// thread.
    /// </summary>
    private void SetState(AgentUpdateState value)
    {
        lock(_sync) _state = value;
        Changed?.Invoke();
    }

    /// <summary>
    /// Expects hex text; Convert.FromHexString throws on invalid hex. FixedTimeEquals returns false
    /// when the lengths differ.
    /// </summary>
    private static bool HashEquals(string path, string expected)
    {
        using var file = File.OpenRead(path);
        return CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(file), Convert.FromHexString(expected));
    }

    /// <summary>
    /// Reads the file in 64 KiB stack-buffer chunks until a zero-length read, feeding each chunk to
    /// the incremental hash.
    /// </summary>
    private static void AppendFileToHash(string path, IncrementalHash hash)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        Span<byte> buffer = stackalloc byte[64 * 1024];
        while(true)
        {
            var read = input.Read(buffer);
            if(read == 0) break;
            hash.AppendData(buffer[..read]);
        }
    }

    /// <summary>
    /// Checks only existence and length, not the hash. Blank paths and file-access errors return
    /// false.
    /// </summary>
    private static bool HasExpectedPackageFile(string? path, long expectedSize)
    {
        if(string.IsNullOrWhiteSpace(path)) return false;
        try { return File.Exists(path) && new FileInfo(path).Length == expectedSize; }
        catch(Exception exception) when(exception is IOException or
            UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Records the verified path together with its last-write time under the lock, so the two
    /// values always belong to the same file.
    /// </summary>
    private void MarkPackageVerified(string path)
    {
        var lastWriteUtcTicks = File.GetLastWriteTimeUtc(path).Ticks;
        lock(_sync)
        {
            _packagePath = path;
            _verifiedPackageLastWriteUtcTicks = lastWriteUtcTicks;
        }
    }

    /// <summary>
    /// Rejects a declared length above the maximum straight away, and also counts the bytes
    /// actually read, because the header can be missing or inaccurate.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        int maximum,
        CancellationToken cancellationToken)
    {
        if(content.Headers.ContentLength is { } length && length > maximum)
            throw new InvalidDataException("The update response is too large.");
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            if(output.Length + read > maximum)
                throw new InvalidDataException("The update response is too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Writes to a unique temporary file, forces it to disk, then renames it over the target. After
    /// a successful rename, the finally block finds no temporary file to delete.
    /// </summary>
    private static void WriteAtomic(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using(var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                output.Write(content);
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            TryDeleteFile(temporary);
        }
    }

    /// <summary>
    /// Creates a uniquely named file, writes one byte, and lets DeleteOnClose remove it. Failures
    /// are rethrown as InvalidOperationException with the original as the inner exception.
    /// </summary>
    private static void ProbeWritableDirectory(string path)
    {
        var probe = Path.Combine(path,
            ".hydra-update-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using var output = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1, FileOptions.DeleteOnClose);
            output.WriteByte(0);
            output.Flush(flushToDisk: true);
        }
        catch(Exception exception) when(exception is IOException or
            UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                "The portable client folder is not writable.", exception);
        }
        finally
        {
            TryDeleteFile(probe);
        }
    }

    /// <summary>
    /// Next excludes its upper bound, so development waits 50 to 70 seconds and production waits
    /// 345 to 375 minutes.
    /// </summary>
    internal static TimeSpan GetRegularCheckDelay(string channel) => channel switch
    {
        "development" => TimeSpan.FromSeconds(60 + Random.Shared.Next(-10, 11)),
        "production" => TimeSpan.FromMinutes(360 + Random.Shared.Next(-15, 16)),
        _ => throw new ArgumentOutOfRangeException(nameof(channel), "The update channel is invalid.")
    };

    /// <summary>
    /// Every exception is swallowed, so cleanup never interrupts the caller.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if(File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if(Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { }
    }

    /// <summary>
    /// Each folder that exists is validated before the recursive delete. A validation failure
    /// propagates, and the constructor turns it into the Failed state.
    /// </summary>
    private void CleanupStaleExecutionArtifacts()
    {
        foreach(var name in new[]
        {
            "runner", "recovery-runner", "requests", "recovery-requests"
        })
        {
            var directory = Path.Combine(_cacheRoot, name);
            if(!Directory.Exists(directory)) continue;
            EnsureSafeCacheDirectory(_cacheRoot, directory);
            TryDeleteDirectory(directory);
        }
    }

    /// <summary>
    /// The version name is compared ordinally with each folder name; the folder that matches
    /// keepVersion is kept.
    /// </summary>
    private void CleanupPackageCache(string? keepVersion)
    {
        var packages = Path.Combine(_cacheRoot, "packages");
        if(!Directory.Exists(packages)) return;
        EnsureSafeCacheDirectory(_cacheRoot, packages);
        foreach(var directory in Directory.EnumerateDirectories(
            packages, "*", SearchOption.TopDirectoryOnly))
        {
            EnsureSafeCacheDirectory(_cacheRoot, directory);
            if(!string.Equals(Path.GetFileName(directory), keepVersion, StringComparison.Ordinal))
                TryDeleteDirectory(directory);
        }
    }

    private CancellationToken GetMaintenanceStopToken()
    {
        lock(_sync)
        {
            return _maintenanceStop.Token;
        }
    }

    /// <summary>
    /// Both paths are normalized and stripped of trailing separators before comparison. Network
    /// paths and non-local drive types are rejected. Appending a separator before the prefix test
    /// stops a sibling such as "updates2" from matching "updates". Reparse points are checked both
    /// before and after the directory is created.
    /// </summary>
    private static void EnsureSafeCacheDirectory(string cacheRoot, string directory)
    {
        cacheRoot = Path.GetFullPath(cacheRoot).TrimEnd(
            Path.DirectorySeparatorChar);
        directory = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar);
        var localVolume = !cacheRoot.StartsWith(@"\\", StringComparison.Ordinal) &&
            new DriveInfo(Path.GetPathRoot(cacheRoot)!).DriveType is
                DriveType.Fixed or DriveType.Removable or DriveType.Ram;
        if(!localVolume || !string.Equals(
            directory,
            cacheRoot, StringComparison.OrdinalIgnoreCase) &&
            !directory.StartsWith(cacheRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            HasReparseComponent(directory))
        {
            throw new InvalidDataException("The client update cache path is unsafe.");
        }
        Directory.CreateDirectory(directory);
        if(HasReparseComponent(directory))
            throw new InvalidDataException("The client update cache path is unsafe.");
    }

    /// <summary>
    /// The parent folder is validated and created first. A missing file passes only when
    /// allowMissing is true, and an existing file must not be a reparse point.
    /// </summary>
    private static void EnsureSafeCacheFile(
        string cacheRoot,
        string path,
        bool allowMissing)
    {
        path = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(path)
            ?? throw new InvalidDataException("The client update cache file has no parent directory.");
        EnsureSafeCacheDirectory(cacheRoot, directory);
        if(allowMissing && !File.Exists(path))
            return;
        if(!File.Exists(path) || HasReparseComponent(path))
            throw new InvalidDataException("The client update cache file is unsafe.");
    }

    /// <summary>
    /// Checks the path itself, ignoring the case where it does not exist, then walks up through
    /// every existing ancestor. Any reparse attribute found along the way returns true.
    /// </summary>
    private static bool HasReparseComponent(string path)
    {
        path = Path.GetFullPath(path);
        try
        {
            if((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                return true;
        }
        catch(Exception exception) when(exception is FileNotFoundException or
            DirectoryNotFoundException)
        {
        }
        var current = new DirectoryInfo(Directory.Exists(path)
            ? path : Path.GetDirectoryName(path)!);
        while(current is not null)
        {
            if(current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                return true;
            current = current.Parent;
        }
        return false;
    }

    /// <summary>
    /// Cancels first, then waits for the worker and the recheck to finish, and only then disposes
    /// the client and token sources that they use.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        Task? maintenanceRecheck;
        lock(_sync)
        {
            _maintenanceStop.Cancel();
            maintenanceRecheck = _maintenanceRecheck;
        }
        // However a task ended, the disposals below still run.
        if(_worker is not null)
        {
            try { await _worker; }
            catch(Exception) { }
        }
        if(maintenanceRecheck is not null)
        {
            try { await maintenanceRecheck; }
            catch(Exception) { }
        }
        _http.Dispose();
        lock(_sync)
        {
            _maintenanceStop.Dispose();
        }
        _operation.Dispose();
        _lifetime.Dispose();
    }

}
