using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Benchmarks;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Agent.Mcp;
using dorvefen.hydra_connect.Agent.Networking;
using dorvefen.hydra_connect.Agent.Updates;
using dorvefen.hydra_connect.Agent.WireView;
using dorvefen.hydra_connect.Contracts;
using dorvefen.hydra_connect.Stubs;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Mcp;

/// <summary>
/// The server as AgentController builds it, over HTTP on a free loopback port: the real handler,
/// telemetry from TelemetrySnapshotSource reading the HYDRA stand-in, and LocalMcpControlProvider
/// with the real controllers and the HYDRA control gateway on the stand-in's pipe.
/// </summary>
public sealed class LocalMcpServerTests : IAsyncLifetime
{
    private readonly HydraStandIn _hydra = HydraStandIn.CreateTemporary();
    private readonly HttpClient _http = new();
    private readonly int _port;
    /// <summary>
    /// Read through a delegate on every call, so a test can log in by replacing this field
    /// mid-test.
    /// </summary>
    private AgentSettings _settings = AgentSettings.Empty;
    private LocalMcpServer _server = null!;
    /// <summary>
    /// JSON-RPC request id, incremented on each call so every request in a test has its own id.
    /// </summary>
    private int _id;

    public LocalMcpServerTests()
    {
        // Port 0 makes the OS pick a free port. The listener is disposed when the constructor
        // ends, so the server can bind that port later.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        _hydra.StartControl();
        // Sets cpu.temp to 50 and cpu.usage to 12.5 before the server starts, so the first
        // telemetry call has a frame to read.
        _hydra.WriteFrame(Frame(50));
        _server = Build(new HydraControlClient(_hydra.PipeName));
        await _server.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _hydra.Dispose();
        _http.Dispose();
    }

    private LocalMcpServer Build(IHydraControlTransport control, YCruncherStateMessage? yCruncherState = null)
    {
        var source = new TelemetrySnapshotSource(new HydraSharedMemoryReader(_hydra.Map), null, null,
            new HydraPerCoreMetadataReader(new HydraControlClient(_hydra.PipeName)));
        var history = new McpTelemetryHistory();
        // Each published snapshot is recorded, so get_sensor_history and compare_snapshots have
        // more than one point to work with.
        source.SnapshotAvailable += snapshot => history.Record(snapshot);
        var cb23 = new Cb23Controller();
        var controls = new LocalMcpControlProvider(() => _settings,
            () => new AgentRuntimeState("", false, true, HydraVersion: HydraStandIn.AppVersion),
            () => AgentUpdateState.Idle, _ => { }, _ => { }, source.WireViewBinding, new WireViewWriter(),
            new WireViewWriteGate(null), cb23, source.InvalidateWireViewConfiguration,
            AgentBuild.YCruncherControlEnabled
                ? yCruncherState is null ? new YCruncherController(cb23) : new YCruncherController(cb23, yCruncherState)
                : null, new HydraControlGateway(control));
        return new LocalMcpServer(new HydraMcpTelemetryProvider(source), new HydraLogSource((string?)null),
            controls, _port, history);
    }

    private static StandInSensor[] Frame(double temperature) =>
        [new("cpu.temp", "CPU", "CPU Temperature", "C", temperature), new("cpu.usage", "CPU", "CPU Usage", "%", 12.5)];

