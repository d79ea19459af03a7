/*
 * Stand-in for the update server (part of the server stand-in, see StandInServer.cs), which can't
 * be had. StandInUpdates.Publish builds a release package from the files it is given, with their
 * release-manifest.json, and signs its update manifest with the stand-in's own ECDSA P-256 key
 * (KeyId "stand-in"). The routes serve the signed envelope at /client-updates/{channel}/envelope.json
 * (with an ETag; 304 to a matching If-None-Match; 404 while nothing is published) and the package
 * at /client-updates/packages/{file}, with Range requests. A real agent's keyring does not hold the
 * stand-in's key, so it refuses the envelope; tests hand PublicKey to the agent's internal
 * constructor.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using dorvefen.hydra_connect.Update;

namespace dorvefen.hydra_connect.ServerStandIn;

public sealed class StandInUpdates
{
    public const string KeyId = "stand-in";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Base64 DER SubjectPublicKeyInfo, the form of the agent's keyring entries.</summary>
    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public string Channel { get; private set; } = "development";
    public string? PackageName { get; private set; }
    /// <summary>Served as they are, so a test may change them after Publish.</summary>
    public byte[]? Envelope { get; set; }
    public byte[]? Package { get; set; }
    /// <summary>The Range header of each package request, "" for none.</summary>
    public List<string> PackageRanges { get; } = [];

    /// <summary>
    /// files maps each managed path ("lib/x.dll") to its bytes and must hold "Hydra Connect.exe" and
    /// "Hydra Connect Updater.exe"; origin is the update origin as the agent hands it to the updater.
    /// </summary>
    public void Publish(string origin, string version, IReadOnlyDictionary<string, byte[]> files, string channel = "development")
    {
        ManagedReleaseFile[] managed = files.Select(file => new ManagedReleaseFile(file.Key, file.Value.Length, Hex(SHA256.HashData(file.Value)))).ToArray();
        // The revision names the file set: the hash of the managed file list.
        string revision = Hex(SHA1.HashData(JsonSerializer.SerializeToUtf8Bytes(managed)));
        var release = new ReleasePackageManifest(2, "Hydra Connect", version, channel == "production" ? "Production" : "Development", origin,
            "Hydra Connect.exe", "Hydra Connect Updater.exe", revision, managed);
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in files)
            {
                using Stream entry = zip.CreateEntry(file.Key).Open();
                entry.Write(file.Value);
            }
            using Stream manifestEntry = zip.CreateEntry(ReleasePackageVerifier.ReleaseManifestName).Open();
            JsonSerializer.Serialize(manifestEntry, release, UpdateJson.Strict);
        }
        byte[] package = buffer.ToArray();
        string name = $"hydra-connect-{version}.zip";
        var manifest = new ClientUpdateManifest(1, "Hydra Connect", channel, version, revision, DateTimeOffset.UtcNow, "client-updates/packages/" + name,
            package.Length, Hex(SHA256.HashData(package)), KeyId, [$"Release {version} of the server stand-in."]);
        byte[] signed = JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateJson.Strict);
        Channel = channel;
        PackageName = name;
        Package = package;
        Envelope = JsonSerializer.SerializeToUtf8Bytes(new ClientUpdateEnvelope(1, KeyId, Convert.ToBase64String(signed),
            Convert.ToBase64String(_key.SignData(signed, HashAlgorithmName.SHA256))), UpdateJson.Strict);
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}

internal static class UpdateRoutes
{
    public static void MapUpdateRoutes(this IEndpointRouteBuilder app, StandInUpdates updates)
    {
        app.MapGet("/client-updates/{channel}/envelope.json", (string channel, HttpContext context) =>
        {
            if (updates.Envelope is not { } envelope || channel != updates.Channel) return Results.NotFound();
            string tag = "\"" + Convert.ToHexString(SHA256.HashData(envelope)) + "\"";
            if (context.Request.Headers.IfNoneMatch == tag) return Results.StatusCode(StatusCodes.Status304NotModified);
            context.Response.Headers.ETag = tag;
            return Results.Bytes(envelope, "application/json");
        });
        app.MapGet("/client-updates/packages/{file}", (string file, HttpContext context) =>
        {
            lock (updates.PackageRanges) updates.PackageRanges.Add(context.Request.Headers.Range.ToString());
            return file == updates.PackageName && updates.Package is { } package
                ? Results.Bytes(package, "application/zip", enableRangeProcessing: true)
                : Results.NotFound();
        });
    }
}
