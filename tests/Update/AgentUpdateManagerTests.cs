/*
 * Runs AgentUpdateManager against an in-process update server that publishes release 1.2.3 of
 * three files under its own signing key. The tests follow the path from envelope check through
 * download, verification and installation. xUnit builds a new instance for each test, so
 * InitializeAsync gives every test its own server on a free loopback port and its own temporary
 * root, which DisposeAsync deletes. Each manager keeps its cache in a named subfolder of that
 * root, so two managers share downloaded state only when they get the same name.
 */
using System.Security.Cryptography;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Updates;
using dorvefen.hydra_connect.ServerStandIn;
using dorvefen.hydra_connect.Update;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Update;

public sealed class AgentUpdateManagerTests : IAsyncLifetime
{
    private readonly StandInServer _server = new();
    private readonly string _root = Directory.CreateTempSubdirectory("hc-agent-update-").FullName;
    private Uri _origin = null!;
    /// <summary>
    /// Read through the metering callback on every check, so a test can switch between metered and
    /// unmetered between calls.
    /// </summary>
    private bool _metered;

    private StandInUpdates Updates => _server.Updates;

    public async Task InitializeAsync()
    {
        await _server.StartAsync("http://127.0.0.1:0");
        _origin = new Uri(_server.Url + "/");
        // The 50,000 random bytes keep the package far larger than the 1000-byte prefix used to
        // test resuming.
        Updates.Publish(_origin.AbsoluteUri, "1.2.3", new Dictionary<string, byte[]>
        {
            ["Hydra Connect.exe"] = "client"u8.ToArray(),
            ["Hydra Connect Updater.exe"] = "updater"u8.ToArray(),
            ["lib/core.dll"] = RandomNumberGenerator.GetBytes(50_000)
        });
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Builds a manager for channel "development" at version 1.0.0. Its keyring holds only the
    /// server's public key unless a test passes another, and InstallRoot defaults to the test
    /// binaries' folder.
    /// </summary>
    private AgentUpdateManager Manager(string cache, IReadOnlyDictionary<string, string>? keys = null, string? install = null) =>
        new(() => false, () => _metered, _origin, "development", "1.0.0",
            keys ?? new Dictionary<string, string> { [StandInUpdates.KeyId] = Updates.PublicKey }, Path.Combine(_root, cache))
        {
            InstallRoot = install ?? AppContext.BaseDirectory
        };

    [Fact]
    public async Task VerifiesAndDownloadsTheStandInReleaseAndResumesWithRange()
    {
        await using var manager = Manager("a");
        _metered = true;
        // On a metered connection the check stops at DownloadPaused without requesting the
        // package.
        await manager.CheckNowAsync(false, default);
        Assert.Equal(AgentUpdatePhase.DownloadPaused, manager.State.Phase);
        Assert.Empty(Updates.PackageRanges);
        await manager.DownloadOnMeteredConnectionAsync(default);
        Assert.Equal((AgentUpdatePhase.Ready, "1.2.3"), (manager.State.Phase, manager.State.Version));
        // An unchanged envelope (304) keeps the verified package without fetching it again.
        _metered = false;
        await manager.CheckNowAsync(false, default);
        Assert.Equal(AgentUpdatePhase.Ready, manager.State.Phase);
        // The single empty entry is the full download made by the metered download call; the
        // second check added no package request.
        Assert.Equal([""], Updates.PackageRanges);

        string partial = Path.Combine(_root, "b", "packages", "1.2.3", Updates.PackageName + ".partial");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        // A 1000-byte prefix left as the .partial file in a fresh cache makes the new manager
        // resume from byte 1000.
        File.WriteAllBytes(partial, Updates.Package![..1000]);
        await using var resumed = Manager("b");
        await resumed.CheckNowAsync(false, default);
        Assert.Equal(AgentUpdatePhase.Ready, resumed.State.Phase);
        Assert.Equal(["", "bytes=1000-"], Updates.PackageRanges);
    }

    [Fact]
    public async Task TheProductionKeyringAChangedSignatureAndAChangedPackageEndInFailed()
    {
        // With the production keyring the server's envelope fails verification, which shows up in
        // the state message.
        await using (var production = Manager("p", UpdateTrust.Keys))
        {
            await production.CheckNowAsync(true, default);
            Assert.Equal((AgentUpdatePhase.Failed, "UPDATE FAILED · VERIFICATION"), (production.State.Phase, production.State.Message));
        }

        byte[] envelope = Updates.Envelope!;
        var signed = JsonSerializer.Deserialize<ClientUpdateEnvelope>(envelope, UpdateJson.Strict)!;
        byte[] signature = Convert.FromBase64String(signed.Signature);
        // One flipped bit in the signature must fail before any package is requested, as the empty
        // range list after this block shows.
        signature[5] ^= 1;
        Updates.Envelope = JsonSerializer.SerializeToUtf8Bytes(signed with { Signature = Convert.ToBase64String(signature) }, UpdateJson.Strict);
        await using (var manager = Manager("s"))
        {
            await manager.CheckNowAsync(true, default);
            Assert.Equal(AgentUpdatePhase.Failed, manager.State.Phase);
        }
        Assert.Empty(Updates.PackageRanges);

        Updates.Envelope = envelope;
        // With the envelope restored, a package whose last byte changed fails its hash check. It
        // leaves no .zip or .zip.partial file in that cache.
        Updates.Package![^1] ^= 1;
        await using (var manager = Manager("c"))
        {
            await manager.CheckNowAsync(true, default);
            Assert.Equal(AgentUpdatePhase.Failed, manager.State.Phase);
        }
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_root, "c", "packages", "1.2.3"), "*.zip*"));
    }

    [Fact]
    public async Task ThePreparedRequestDrivesTheInstallerWhoseFailureTheNextStartReads()
    {
        string install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "Hydra Connect.exe"), "old client");
        File.WriteAllText(Path.Combine(install, "Hydra Connect Updater.exe"), "old updater");
        await using (var manager = Manager("i", install: install))
        {
            // A refused reservation leaves the state as it was.
            Assert.Throws<InvalidOperationException>(manager.ReserveInstallationPreparation);
            // Cancelling with nothing reserved is allowed and keeps the shared Idle instance.
            manager.CancelInstallationPreparation();
            Assert.Same(AgentUpdateState.Idle, manager.State);

            await manager.CheckNowAsync(true, default);
            manager.ReserveInstallationPreparation();
            // The prepared updater sits at another path than the installed one. It still reads
            // "old updater", and cancelling later deletes it while the installed file stays.
            PreparedAgentUpdate prepared = manager.PrepareInstallation();
            Assert.Equal(AgentUpdatePhase.Installing, manager.State.Phase);
            Assert.Equal("old updater", File.ReadAllText(prepared.UpdaterProcess.FileName));
            // The updater gets a single argument from which ReadRequest recovers the install root,
            // this process id and the ready event name.
            UpdateInstallRequest request = PortableUpdateInstaller.ReadRequest(prepared.UpdaterProcess.ArgumentList.Single());
            Assert.Equal((install, Environment.ProcessId, prepared.ReadyEventName), (request.InstallRoot, request.ParentProcessId, request.ReadyEventName));

            // The installer replaces the files; the new client is a text file here, so it cannot start
            // and reports no health, and the previous files come back.
            var checkpoints = new List<string>();
            var started = new List<string>();
            string? replacedClient = null;
            var installer = new PortableUpdateInstaller(new Dictionary<string, string> { [StandInUpdates.KeyId] = Updates.PublicKey },
                new PortableUpdateInstallerTestHooks(name =>
                {
                    checkpoints.Add(name);
                    if (name == "replaced") replacedClient = File.ReadAllText(Path.Combine(install, "Hydra Connect.exe"));
                }, started.Add), _ => []);
            Assert.False(installer.Install(request));
            Assert.Equal(["verified", "replaced", "rollback"], checkpoints);
            Assert.Equal("client", replacedClient);
            Assert.Equal("old client", File.ReadAllText(Path.Combine(install, "Hydra Connect.exe")));
            Assert.Equal("old updater", File.ReadAllText(Path.Combine(install, "Hydra Connect Updater.exe")));
            Assert.False(File.Exists(Path.Combine(install, "lib", "core.dll")));
            // The one start attempt targets the client in the install root.
            Assert.Equal([Path.Combine(install, "Hydra Connect.exe")], started);

            // Cancelling after the installer ran deletes the prepared updater and returns the
            // manager to Ready.
            manager.CancelInstallationPreparation();
            Assert.False(File.Exists(prepared.UpdaterProcess.FileName));
            Assert.Equal(AgentUpdatePhase.Ready, manager.State.Phase);
        }
        // A new manager on the same cache folder reads the failure the installer left there and
        // starts in Failed.
        await using var next = Manager("i");
        Assert.Equal((AgentUpdatePhase.Failed, "UPDATE FAILED · ROLLED BACK"), (next.State.Phase, next.State.Message));
    }
}
