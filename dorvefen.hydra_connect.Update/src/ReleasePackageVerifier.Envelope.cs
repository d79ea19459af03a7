/*
 * Verifies a signed update envelope. The envelope's manifest member holds the signed manifest
 * bytes in base64 and its signature member an ECDSA P-256 signature over those bytes (SHA-256,
 * IEEE P1363 form, base64) by the keyring key that keyId names. Only after the signature holds are
 * the bytes parsed, and the manifest must then name the same key, this product and channel, a
 * well-formed version, revision, size and hash, and a package file on the update origin.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace dorvefen.hydra_connect.Update;

public static partial class ReleasePackageVerifier
{
    /// <summary>Bounds the envelope the agent downloads and the updater reads back from the cache.</summary>
    public const int MaximumEnvelopeBytes = 64 * 1024;

    /// <summary>Throws InvalidDataException on the first failed check.</summary>
    public static VerifiedClientUpdate VerifyEnvelope(byte[] envelopeBytes, IReadOnlyDictionary<string, string> trustedKeys, string expectedChannel, Uri serverOrigin)
    {
        ClientUpdateEnvelope envelope;
        ClientUpdateManifest manifest;
        byte[] manifestBytes;
        try
        {
            envelope = JsonSerializer.Deserialize<ClientUpdateEnvelope>(envelopeBytes, UpdateJson.Strict) ?? throw new InvalidDataException("The update envelope is empty.");
            if (envelope.SchemaVersion != 1 || envelope.KeyId is null || envelope.Manifest is null || envelope.Signature is null || !trustedKeys.TryGetValue(envelope.KeyId, out string? key))
            {
                throw new InvalidDataException("The update envelope is not signed by a trusted key.");
            }
            manifestBytes = Convert.FromBase64String(envelope.Manifest);
            using (ECDsa ecdsa = ECDsa.Create())
            {
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                if (!ecdsa.VerifyData(manifestBytes, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256))
                {
                    throw new InvalidDataException("The update signature is invalid.");
                }
            }
            manifest = JsonSerializer.Deserialize<ClientUpdateManifest>(manifestBytes, UpdateJson.Strict) ?? throw new InvalidDataException("The signed update manifest is empty.");
        }
        catch (Exception exception) when (exception is JsonException or FormatException or CryptographicException)
        {
            throw new InvalidDataException("The update envelope is invalid.", exception);
        }
        // The package must stay on the update origin, because the download follows this URI.
        Uri? packageUri = string.IsNullOrEmpty(manifest.PackagePath) || !Uri.TryCreate(serverOrigin, manifest.PackagePath, out Uri? resolved) ? null : resolved;
        if (manifest.SchemaVersion != 1 || manifest.KeyId != envelope.KeyId || manifest.Product != "Hydra Connect" || manifest.Channel != expectedChannel ||
            manifest.Version is null || !SafeVersion().IsMatch(manifest.Version) || manifest.SourceRevision is null || !SafeRevision().IsMatch(manifest.SourceRevision) ||
            manifest.PackageSize is <= 0 or > MaximumExtractedBytes || manifest.PackageSha256 is null || !SafeSha256().IsMatch(manifest.PackageSha256) || manifest.ReleaseNotes is null ||
            packageUri is null || packageUri.GetLeftPart(UriPartial.Authority) != serverOrigin.GetLeftPart(UriPartial.Authority) || Path.GetFileName(packageUri.AbsolutePath).Length == 0)
        {
            throw new InvalidDataException("The signed update manifest is invalid.");
        }
        return new VerifiedClientUpdate(manifest, manifestBytes, packageUri);
    }
}
