/*
 * Remembers whether the user asked to connect the WireView, as a small JSON file in the agent's
 * data folder under %LOCALAPPDATA%, so the connector reconnects at the next start. A missing or
 * unreadable file reads as not requested. Saving writes a temporary file and moves it over the
 * old one.
 */
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Configuration;

namespace dorvefen.hydra_connect.Agent.WireView;

internal sealed class WireViewConnectorSettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public WireViewConnectorSettingsStore(string? path = null) =>
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AgentBuild.DataDirectoryName, "wireview-connector.json");

    public bool LoadRequested()
    {
        try
        {
            return File.Exists(_path) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Json)?.Requested == true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    public void SaveRequested(bool requested)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Stored(requested), Json));
        File.Move(temporary, _path, true);
    }

    private sealed record Stored(bool Requested);
}
