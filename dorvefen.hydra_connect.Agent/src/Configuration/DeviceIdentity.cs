/*
 * Creates the random access tokens the server registration uses and the fingerprint of this
 * Windows machine. A token is 32 random bytes as unpadded base64url, 43 characters. The
 * fingerprint is the unprefixed SHA-256 hash, in hex, of the machine GUID Windows keeps under the
 * Cryptography key; AgentBuild scopes it for development builds.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace dorvefen.hydra_connect.Agent.Configuration;

internal static class DeviceIdentity
{
    public static string CreateAccessToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string GetFingerprint()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machineGuid))
            throw new InvalidOperationException("The Windows machine identity is unavailable.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid.Trim())));
    }
}
