/*
 * The connection HomeAssistantConnector publishes through: connect with the broker settings,
 * publish text payloads, disconnect. HomeAssistantMqttTransport is the MQTT implementation.
 */
namespace dorvefen.hydra_connect.Agent.HomeAssistant;

internal interface IHomeAssistantTransport : IAsyncDisposable
{
    Task ConnectAsync(HomeAssistantSettings settings, CancellationToken token);
    Task PublishAsync(string topic, string payload, bool retain, CancellationToken token);
    Task DisconnectAsync(CancellationToken token);
}
