/*
 * Builds a release zip and its matching manifests, and checks that ReleasePackageVerifier accepts
 * only packages whose bytes and listed files agree with them. BuildRelease writes three files plus
 * a release manifest that records each file's path, size and lowercase SHA-256. It then hashes the
 * finished zip into the outer ClientUpdateManifest, so the outer size and hash always describe the
 * archive as written. PortableUpdateInstallerTests reuses BuildRelease for its own release.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using dorvefen.hydra_connect.Update;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Update;

public sealed class ReleasePackageVerifierTests : IDisposable
{
    private const string Origin = "https://hydra.test";
    private const string Revision = "0123456789abcdef0123456789abcdef01234567";
    private readonly string _root = Directory.CreateTempSubdirectory("hc-verify-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Builds a release package of two files and the signed manifest that matches it.</summary>
    internal static (string Package, VerifiedClientUpdate Update) BuildRelease(string folder, string version = "1.2.3", Func<ReleasePackageManifest, ReleasePackageManifest>? changeManifest = null)
    {
        var files = new Dictionary<string, byte[]>
        {
            ["Hydra Connect.exe"] = "client"u8.ToArray(),
            ["Hydra Connect Updater.exe"] = "updater"u8.ToArray(),
            ["lib/core.dll"] = "core"u8.ToArray()
        };
        // The release manifest is built from the file bytes before any change; changeManifest
        // alters only the copy written into the zip.
        var release = new ReleasePackageManifest(2, "Hydra Connect", version, "production", Origin, "Hydra Connect.exe", "Hydra Connect Updater.exe", Revision,
            files.Select(file => new ManagedReleaseFile(file.Key, file.Value.Length, Convert.ToHexString(SHA256.HashData(file.Value)).ToLowerInvariant())).ToArray());
        string package = Path.Combine(folder, $"release-{version}.zip");
        using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                using Stream entry = zip.CreateEntry(file.Key).Open();
                entry.Write(file.Value);
            }
            using (Stream entry = zip.CreateEntry(ReleasePackageVerifier.ReleaseManifestName).Open())
            {
                JsonSerializer.Serialize(entry, changeManifest?.Invoke(release) ?? release, UpdateJson.Strict);
            }
        }
        byte[] bytes = File.ReadAllBytes(package);
        // Because the finished file is hashed here, a changed release manifest still passes the
        // outer size and hash check. Catching it is left to the per-file checks during extraction.
        var manifest = new ClientUpdateManifest(1, "Hydra Connect", "stable", version, Revision, DateTimeOffset.UtcNow, $"packages/{version}.zip",
            bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), "test", []);
        return (package, new VerifiedClientUpdate(manifest, JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateJson.Strict), new Uri($"{Origin}/packages/{version}.zip")));
    }

    [Fact]
    public void StagesAWellFormedPackageAndVerifiesTheInstalledRelease()
    {
        var (package, update) = BuildRelease(_root);
        string staging = Path.Combine(_root, "staging");

        // The environment and origin expected here match the release manifest written above.
        VerifiedReleasePackage staged = ReleasePackageVerifier.VerifyAndExtract(package, staging, update, "production", Origin);

        Assert.Equal("1.2.3", staged.Manifest.Version);
        Assert.Equal("core", File.ReadAllText(Path.Combine(staging, "lib", "core.dll")));
        // VerifyInstalledRelease checks the extracted folder against its release manifest again,
        // so a file edited after extraction is refused.
        Assert.Equal("1.2.3", ReleasePackageVerifier.VerifyInstalledRelease(staging, "1.2.3", "production", Origin).Version);

        File.WriteAllText(Path.Combine(staging, "lib", "core.dll"), "evil");
        Assert.Throws<InvalidDataException>(() => ReleasePackageVerifier.VerifyInstalledRelease(staging, "1.2.3", "production", Origin));
    }

    [Fact]
    public void RefusesChangedBytesAndAChangedReleaseManifest()
    {
        var (package, update) = BuildRelease(_root);
        byte[] bytes = File.ReadAllBytes(package);
        // Inverting one byte keeps the archive length but changes its SHA-256, so the outer hash
        // check refuses it.
        bytes[10] ^= 0xFF;
        File.WriteAllBytes(package, bytes);
        Assert.Throws<InvalidDataException>(() => ReleasePackageVerifier.VerifyAndExtract(package, Path.Combine(_root, "a"), update, "production", Origin));

        // The signed size and hash match this archive, but its release manifest lists another hash
        // for one file, so the extraction has to catch it.
        var (changed, changedUpdate) = BuildRelease(_root, "1.2.4", release => release with
        {
            ManagedFiles = release.ManagedFiles.Select(file => file with { Sha256 = new string('0', 64) }).ToArray()
        });
        // Each extraction uses its own target folder. Version 1.2.4 gives the second zip its own
        // name in the shared root.
        Assert.Throws<InvalidDataException>(() => ReleasePackageVerifier.VerifyAndExtract(changed, Path.Combine(_root, "b"), changedUpdate, "production", Origin));
    }
}
