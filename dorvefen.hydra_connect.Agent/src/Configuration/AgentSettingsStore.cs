/*
 * Stores the agent settings per Windows user as DPAPI-encrypted JSON inside a versioned outer
 * JSON file under local application data. Save writes through a temporary file, so a failed write
 * leaves the previous file intact. Load reverses these steps; a missing file gives the unregistered
 * settings, and a file that cannot be read gives one InvalidOperationException and stays untouched.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace dorvefen.hydra_connect.Agent.Configuration;

internal sealed class AgentSettingsStore
{
    private static byte[] Entropy => Encoding.UTF8.GetBytes(AgentBuild.SettingsEntropy);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;

    public AgentSettingsStore(string? path = null) =>
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AgentBuild.DataDirectoryName, "settings.json");

    public AgentSettings Load()
    {
        if (!File.Exists(_path)) return AgentSettings.Empty;
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Json) ?? throw new JsonException();
            if (stored.Version != 1) throw new JsonException();
            var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(stored.ProtectedSettings), Entropy,
                DataProtectionScope.CurrentUser);
            try
            {
                return JsonSerializer.Deserialize<AgentSettings>(decrypted, Json) ?? throw new JsonException();
            }
            finally { CryptographicOperations.ZeroMemory(decrypted); }
        }
        catch (Exception exception) when (exception is JsonException
            or CryptographicException or FormatException or ArgumentException)
        {
            throw new InvalidOperationException("Client settings cannot be read. The saved file was not changed.");
        }
    }

    public void Save(AgentSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
        try
        {
            var stored = new Stored(1, Convert.ToBase64String(ProtectedData.Protect(plain, Entropy,
                DataProtectionScope.CurrentUser)));
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(stored, Json));
            File.Move(temporary, _path, true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private sealed record Stored(int Version, string ProtectedSettings);
}
