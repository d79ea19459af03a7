/*
 * Wraps one MQTTnet client that connects over MQTT 5 with the settings' NodeId as client ID and
 * registers a retained "offline" last will on the availability topic. After that it publishes text
 * payloads. ConnectAsync must succeed before PublishAsync, which throws while disconnected.
 * DisconnectAsync does nothing when there is no connection, and DisposeAsync releases the client.
 */
using MQTTnet;
using MQTTnet.Protocol;

namespace dorvefen.hydra_connect.Agent.HomeAssistant;

internal sealed class HomeAssistantMqttTransport : IHomeAssistantTransport, IAsyncDisposable
{
    /// <summary>
    /// One client per transport instance; connect, publish and disconnect all act on it.
    /// </summary>
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();

    public async Task ConnectAsync(HomeAssistantSettings settings, CancellationToken token)
    {
        var options = new MqttClientOptionsBuilder()
            .WithClientId(settings.NodeId)
            .WithTcpServer(settings.Host, settings.Port)
            .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500)
            .WithCleanSession(true)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(15))
            .WithTimeout(TimeSpan.FromSeconds(8))
            .WithWillTopic(settings.AvailabilityTopic)
            .WithWillPayload("offline")
            .WithWillRetain(true)
            .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce);

        if (settings.UseTls)
            options.WithTlsOptions(tls => tls.UseTls());
        // An empty username connects without credentials; Validate already rejects a password
        // without a username.
        if (settings.Username.Length > 0)
            options.WithCredentials(settings.Username, settings.Password);

        var result = await _client.ConnectAsync(options.Build(), token);
        // Any connect result other than Success, such as bad credentials, is raised as
        // IOException.
        if (result.ResultCode != MqttClientConnectResultCode.Success)
            throw new IOException("MQTT broker rejected the connection.");
    }

    public async Task PublishAsync(string topic, string payload, bool retain, CancellationToken token)
    {
        if (!_client.IsConnected)
            throw new IOException("MQTT connection is unavailable.");
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithRetainFlag(retain)
            .WithQualityOfServiceLevel(retain ? MqttQualityOfServiceLevel.AtLeastOnce : MqttQualityOfServiceLevel.AtMostOnce)
            .Build();
        var result = await _client.PublishAsync(message, token);
        // NoMatchingSubscribers still means the broker accepted the message, so nobody listening
        // is not treated as a failure.
        if (result.ReasonCode != MqttClientPublishReasonCode.Success
            && result.ReasonCode != MqttClientPublishReasonCode.NoMatchingSubscribers)
        {
            throw new IOException("MQTT publication was rejected.");
        }
    }

    public async Task DisconnectAsync(CancellationToken token)
    {
        if (_client.IsConnected)
            await _client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().Build(), token);
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
