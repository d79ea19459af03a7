/*
 * Runs TelemetryPublisher against StandInServer and a temporary HydraStandIn. InitializeAsync
 * registers a publisher and writes a logs folder with one daily text file containing the publisher
 * secret and one nested log. One test follows a live session: status, catalog and sample messages,
 * then a log catalog and tail after a watch request. It goes on to a daily export upload and the
 * run ending with SERVER_MAINTENANCE. The other checks that a handshake with a wrong secret throws
 * and is logged with 401.
 */
using System.Net.WebSockets;
using System.Text;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Diagnostics;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Agent.Networking;
using dorvefen.hydra_connect.Contracts;
using dorvefen.hydra_connect.ServerStandIn;
using dorvefen.hydra_connect.Stubs;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Networking;

public sealed class TelemetryPublisherTests : IAsyncLifetime
{
    /// <summary>
    /// Upper bound for each wait on the server's side of the session.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly StandInServer _server = new();
    private readonly HydraStandIn _hydra = HydraStandIn.CreateTemporary();
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private ConnectionDiagnosticsLog _log = null!;
    private AgentSettings _settings = null!;

    public async Task InitializeAsync()
    {
        await _server.StartAsync("http://127.0.0.1:0");
        _log = new ConnectionDiagnosticsLog(Path.Combine(_folder, "diagnostics"));
        string accessToken = ServerApiClientTests.Token();
        var registration = await new ServerApiClient(_log).RegisterAsync(_server.Url, "publisher", accessToken, "fingerprint", false, CancellationToken.None);
        _settings = ServerApiClientTests.Settings(_server.Url, registration, accessToken);
        Directory.CreateDirectory(Path.Combine(_folder, "logs", "sub"));
        // The publisher secret is written into the log so that the tail and the export can be
        // checked for redaction.
        File.WriteAllText(Path.Combine(_folder, "logs", "2025_01_02.txt"), $"started\nsecret {_settings.PublisherSecret}\n");
        File.WriteAllText(Path.Combine(_folder, "logs", "sub", "other.log"), "other\n");
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _hydra.Dispose();
        Directory.Delete(_folder, true);
    }

    private TelemetrySnapshotSource Telemetry() => new(new HydraSharedMemoryReader(_hydra.Map), null, null);

    [Fact]
    public async Task PublishesHydraFramesWatchedLogsAndTheDailyExport()
    {
        // Written before the publisher starts, so there is a frame for the first catalog and
        // sample.
        _hydra.WriteFrame();
        // The last argument supplies the MCP status sent in the status message, checked as ready
        // below.
        var publisher = new TelemetryPublisher(new DailyLogSource(Path.Combine(_folder, "logs")), Telemetry(), _log, () => "ready");
        // Not awaited yet: the connection runs until the server ends it, and the task is checked
        // at the end.
        var run = publisher.RunConnectionAsync(_settings, _ => { }, CancellationToken.None);
        var session = await _server.State.WaitForSessionAsync(_settings.ShortId, Wait);

        Assert.Equal("ready", (await session.WaitForAsync("status", Wait)).GetProperty("mcpStatus").GetString());
        var catalog = await session.WaitForAsync("catalog", Wait);
        var sample = await session.WaitForAsync("sample", Wait);
        // Each catalog sensor has one reading in the sample.
        Assert.Equal(catalog.GetProperty("sensors").GetArrayLength(), sample.GetProperty("readings").GetArrayLength());
        Assert.Equal(ProductVersion.Current, session.AgentVersion);

        await session.SendLogWatchAsync("2025_01_02.txt");
        var files = (await session.WaitForAsync("log_catalog", Wait)).GetProperty("files").EnumerateArray()
            .Select(file => file.GetProperty("path").GetString()).Order();
        // The nested file is listed with a forward-slash path relative to the logs root.
        Assert.Equal(["2025_01_02.txt", "sub/other.log"], files);
        var tail = (await session.WaitForAsync("log_tail", Wait)).GetProperty("content").GetString()!;
        Assert.StartsWith("started", tail);
        // The tail starts with the file's first line, and the publisher secret has been removed
        // from it.
        Assert.DoesNotContain(_settings.PublisherSecret, tail);

        await session.RequestLogExportAsync();
        using (var timeout = new CancellationTokenSource(Wait))
            while (_server.State.Uploads.Count == 0) await Task.Delay(20, timeout.Token);
        var upload = _server.State.Uploads[0];
        // The daily file is uploaded as txt with no error, and its body is redacted like the tail.
        Assert.Equal(("2025_01_02.txt", "txt", null), (upload.FileName, upload.Format, upload.Error));
        Assert.StartsWith("started", Encoding.UTF8.GetString(upload.Body));
        Assert.DoesNotContain(_settings.PublisherSecret, Encoding.UTF8.GetString(upload.Body));

        await _server.State.SetMaintenanceAsync(true);
        // Turning maintenance on ends the running connection, whose task fails with the
        // SERVER_MAINTENANCE code.
        Assert.Equal("SERVER_MAINTENANCE", (await Assert.ThrowsAsync<ClassifiedConnectionException>(() => run)).FailureCode);
    }

    [Fact]
    public async Task RefusedHandshakeIsLoggedWithItsStatus()
    {
        var publisher = new TelemetryPublisher(new HydraLogSource(Path.Combine(_folder, "logs")), Telemetry(), _log);
        await Assert.ThrowsAsync<WebSocketException>(() => publisher.RunConnectionAsync(
            _settings with { PublisherSecret = ServerApiClientTests.Token() }, _ => { }, CancellationToken.None));
        // The refused handshake throws WebSocketException, yet the log still records code and
        // status.
        Assert.Equal(("AUTHENTICATION_REJECTED", 401), (_log.LastFault!.Entry.FailureCode, _log.LastFault.Entry.HttpStatus));
    }

    /// <summary>
    /// HydraLogSource checks an exported file's final path through kernel32, which Linux lacks; this
    /// source reads the same newest daily file plainly and passes everything else through.
    /// </summary>
    private sealed class DailyLogSource(string root) : IHydraLogSource, IHydraDailyLogExporter
    {
        private readonly HydraLogSource _source = new(root);
        public string? RootPath => _source.RootPath;
        public bool IsAvailable => _source.IsAvailable;
        public IReadOnlyList<HydraLogFile> List(int limit = Protocol.MaximumLogFiles) => _source.List(limit);
        public HydraLogContent Read(string relativePath, int tailLines = 200, int maximumCharacters = 50_000) =>
            _source.Read(relativePath, tailLines, maximumCharacters);

        public HydraDailyLog ReadLatestDaily(int maximumBytes, CancellationToken token)
        {
            // Takes only top-level .txt files accepted by HydraLogExport.IsDailyFile and picks the
            // greatest path by string comparison; here that is the one daily file.
            string path = Directory.GetFiles(root, "*.txt").Where(file => HydraLogExport.IsDailyFile(Path.GetFileName(file))).Max()!;
            // maximumBytes and token are not used; the whole file is read.
            return new HydraDailyLog(Path.GetFileName(path), File.GetLastWriteTimeUtc(path), DateTimeOffset.UtcNow, File.ReadAllBytes(path));
        }
    }
}
