/*
 * Packs the agent settings into a password-protected recovery file and back. The settings JSON is
 * encrypted with AES-GCM under a key derived from the password with PBKDF2-SHA256 and a random
 * salt. The file is a fixed header (magic and version), the salt, the nonce, the tag and the
 * ciphertext; the header is authenticated too. A wrong password, a changed byte or a file of
 * another kind is refused with one InvalidDataException whose message a window can show.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace dorvefen.hydra_connect.Agent.Configuration;

internal static class RecoveryBundle
{
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int Iterations = 600_000;
    private static readonly byte[] Header = "HCRB\u0001"u8.ToArray();
    private static readonly int PrefixBytes = Header.Length + SaltBytes + NonceBytes + TagBytes;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] Export(AgentSettings settings, string password)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
        try
        {
            var bundle = new byte[PrefixBytes + plain.Length];
            Header.CopyTo(bundle, 0);
            var salt = bundle.AsSpan(Header.Length, SaltBytes);
            var nonce = bundle.AsSpan(Header.Length + SaltBytes, NonceBytes);
            RandomNumberGenerator.Fill(salt);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(DeriveKey(password, salt), TagBytes);
            aes.Encrypt(nonce, plain, bundle.AsSpan(PrefixBytes),
                bundle.AsSpan(Header.Length + SaltBytes + NonceBytes, TagBytes), Header);
            return bundle;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static AgentSettings Import(ReadOnlySpan<byte> bundle, string password)
    {
        if (bundle.Length <= PrefixBytes || !bundle[..Header.Length].SequenceEqual(Header))
            throw new InvalidDataException("This is not a Hydra Connect recovery file.");
        var plain = new byte[bundle.Length - PrefixBytes];
        try
        {
            using var aes = new AesGcm(DeriveKey(password, bundle.Slice(Header.Length, SaltBytes)), TagBytes);
            aes.Decrypt(bundle.Slice(Header.Length + SaltBytes, NonceBytes), bundle[PrefixBytes..],
                bundle.Slice(Header.Length + SaltBytes + NonceBytes, TagBytes), plain, Header);
            return JsonSerializer.Deserialize<AgentSettings>(plain, Json) ?? throw new JsonException();
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            throw new InvalidDataException("The password is wrong or the recovery file is damaged.");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations,
            HashAlgorithmName.SHA256, 32);
}
