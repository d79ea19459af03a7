/*
 * Part of AgentUpdateManager. CheckAndDownloadAsync fetches the signed envelope of the
 * channel from the update origin, verifies it with the trusted keys, keeps it in the package cache
 * beside the package, and downloads the package it names through DownloadAsync; a version that is
 * not newer clears the cache instead. Every failure of a check or a download ends in the Failed
 * state and only lifetime cancellation leaves the method. DownloadOnMeteredConnectionAsync is the
 * user's consent to download the verified update on a metered connection. PrepareInstallation
 * copies the updater into runner/ and writes its UpdateInstallRequest into requests/.
 * ReadPreviousFailure turns the record the updater leaves after a failed installation into the
 * starting state.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Networking;
using dorvefen.hydra_connect.Contracts;
using dorvefen.hydra_connect.Update;

namespace dorvefen.hydra_connect.Agent.Updates;

internal sealed partial class AgentUpdateManager
{
    private const string UpdaterExecutable = "Hydra Connect Updater.exe";

    /// <summary>The portable client folder the updater replaces: the folder of this program.</summary>
    internal string InstallRoot { get; init; } = AppContext.BaseDirectory;

    public Task DownloadOnMeteredConnectionAsync(CancellationToken cancellationToken) =>
        RunOperationAsync(token =>
        {
            VerifiedClientUpdate? update;
            lock(_sync)
                update = _state.Phase == AgentUpdatePhase.DownloadPaused ? _available : null;
            return update is null
                ? Task.CompletedTask
                : DownloadAsync(update, allowMetered: true, token);
        }, cancellationToken);

    private Task CheckAndDownloadAsync(bool allowMetered, CancellationToken cancellationToken) =>
        RunOperationAsync(async token =>
        {
            var update = await FetchEnvelopeAsync(token);
            if(update is not null) await DownloadAsync(update, allowMetered, token);
        }, cancellationToken);

    /// <summary>
    /// Runs one check or download at a time. Nothing runs without a key or a usable cache.
    /// Cancellation by maintenance leaves the paused state; any other failure becomes Failed, which
    /// RunAsync counts for its backoff.
    /// </summary>
    private async Task RunOperationAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken)
    {
        if(_trustedKeys.Count == 0 || !_cacheUsable) return;
        await _operation.WaitAsync(cancellationToken);
        try
        {
            // A prepared installation keeps its package and its state until it is cancelled.
            lock(_sync) if(_installationPreparationReserved) return;
            await operation(cancellationToken);
        }
        catch(OperationCanceledException) when(_lifetime.IsCancellationRequested)
        {
            throw;
        }
        catch(OperationCanceledException) when(_maintenanceActive())
        {
            SetState(new(AgentUpdatePhase.PausedMaintenance,
                "UPDATE PAUSED · MAINTENANCE", State.Version));
        }
        catch(Exception exception)
        {
            SetState(new(AgentUpdatePhase.Failed, exception switch
            {
                HttpRequestException or OperationCanceledException =>
                    "UPDATE FAILED · SERVER UNREACHABLE",
                InvalidDataException => "UPDATE FAILED · VERIFICATION",
                _ => "UPDATE FAILED · CACHE"
            }, State.Version));
        }
        finally
        {
            _operation.Release();
        }
    }

    /// <summary>
    /// Returns the verified update to download, or null when there is none or maintenance paused
    /// the check. An unchanged envelope (304 to the stored ETag) keeps the update verified before.
    /// </summary>
    private async Task<VerifiedClientUpdate?> FetchEnvelopeAsync(
        CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(1));
        using var request = new HttpRequestMessage(HttpMethod.Get,
            new Uri(_serverOrigin, "client-updates/" + _channel + "/envelope.json"));
        VerifiedClientUpdate? available;
        lock(_sync)
        {
            available = _available;
            if(available is not null && _envelopeTag is not null)
                request.Headers.IfNoneMatch.Add(_envelopeTag);
        }
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if(response.StatusCode == HttpStatusCode.NotModified && available is not null)
            return available;
        if(response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent)
        {
            ClearAvailable();
            return null;
        }
        if(response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            var body = await ReadBoundedAsync(response.Content, 16 * 1024, timeout.Token);
            if(_maintenanceActive() ||
                ServerApiClient.IsMaintenanceUnavailable(Encoding.UTF8.GetString(body)))
            {
                SetState(new(AgentUpdatePhase.PausedMaintenance,
                    "UPDATE PAUSED · MAINTENANCE", available?.Manifest.Version));
                return null;
            }
        }
        if(response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("The update server refused the update check.",
                null, response.StatusCode);
        var envelope = await ReadBoundedAsync(response.Content,
            ReleasePackageVerifier.MaximumEnvelopeBytes, timeout.Token);
        var update = ReleasePackageVerifier.VerifyEnvelope(
            envelope, _trustedKeys, _channel, _serverOrigin);
        if(ProductVersion.IsAtLeast(_currentVersion, update.Manifest.Version))
        {
            ClearAvailable();
            return null;
        }
        // The envelope is kept in the version's package folder, so clearing the cache removes both.
        var envelopePath = Path.Combine(_cacheRoot, "packages", update.Manifest.Version,
            "update-envelope.json");
        EnsureSafeCacheFile(_cacheRoot, envelopePath, allowMissing: true);
        CleanupPackageCache(update.Manifest.Version);
        WriteAtomic(envelopePath, envelope);
        lock(_sync)
        {
            if(_available?.Manifest.Version != update.Manifest.Version)
            {
                _packagePath = null;
                _verifiedPackageLastWriteUtcTicks = null;
            }
            _available = update;
            _envelopePath = envelopePath;
            _envelopeTag = response.Headers.ETag;
        }
        return update;
    }

    /// <summary>
    /// Runs after ReserveInstallationPreparation. The package must still be the file that was
    /// verified; the updater is started from the cache, so it can replace its own file in the
    /// client folder. CancelInstallationPreparation deletes the runner and the request again.
    /// </summary>
    public PreparedAgentUpdate PrepareInstallation()
    {
        VerifiedClientUpdate? update;
        string? envelopePath;
        string? packagePath;
        long? verifiedTicks;
        lock(_sync)
        {
            if(!_installationPreparationReserved)
                throw new InvalidOperationException("No verified client update is ready.");
            update = _available;
            envelopePath = _envelopePath;
            packagePath = _packagePath;
            verifiedTicks = _verifiedPackageLastWriteUtcTicks;
        }
        if(update is null || envelopePath is null || packagePath is null)
            throw new InvalidOperationException("No verified client update is ready.");
        if(!HasExpectedPackageFile(packagePath, update.Manifest.PackageSize) ||
            File.GetLastWriteTimeUtc(packagePath).Ticks != verifiedTicks)
            throw new InvalidDataException("The update package changed after its verification.");
        var installRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstallRoot));
        ProbeWritableDirectory(installRoot);
        var id = Guid.NewGuid().ToString("N");
        var runnerPath = Path.Combine(_cacheRoot, "runner", UpdaterExecutable);
        var requestPath = Path.Combine(_cacheRoot, "requests", id + ".json");
        EnsureSafeCacheFile(_cacheRoot, runnerPath, allowMissing: true);
        EnsureSafeCacheFile(_cacheRoot, requestPath, allowMissing: true);
        lock(_sync)
        {
            _preparedRunnerPath = runnerPath;
            _preparedRequestPath = requestPath;
        }
        File.Copy(Path.Combine(installRoot, UpdaterExecutable), runnerPath, overwrite: true);
        var request = new UpdateInstallRequest(1, installRoot, _cacheRoot, envelopePath,
            packagePath, _channel, _serverOrigin.AbsoluteUri, _currentVersion,
            Environment.ProcessId, "Local\\dorvefen.hydra_connect.Agent.UpdateReady." + id,
            "dorvefen.hydra_connect.Agent.UpdateHealth." + id,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), AgentBuild.UpdateMutexName);
        WriteAtomic(requestPath, JsonSerializer.SerializeToUtf8Bytes(request, UpdateJson.Strict));
        SetState(new(AgentUpdatePhase.Installing,
            "INSTALLING UPDATE v" + update.Manifest.Version, update.Manifest.Version, 100,
            update.Manifest.ReleaseNotes));
        return new(new ProcessStartInfo(runnerPath)
        {
            ArgumentList = { requestPath },
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(runnerPath)!
        }, request.ReadyEventName, update.Manifest.Version, update.Manifest.ReleaseNotes);
    }

    /// <summary>
    /// Reads and removes the record a failed installation left, so it becomes the starting state
    /// once.
    /// </summary>
    private static AgentUpdateState? ReadPreviousFailure(string cacheRoot)
    {
        var path = Path.Combine(cacheRoot, UpdateFailureRecord.FileName);
        if(!File.Exists(path)) return null;
        EnsureSafeCacheFile(cacheRoot, path, allowMissing: false);
        UpdateFailureRecord? record;
        try
        {
            if(new FileInfo(path).Length > 16 * 1024)
                throw new InvalidDataException("The update failure record is too large.");
            record = JsonSerializer.Deserialize<UpdateFailureRecord>(
                File.ReadAllBytes(path), UpdateJson.Strict);
        }
        catch(JsonException exception)
        {
            throw new InvalidDataException("The update failure record is invalid.", exception);
        }
        finally
        {
            File.Delete(path);
        }
        if(record is not { SchemaVersion: 1, Message.Length: > 0 })
            throw new InvalidDataException("The update failure record is invalid.");
        return new(AgentUpdatePhase.Failed, record.Message, record.Version);
    }
}
