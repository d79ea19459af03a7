/*
 * Runs PortableUpdateInstaller on a request for release 1.2.3 whose manifest is signed here with a
 * fresh P-256 key. It checks that a running application and a changed package each stop the
 * install, with a failure record in the cache. The installed client stays as it was in both cases.
 */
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

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The keyring maps key id "test" to the base64 SubjectPublicKeyInfo of the test key, the same
    /// id written into the envelope.
    /// </summary>
    private PortableUpdateInstaller Installer(PortableUpdateInstallerTestHooks hooks, Func<IReadOnlyList<string>, IReadOnlyList<string>> findApplications) =>
        new(new Dictionary<string, string> { ["test"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) }, hooks, findApplications);

    /// <summary>
    /// Reads the message of the failure record the installer writes under the request's cache root.
    /// </summary>
    private static string FailureMessage(UpdateInstallRequest request) =>
        JsonSerializer.Deserialize<UpdateFailureRecord>(File.ReadAllBytes(Path.Combine(request.CacheRoot, UpdateFailureRecord.FileName)), UpdateJson.Strict)!.Message;

    [Fact]
    public void RefusesFilesInUseAndAChangedPackageWithoutTouchingTheClient()
    {
        // A previous client in install/, and a request for release 1.2.3 signed with a test key.
        string install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "Hydra Connect.exe"), "old client");
        var (package, update) = ReleasePackageVerifierTests.BuildRelease(_root, "1.2.3", release => release with { Environment = "Development", ServerOrigin = Origin });
        // The manifest's channel is set to "development" to match the request. The release inside
        // the package names Development and the same origin.
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(update.Manifest with { Channel = "development" }, UpdateJson.Strict);
        string envelope = Path.Combine(_root, "envelope.json");
        File.WriteAllBytes(envelope, JsonSerializer.SerializeToUtf8Bytes(
            new ClientUpdateEnvelope(1, "test", Convert.ToBase64String(manifest), Convert.ToBase64String(_key.SignData(manifest, HashAlgorithmName.SHA256))), UpdateJson.Strict));
        var request = new UpdateInstallRequest(1, install, Directory.CreateDirectory(Path.Combine(_root, "cache")).FullName, envelope, package, "development",
            Origin, "1.0.0", Environment.ProcessId, "ready", "health", "token", "mutex");
        var started = new List<string>();
        var retries = new List<int>();

        // findApplications reports Code.exe on every call, so the installer retries nine times,
        // numbered 1 to 9. It then writes a failure that names that program.
        Assert.False(Installer(new(null, started.Add, BeforeAccessRetry: retries.Add), _ => ["Code.exe"]).Install(request));
        Assert.Equal(Enumerable.Range(1, 9), retries);
        Assert.Equal("UPDATE BLOCKED · CLOSE Code.exe", FailureMessage(request));

        byte[] bytes = File.ReadAllBytes(package);
        // Flipping the last byte makes the package differ from the hash in the signed manifest.
        bytes[^1] ^= 1;
        File.WriteAllBytes(package, bytes);
        Assert.False(Installer(new(null, started.Add), _ => []).Install(request));
        Assert.Equal("UPDATE FAILED · PACKAGE VERIFICATION", FailureMessage(request));

        Assert.Equal(["old client"], Directory.EnumerateFiles(install, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        Assert.Equal(2, started.Count);
    }
}
