/*
 * Stand-in for the monitoring web server that Hydra Connect registers with and publishes to (in
 * production https://hydra-connect.example), which can't be had here. It serves the server's
 * routes as the agent calls them, with their state kept in memory (StandInState): the v2 HTTP API
 * (ConnectionRoutes, DiscordRoutes, with the Discord sign-in page), the publishing WebSocket and
 * the log export upload (PublishRoutes), and the update server's envelope and package routes for a
 * release it signs itself (UpdateRoutes). While maintenance is on, every route but the version
 * answers 503 with the maintenance code. Tests start it in process on a loopback URL (port 0 picks
 * a free port, Url tells which); Program.cs starts it from the command line, and Kestrel's own
 * settings (Kestrel:Certificates:Default) give it a certificate for https.
 */
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.ServerStandIn;

public sealed class StandInServer : IAsyncDisposable
{
    private WebApplication? _app;

    public StandInState State { get; } = new();

    public StandInUpdates Updates { get; } = new();

    /// <summary>The bound origin, e.g. http://127.0.0.1:41234, once started.</summary>
    public string Url { get; private set; } = "";

    public async Task StartAsync(string url, string[]? args = null)
    {
        var builder = WebApplication.CreateBuilder(args ?? []);
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // The wire's own JSON policy (Protocol.Json): exact names, nulls left out.
            options.SerializerOptions.PropertyNameCaseInsensitive = false;
            options.SerializerOptions.DefaultIgnoreCondition = Protocol.Json.DefaultIgnoreCondition;
        });
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Use(async (context, next) =>
        {
            if (State.MaintenanceMode && context.Request.Path != "/api/v2/system/version")
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsJsonAsync(new MaintenanceUnavailableInfo("maintenance", "", 15));
                return;
            }
            await next();
        });
        _app.MapConnectionRoutes(State);
        _app.MapDiscordRoutes(State);
        _app.MapPublishRoutes(State);
        _app.MapUpdateRoutes(Updates);
        await _app.StartAsync();
        Url = _app.Urls.First().TrimEnd('/');
    }

    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
