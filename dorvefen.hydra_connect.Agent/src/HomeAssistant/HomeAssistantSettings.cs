/*
 * Holds the broker and device-naming settings, derives client and topic names from them, and
 * stores them per Windows user as DPAPI-encrypted JSON inside a versioned outer JSON file. Save
 * validates configured settings and writes through a temporary file. Load reverses these steps and
 * validates the result. It turns any parse, decrypt or validation failure into one
 * InvalidOperationException and leaves the file untouched.
 */
using System.Security.Cryptography;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Configuration;

namespace dorvefen.hydra_connect.Agent.HomeAssistant;

internal sealed record HomeAssistantSettings(
    string DeviceId,
    string Host,
    int Port,
    bool UseTls,
    string Username,
    string Password,
    string DeviceName,
    string DiscoveryPrefix,
    bool Enabled,
    bool DiscoveryPrefixLocked = false)
{
    internal static string DefaultDeviceName => AgentBuild.IsDevelopment ? "HYDRA Connect DEV" : "HYDRA Connect";

    public static HomeAssistantSettings Create() =>
        new(Guid.NewGuid().ToString("N"), "", 8883, true, "", "", DefaultDeviceName, "homeassistant", false, false);

    public bool Configured => !string.IsNullOrEmpty(Host);
    /// <summary>
    /// The build flavor keeps development and production agents apart on a shared broker; for
    /// example, production gives "hydra_connect_production_" plus the 32-character DeviceId.
    /// </summary>
    public string NodeId => "hydra_connect_" + (AgentBuild.IsDevelopment ? "dev" : "production") + "_" + DeviceId;
    public string BaseTopic => "hydra_connect/" + (AgentBuild.IsDevelopment ? "dev" : "production") + "/" + DeviceId;
    public string AvailabilityTopic => BaseTopic + "/availability";
    public string StateTopic => BaseTopic + "/state";
    /// <summary>
    /// With the default prefix this yields
    /// "homeassistant/device/hydra_connect_production_&lt;DeviceId&gt;/config".
    /// </summary>
    public string DiscoveryTopic => DiscoveryPrefix + "/device/" + NodeId + "/config";

    public HomeAssistantSettings Validate()
    {
        // Must match the Guid "N" format that Create produces: exactly 32 hex characters.
        if (DeviceId is null || DeviceId.Length != 32 || DeviceId.Any(c => !char.IsAsciiHexDigit(c)))
            throw new ArgumentException("Invalid local device identity.");
        if (Host is null || Username is null || Password is null || DeviceName is null || DiscoveryPrefix is null)
            throw new ArgumentException("Incomplete MQTT settings.");
        var host = Host.Trim();
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown || host.Length > 253 || Port is < 1 or > 65535)
            throw new ArgumentException("Enter a broker hostname or IP address and a port from 1 to 65535; no URL.");
        if (Username.Length > 256 || Password.Length > 1024 || Username.Any(char.IsControl) || Password.Contains('\0'))
            throw new ArgumentException("Invalid broker credentials.");
        if (Username.Length == 0 && Password.Length != 0)
            throw new ArgumentException("A broker password requires a username.");
        var name = DeviceName.Trim();
        var prefix = DiscoveryPrefix.Trim();
        if (name.Length is < 1 or > 64 || name.Any(char.IsControl))
            throw new ArgumentException("Device name must contain 1–64 printable characters.");
        // Allows letters, digits, '-', '_' and '/' with no empty segments, so "home/assistant"
        // passes while "/ha", "ha/" and "a//b" fail.
        if (prefix.Length is < 1 or > 64 || prefix.Any(c => !char.IsAsciiLetterOrDigit(c)
            && c != '-' && c != '/' && c != '_') || prefix.StartsWith('/') || prefix.EndsWith('/') || prefix.Contains("//"))
            throw new ArgumentException("Invalid MQTT discovery prefix.");
        // Returns a trimmed copy; the instance it is called on is not changed.
        return this with { Host = host, DeviceName = name, DiscoveryPrefix = prefix };
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print Username and Password.
    /// </summary>
    public override string ToString() =>
        $"HomeAssistantSettings {{ Configured = {Configured}, Enabled = {Enabled} }}";
}

internal sealed class HomeAssistantSettingsStore
{
    /// <summary>
    /// Protect and Unprotect must receive the same entropy bytes, or decryption fails with
    /// CryptographicException.
    /// </summary>
    private static byte[] Entropy => System.Text.Encoding.UTF8.GetBytes("dorvefen.hydra_connect/settings/v1/home-assistant/v1");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    public HomeAssistantSettingsStore(string? path = null) =>
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AgentBuild.DataDirectoryName, "home-assistant.json");

    public HomeAssistantSettings Load()
    {
        // A missing file yields fresh settings with a new random DeviceId; nothing is written
        // until Save.
        if (!File.Exists(_path)) return HomeAssistantSettings.Create();
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Json) ?? throw new JsonException();
            if (stored.Version != 1) throw new JsonException();
            var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(stored.ProtectedSettings), Entropy,
                DataProtectionScope.CurrentUser);
            // The decrypted plaintext buffer is zeroed whether deserialization and validation
            // succeed or throw.
            try
            {
                var settings = JsonSerializer.Deserialize<HomeAssistantSettings>(decrypted, Json)
                    ?? throw new JsonException();
                if (settings.Host is null) throw new JsonException();
                // Unconfigured settings have an empty Host that Validate would reject. Host is
                // therefore set to "localhost" only for validation, then restored, and Enabled is
                // forced false when unconfigured.
                var setupRequired = settings with { Host = settings.Configured ? settings.Host : "localhost" };
                return setupRequired.Validate() with { Host = settings.Host,
                    Enabled = settings.Configured && settings.Enabled };
            }
            finally { CryptographicOperations.ZeroMemory(decrypted); }
        }
        catch (Exception exception) when (exception is JsonException
            or CryptographicException or FormatException or ArgumentException)
        {
            throw new InvalidOperationException(
                "Home Assistant settings cannot be read. The saved file was not changed.");
        }
    }

    public void Save(HomeAssistantSettings settings)
    {
        // Unconfigured settings skip validation, so an empty Host can be saved.
        if (settings.Configured)
            settings = settings.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
        try
        {
            var stored = new Stored(1, Convert.ToBase64String(ProtectedData.Protect(plain, Entropy,
                DataProtectionScope.CurrentUser)));
            // Writing to ".tmp" and then moving over the target means a failed write leaves the
            // previous file intact.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(stored, Json));
            File.Move(temporary, _path, true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Outer envelope: Version lets Load reject unknown formats, and ProtectedSettings is the
    /// Base64 DPAPI ciphertext.
    /// </summary>
    private sealed record Stored(int Version, string ProtectedSettings);
}
