using System.Security.Cryptography;
using System.Text.Json;
using dorvefen.hydra_connect.Update;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Update;

public sealed class PortableUpdateInstallerTests : IDisposable
{
    private const string Origin = "https://hydra.test/";
    private readonly string _root = Directory.CreateTempSubdirectory("hc-install-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly List<string> _checkpoints = [];
    private readonly List<string> _started = [];

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>A previous client in install/, and a request for release 1.2.3 signed with a test key.</summary>
    private (UpdateInstallRequest Request, string Install) Prepare()
    {
        string install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        Directory.CreateDirectory(Path.Combine(install, "lib"));
        File.WriteAllText(Path.Combine(install, "Hydra Connect.exe"), "old client");
        File.WriteAllText(Path.Combine(install, "lib", "core.dll"), "old core");
        var (package, update) = ReleasePackageVerifierTests.BuildRelease(_root, "1.2.3", release => release with { Environment = "Development", ServerOrigin = Origin });
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(update.Manifest with { Channel = "development" }, UpdateJson.Strict);
        string envelope = Path.Combine(_root, "envelope.json");
        File.WriteAllBytes(envelope, JsonSerializer.SerializeToUtf8Bytes(
            new ClientUpdateEnvelope(1, "test", Convert.ToBase64String(manifest), Convert.ToBase64String(_key.SignData(manifest, HashAlgorithmName.SHA256))), UpdateJson.Strict));
        string cache = Directory.CreateDirectory(Path.Combine(_root, "cache")).FullName;
        return (new UpdateInstallRequest(1, install, cache, envelope, package, "development", Origin, "1.0.0", Environment.ProcessId,
            "ready", "hc-health-" + Guid.NewGuid().ToString("N"), "token", "mutex"), install);
    }

    private PortableUpdateInstaller Installer(Func<IReadOnlyList<string>, IReadOnlyList<string>> findApplications, Action<string>? onCheckpoint = null) =>
        new(new Dictionary<string, string> { ["test"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) },
            new PortableUpdateInstallerTestHooks(name => { _checkpoints.Add(name); onCheckpoint?.Invoke(name); }, _started.Add), findApplications);

    private UpdateFailureRecord? Failure(UpdateInstallRequest request) =>
        JsonSerializer.Deserialize<UpdateFailureRecord>(File.ReadAllBytes(Path.Combine(request.CacheRoot, UpdateFailureRecord.FileName)), UpdateJson.Strict);

    [Fact]
    public void ReplacesTheFilesAndRestoresThemWhenTheNewClientReportsNoHealth()
    {
        var (request, install) = Prepare();
        string? coreAfterReplacement = null;
        // The new client is a text file here, so it cannot start and reports no health.
        var installer = Installer(_ => [], name =>
        {
            if (name == "replaced") coreAfterReplacement = File.ReadAllText(Path.Combine(install, "lib", "core.dll"));
        });

        Assert.False(installer.Install(request));

        Assert.Equal(["verified", "replaced", "rollback"], _checkpoints);
        Assert.Equal("core", coreAfterReplacement);
        Assert.Equal("old core", File.ReadAllText(Path.Combine(install, "lib", "core.dll")));
        Assert.Equal("old client", File.ReadAllText(Path.Combine(install, "Hydra Connect.exe")));
        // Files only the new release brought are removed again.
        Assert.False(File.Exists(Path.Combine(install, "Hydra Connect Updater.exe")));
        Assert.False(File.Exists(Path.Combine(install, ReleasePackageVerifier.ReleaseManifestName)));
        Assert.Equal([Path.Combine(install, "Hydra Connect.exe")], _started);
        Assert.Equal(new UpdateFailureRecord(1, "1.2.3", "UPDATE FAILED · ROLLED BACK"), Failure(request));
    }

    [Fact]
    public void RefusesFilesInUseAndAChangedPackageWithoutTouchingTheClient()
    {
        var (request, install) = Prepare();
        var retries = new List<int>();
        var installer = new PortableUpdateInstaller(
            new Dictionary<string, string> { ["test"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) },
            new PortableUpdateInstallerTestHooks(_checkpoints.Add, _started.Add, BeforeAccessRetry: retries.Add), _ => ["Code.exe"]);

        Assert.False(installer.Install(request));
        Assert.Equal(Enumerable.Range(1, 9), retries);
        Assert.Equal("UPDATE BLOCKED · CLOSE Code.exe", Failure(request)!.Message);
        Assert.Equal("old core", File.ReadAllText(Path.Combine(install, "lib", "core.dll")));

        byte[] package = File.ReadAllBytes(request.PackagePath);
        package[^1] ^= 1;
        File.WriteAllBytes(request.PackagePath, package);
        Assert.False(Installer(_ => []).Install(request));
        Assert.Equal("UPDATE FAILED · PACKAGE VERIFICATION", Failure(request)!.Message);
        Assert.Equal("old client", File.ReadAllText(Path.Combine(install, "Hydra Connect.exe")));
        Assert.Equal(2, _started.Count);
    }
}
