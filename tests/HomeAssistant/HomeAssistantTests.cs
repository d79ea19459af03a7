/*
 * Runs an in-process MQTTnet broker on a free loopback port for each test instance and tests the
 * Home Assistant transport and discovery plan against it. One test publishes discovery,
 * availability and state frames and checks what an independent observer client receives, including
 * the "offline" message after the transport is disposed. Another expects errors for a wrong
 * password, a closed port, and a publish without a connection. A third checks which readings the
 * state frames keep as numbers and which they turn into null.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.HomeAssistant;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Xunit;

namespace dorvefen.hydra_connect.Tests.HomeAssistant;

public sealed class HomeAssistantTests : IAsyncLifetime
{
    private const string Password = "broker-secret";
    /// <summary>
    /// FreePort lets the operating system pick a free loopback port and then releases it; the
    /// broker binds it in InitializeAsync.
    /// </summary>
    private readonly int _port = FreePort();
    private MqttServer _broker = null!;

    public async Task InitializeAsync()
    {
        var factory = new MqttServerFactory();
        _broker = factory.CreateMqttServer(factory.CreateServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointPort(_port).Build());
        // Only the user name "agent" with the wrong password is rejected. The observer connects
        // without credentials and is accepted.
        _broker.ValidatingConnectionAsync += args =>
        {
            if (args.UserName == "agent" && args.Password != Password)
                args.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        await _broker.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _broker.StopAsync();
        _broker.Dispose();
    }

    /// <summary>
    /// The settings make the transport connect over plain TCP to the test broker, as "agent" with
    /// the given password, which defaults to the correct one.
    /// </summary>
    private HomeAssistantSettings Settings(string password = Password) =>
        HomeAssistantSettings.Create() with
        {
            Host = "localhost", Port = _port, UseTls = false, Username = "agent", Password = password, Enabled = true
        };

    /// <summary>
    /// Each tuple becomes a sensor descriptor and a reading at the same array index. Readings are
    /// matched to sensors by that index, and the Id also serves as the sensor's name.
    /// </summary>
    private static NormalizedSnapshot Snapshot(params (string Id, string Unit, double Value, int Flags, long Age)[] sensors) =>
        new(CatalogMessage.Create(new SourceDescriptor("HYDRA", "2.3.2.5", "CPU", "GPU", 1000),
                sensors.Select((sensor, index) => new SensorDescriptor(index, sensor.Id, "CPU", sensor.Id, sensor.Unit, 1)).ToArray()),
            SampleMessage.Create(DateTimeOffset.UtcNow,
                sensors.Select((sensor, index) => new SensorReading(index, sensor.Value, sensor.Flags, sensor.Age)).ToArray()),
            "test");

    /// <summary>
    /// Merges the JSON objects of all frames into one dictionary keyed by sensor key. ToDictionary
    /// throws if two frames carry the same key.
    /// </summary>
    private static Dictionary<string, JsonElement> Values(IEnumerable<HomeAssistantDiscovery.StateFrame> frames) =>
        frames.SelectMany(frame => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(frame.Payload)!)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    [Fact]
    public async Task PublishesRetainedDiscoveryAvailabilityAndStateFramesAndTheWillOnDrop()
    {
        var settings = Settings();
        var snapshot = Snapshot(("cpu.temp", "C", 55.5, 1, 100));
        var plan = HomeAssistantDiscovery.CreatePlan(settings, snapshot);
        var transport = new HomeAssistantMqttTransport();
        await transport.ConnectAsync(settings, CancellationToken.None);
        await transport.PublishAsync(settings.DiscoveryTopic, plan.Configuration, true, CancellationToken.None);
        await transport.PublishAsync(settings.AvailabilityTopic, "online", true, CancellationToken.None);

        // The observer subscribes after discovery and availability were published. It still
        // receives them only because they were sent as retained messages, which the broker
        // delivers on subscribe.
        var received = new ConcurrentQueue<MqttApplicationMessage>();
        using var observer = new MqttClientFactory().CreateMqttClient();
        observer.ApplicationMessageReceivedAsync += args => { received.Enqueue(args.ApplicationMessage); return Task.CompletedTask; };
        await observer.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost", _port).Build());
        await observer.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter("#").Build());

        MqttApplicationMessage Received(string topic, string? payload = null)
        {
            // Polls up to 100 times, 100 ms apart, so about 10 s. It returns the first message on
            // the topic, and, if a payload is given, only one with that exact text. Otherwise it
            // throws TimeoutException naming the topic.
            for (var waited = 0; waited < 100; waited++, Thread.Sleep(100))
                if (received.FirstOrDefault(message => message.Topic == topic &&
                    (payload is null || message.ConvertPayloadToString() == payload)) is { } found)
                    return found;
            throw new TimeoutException(topic);
        }
        var discovery = Received(settings.DiscoveryTopic);
        Assert.True(discovery.Retain);
        Assert.Contains(HomeAssistantDiscovery.SensorKey("cpu.temp"), discovery.ConvertPayloadToString());
        Assert.True(Received(settings.AvailabilityTopic, "online").Retain);

        // State frames are published without the retain flag; the observer receives them because
        // it is already subscribed.
        foreach (var frame in plan.Frames(snapshot, true))
            await transport.PublishAsync(frame.Topic, frame.Payload, false, CancellationToken.None);
        // Calls Frames again to find the frame holding the cpu.temp key. Its topic is then looked
        // up among the messages already published.
        var state = plan.Frames(snapshot, true).Single(frame => frame.Payload.Contains(HomeAssistantDiscovery.SensorKey("cpu.temp")));
        Assert.Equal(55.5, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Received(state.Topic).ConvertPayloadToString())![HomeAssistantDiscovery.SensorKey("cpu.temp")].GetDouble());

        await transport.DisposeAsync();
        // Passing "offline" makes the earlier "online" on the same topic not count as a match. The
        // wait ends only when the message sent after disposal arrives.
        Received(settings.AvailabilityTopic, "offline");
    }

    [Fact]
    public async Task ARefusedConnectionAndABadPasswordRaiseErrors()
    {
        await using var wrongPassword = new HomeAssistantMqttTransport();
        await Assert.ThrowsAnyAsync<Exception>(() => wrongPassword.ConnectAsync(Settings("wrong"), CancellationToken.None));
        await using var refused = new HomeAssistantMqttTransport();
        // The second FreePort gives a port where nothing listens, so the connection is refused.
        // Publishing on a transport that never connected must throw IOException.
        await Assert.ThrowsAnyAsync<Exception>(() => refused.ConnectAsync(Settings() with { Port = FreePort() }, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => refused.PublishAsync("topic", "payload", false, CancellationToken.None));
    }

    [Fact]
    public void FramesKeepOnlyFreshValidReadingsInTheExpectedUnitAndRange()
    {
        var settings = Settings();
        // Each rejected tuple differs from an accepted one in one respect. cpu.usage has flags 3,
        // cpu.edc has flags 0, and gpu.0.temp has age 60 000. cpu.ppt and cpu.tdc keep flags 1 and
        // age 100, so their rejection comes from the unit or the value.
        var snapshot = Snapshot(
            ("cpu.temp", "°C", 61.25, 1, 100),
            ("cpu.usage", "%", 40, 3, 100),
            ("cpu.ppt", "A", 120, 1, 100),
            ("cpu.tdc", "A", 9000, 1, 100),
            ("cpu.edc", "A", 140, 0, 100),
            ("gpu.0.temp", "C", 50, 1, 60_000),
            ("gpu.0.usage", "%", 30, 1, 100));
        var plan = HomeAssistantDiscovery.CreatePlan(settings, snapshot);

        var values = Values(plan.Frames(snapshot, true));
        // 61.25 is reported as 61.3, so values are rounded to one decimal.
        Assert.Equal(61.3, values[HomeAssistantDiscovery.SensorKey("cpu.temp")].GetDouble());
        Assert.Equal(30, values[HomeAssistantDiscovery.SensorKey("gpu.0.usage")].GetDouble());
        // Rejected sensors are not left out of the payload; each is present with a JSON null.
        foreach (var rejected in new[] { "cpu.usage", "cpu.ppt", "cpu.tdc", "cpu.edc", "gpu.0.temp" })
            Assert.Equal(JsonValueKind.Null, values[HomeAssistantDiscovery.SensorKey(rejected)].ValueKind);

        // With false as the second argument, even the otherwise valid gpu.0.usage reading is sent
        // as null.
        Assert.Equal(JsonValueKind.Null, Values(plan.Frames(snapshot, false))[HomeAssistantDiscovery.SensorKey("gpu.0.usage")].ValueKind);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