    private async Task<(HttpStatusCode Status, JsonElement Body)> Post(string body, string? origin = null,
        string contentType = "application/json")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{_port}/mcp")
        {
            Content = new StringContent(body, Encoding.UTF8, contentType)
        };
        if (origin is not null) request.Headers.Add("Origin", origin);
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty response body becomes a default JsonElement rather than a parse error.
        return (response.StatusCode, text.Length == 0 ? default : JsonSerializer.Deserialize<JsonElement>(text));
    }

    private async Task<JsonElement> Rpc(string method, object? parameters = null)
    {
        // @params is needed because params is a C# keyword; the property still serializes as
        // params.
        var (status, body) = await Post(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++_id, method, @params = parameters }));
        Assert.Equal(HttpStatusCode.OK, status);
        return body.GetProperty("result");
    }

    /// <summary>Returns the structured content; isError must match the expectation.</summary>
    private async Task<JsonElement> Tool(string name, object? arguments, bool isError = false)
    {
        var result = await Rpc("tools/call", new { name, arguments });
        // Tool failures still arrive as HTTP 200 results with isError set, not as JSON-RPC errors.
        Assert.Equal(isError, result.GetProperty("isError").GetBoolean());
        return result.GetProperty("structuredContent");
    }

    [Fact]
    public async Task InitializeThenToolsListListsTheToolsOfThisBuild()
    {
        var initialize = await Rpc("initialize", new { protocolVersion = "2025-06-18" });
        Assert.Equal("2025-06-18", initialize.GetProperty("protocolVersion").GetString());
        var names = (await Rpc("tools/list")).GetProperty("tools").EnumerateArray()
            .Select(tool => tool.GetProperty("name").GetString()).Order().ToArray();
        // The y-cruncher tools are expected only when AgentBuild.YCruncherControlEnabled is on.
        string[] expected =
        [
            "bind_wireview_device", "compare_snapshots", "control_cb23", "get_active_limits", "get_benchmark_analysis",
            "get_cb23_status", "get_client_status", "get_core_health", "get_hydra_changes", "get_hydra_control_catalog",
            "get_hydra_status", "get_hydra_telemetry", "get_mcp_capabilities", "get_sensor_history", "get_system_health",
            "get_wireview_status", "list_hydra_logs", "list_hydra_sensors", "read_hydra_cpu_control", "read_hydra_log",
            "read_hydra_monitoring_control", "read_hydra_nvidia_control", "read_hydra_radeon_control", "search_logs",
            "set_hydra_app_pack_folder", "set_start_with_windows", "write_hydra_cpu_control", "write_hydra_monitoring_control",
            "write_hydra_nvidia_control", "write_hydra_radeon_control", "write_wireview_configuration",
            .. AgentBuild.YCruncherControlEnabled ? new[] { "control_ycruncher", "get_ycruncher_status" } : []
        ];
        Assert.Equal(expected.Order(), names);
    }

    [Fact]
    public async Task TelemetryHistoryAndComparisonReadTheStandInsFrames()
    {
        var first = await Tool("get_hydra_telemetry", new { sensorIds = new[] { "cpu.temp", "cpu.usage" } });
        var sensors = first.GetProperty("sensors").EnumerateArray().ToDictionary(
            sensor => sensor.GetProperty("id").GetString()!, sensor => sensor.GetProperty("value").GetDouble());
        Assert.Equal(50, sensors["cpu.temp"]);
        Assert.Equal(12.5, sensors["cpu.usage"]);

        // A second frame at 61 gives the history a range of 50 to 61, and a delta of 11 between
        // the two snapshots.
        _hydra.WriteFrame(Frame(61));
        var second = await Tool("get_hydra_telemetry", new { sensorIds = new[] { "cpu.temp" } });
        var history = await Tool("get_sensor_history", new { sensorIds = new[] { "cpu.temp" } });
        var series = history.GetProperty("series")[0];
        Assert.Equal(50, series.GetProperty("minimum").GetDouble());
        Assert.Equal(61, series.GetProperty("maximum").GetDouble());

        var comparison = await Tool("compare_snapshots", new
        {
            fromSnapshotId = first.GetProperty("snapshotId").GetString(),
            toSnapshotId = second.GetProperty("snapshotId").GetString(),
            sensorIds = new[] { "cpu.temp", "cpu.usage" }
        });
        // cpu.usage stayed 12.5 in both frames, so only cpu.temp is reported as changed.
        var change = Assert.Single(comparison.GetProperty("changes").EnumerateArray());
        Assert.Equal("cpu.temp", change.GetProperty("id").GetString());
        Assert.Equal(11, change.GetProperty("delta").GetDouble());
    }

    [Fact]
    public async Task WritesNeedALoginAndADryRunDispatchesNothing()
    {
        // confirmHardwareWrite is set, yet the first attempt is still refused because no Discord
        // account is linked.
        var write = new { method = "set_polling_period", parameters = new { pollingPeriodMs = 700 }, confirmHardwareWrite = true };
        var refused = await Tool("write_hydra_monitoring_control", write, isError: true);
        Assert.Equal("discord_login_required", refused.GetProperty("error").GetProperty("code").GetString());

        // Linking Discord in settings is what lets the same write through below.
        _settings = _settings with { ShortId = "abc123", PublisherSecret = "secret", DiscordLinked = true };
        var dryRun = await Tool("write_hydra_monitoring_control",
            new { method = "set_polling_period", parameters = new { pollingPeriodMs = 700 }, dryRun = true });
        Assert.True(dryRun.GetProperty("executable").GetBoolean());
        Assert.False(dryRun.GetProperty("hardwareWriteDispatched").GetBoolean());
        Assert.Equal(1000, _hydra.PollingPeriodMs);

        await Tool("write_hydra_monitoring_control", write);
        Assert.Equal(700, _hydra.PollingPeriodMs);
    }

    [Fact]
    public async Task MonitoringIntervalIsReadWithoutALogin()
    {
        var read = await Tool("read_hydra_monitoring_control", new { method = "get_status", parameters = new { } });
        Assert.Equal(1000, read.GetProperty("response").GetProperty("result").GetProperty("pollingPeriodMs").GetInt32());
    }

    [Fact]
    public async Task CpuControlReadIsAnsweredByHydra()
    {
        _hydra.CurveOptimizer[0] = -9;
        var read = await Tool("read_hydra_cpu_control", new { method = "cpu.co.get", parameters = new { } });
        var cores = read.GetProperty("response").GetProperty("result").GetProperty("cores");
        Assert.Equal(Environment.ProcessorCount, cores.GetArrayLength());
        Assert.Equal(-9, cores[0].GetProperty("value").GetInt32());
    }

    [Fact]
    public async Task RefusalsKeepTheirStatusAndShape()
    {
        // A foreign Origin is refused with 403, and a non-JSON content type with 415.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("{}", origin: "http://example.com")).Status);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await Post("{}", contentType: "text/plain")).Status);
        // A boolean is not a valid JSON-RPC id, so the request gets 400 and the error reply
        // carries a null id.
        var (status, invalid) = await Post("{\"jsonrpc\":\"2.0\",\"id\":true,\"method\":\"ping\"}");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(JsonValueKind.Null, invalid.GetProperty("id").ValueKind);
        // An unknown tool name comes back as a tool result with isError and code unknown_tool, not
        // as an HTTP error.
        var unknown = await Tool("format_disk", null, isError: true);
        Assert.Equal("unknown_tool", unknown.GetProperty("error").GetProperty("code").GetString());
    }

    /// <summary>
    /// Waits 3.5 seconds before passing each gateway call on.
    /// </summary>
    private sealed class SlowTransport(IHydraControlTransport inner) : IHydraControlTransport
    {
        public JsonElement Invoke(string method, JsonElement parameters, int timeoutMilliseconds)
        {
            Thread.Sleep(3500);
            return inner.Invoke(method, parameters, timeoutMilliseconds);
        }
    }

    [Fact]
    public async Task AControlCallSlowerThanTheRequestTimerStillAnswers()
    {
        await _server.DisposeAsync();
        // Only the gateway's transport is slowed; the per-core metadata reader from Build keeps a
        // direct client.
        _server = Build(new SlowTransport(new HydraControlClient(_hydra.PipeName)));
        await _server.StartAsync(CancellationToken.None);
        var read = await Tool("read_hydra_cpu_control", new { method = "cpu.curveShaper.get", parameters = new { } });
        // Getting five curve-shaper values with isError false shows the delayed answer still
        // reached the caller.
        Assert.Equal(5, read.GetProperty("response").GetProperty("result").GetProperty("values").GetArrayLength());
    }

    [Fact]
    public async Task BenchmarkAnalysisTakesTheYCruncherRunWhenCb23NeverStarted()
    {
        var runId = Guid.NewGuid().ToString("N");
        await _server.DisposeAsync();
        // The supplied state says a y-cruncher run started five seconds ago and is still running,
        // while Cb23 has never started.
        _server = Build(new HydraControlClient(_hydra.PipeName), YCruncherStateMessage.Empty() with
            { Available = true, State = "running", Code = "running", RunId = runId, StartedUtc = DateTimeOffset.UtcNow.AddSeconds(-5) });
        await _server.StartAsync(CancellationToken.None);
        var analysis = await Tool("get_benchmark_analysis", new { });
        Assert.Equal(("ycruncher", runId), (analysis.GetProperty("kind").GetString(), analysis.GetProperty("runId").GetString()));
    }
}
