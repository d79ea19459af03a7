/*
 * Exercises ServerApiClient against StandInServer on a loopback port, with a
 * ConnectionDiagnosticsLog in a temporary folder recording faults. One test follows a registration
 * through token rotation, setting changes, viewer counts and deletion. Another checks that a wrong
 * publisher secret and server maintenance surface with their failure codes and are logged. A third
 * runs a Discord pairing from creation through the browser redirect to completion with the binding
 * secret. TelemetryPublisherTests reuses Token and Settings.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using dorvefen.hydra_connect.Agent;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Diagnostics;
using dorvefen.hydra_connect.Agent.Networking;
using dorvefen.hydra_connect.Contracts;
using dorvefen.hydra_connect.ServerStandIn;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Networking;

public sealed class ServerApiClientTests : IAsyncLifetime
{
    private readonly StandInServer _server = new();
    private readonly string _logDirectory = Directory.CreateTempSubdirectory().FullName;
    private ConnectionDiagnosticsLog _log = null!;
    private ServerApiClient _api = null!;
    private static readonly CancellationToken None = CancellationToken.None;

    public async Task InitializeAsync()
    {
        // Port 0 lets a free port be picked; tests reach the server through _server.Url.
        await _server.StartAsync("http://127.0.0.1:0");
        _log = new ConnectionDiagnosticsLog(_logDirectory);
        _api = new ServerApiClient(_log);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_logDirectory, true);
    }

    /// <summary>
    /// 32 random bytes as unpadded base64url: 44 base64 characters minus one '=' leaves 43, using
    /// only letters, digits, - and _.
    /// </summary>
    internal static string Token() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Builds settings for a fresh registration from its returned fields and the given access
    /// token; the remaining positional values are fixed.
    /// </summary>
    internal static AgentSettings Settings(string serverUrl, RegistrationResult registration, string accessToken) =>
        new(serverUrl, registration.Nickname, registration.ShortId, registration.PublisherSecret, accessToken, "",
            registration.ViewerUrl, registration.IsPrivate, false, null, false, "", true, false);

    [Fact]
    public async Task RegistersChangesRotatesCountsViewersAndDeletes()
    {
        string accessToken = Token();
        // Registered with the flag set to true; the rotation result below reports IsPrivate true.
        var registration = await _api.RegisterAsync(_server.Url, "tester", accessToken, "fingerprint", true, None);
        var settings = Settings(_server.Url, registration, accessToken);

        string rotated = Token();
        var tokenResult = await _api.UpdateAccessTokenAsync(settings, rotated, None);
        // The rotation is visible on the server: the token stored for this short id is now the new
        // one.
        Assert.Equal((true, rotated), (tokenResult.IsPrivate, _server.State.Find(registration.ShortId)!.AccessToken));
        // While private, the viewer URL ends with the current access token.
        Assert.EndsWith(rotated, tokenResult.ViewerUrl);

        // Renames the connection and makes it public. The next call passes null for both, and the
        // result keeps those values, so null fields leave settings unchanged.
        await _api.UpdateConnectionAsync(settings, new ConnectionUpdate("renamed", false), None);
        var info = await _api.UpdateConnectionAsync(settings, new ConnectionUpdate(null, null, false), None);
        Assert.Equal(("renamed", false, false), (info.Nickname, info.IsPrivate, info.DiscordBotEnabled));
        // Once public, the viewer URL no longer carries the token.
        Assert.DoesNotContain(rotated, info.ViewerUrl);

        _server.State.SetViewers(registration.ShortId, 3);
        Assert.Equal(3, (await _api.GetViewerSessionsAsync(settings, None)).ActiveViewers);
        // Disconnecting answers with the count left afterwards, 0, and a fresh query agrees.
        Assert.Equal(0, (await _api.DisconnectViewersAsync(settings, None)).ActiveViewers);
        Assert.Equal(0, (await _api.GetViewerSessionsAsync(settings, None)).ActiveViewers);

        await _api.DeleteConnectionAsync(settings, None);
        Assert.Empty(_server.State.Registrations);
    }

    [Fact]
    public async Task WrongBearerAndMaintenanceAreClassified()
    {
        string accessToken = Token();
        var registration = await _api.RegisterAsync(_server.Url, "tester", accessToken, "fingerprint", false, None);
        // Same registration but a random publisher secret, so authenticated calls are rejected.
        var settings = Settings(_server.Url, registration, accessToken) with { PublisherSecret = Token() };

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetConnectionAsync(settings, None));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal("Invalid publisher secret.", refused.Message);
        // The server's refusal text becomes the exception message, and the log classifies the
        // fault as AUTHENTICATION_REJECTED with status 401.
        Assert.Equal(("AUTHENTICATION_REJECTED", 401), (_log.LastFault!.Entry.FailureCode, _log.LastFault.Entry.HttpStatus));

        _server.State.MaintenanceMode = true;
        // The version endpoint still answers during maintenance and reports it.
        Assert.True((await _api.GetSystemVersionAsync(_server.Url, None)).MaintenanceMode);
        // Registration during maintenance throws ClassifiedConnectionException rather than a plain
        // HTTP error, and the same code is logged.
        var maintenance = await Assert.ThrowsAsync<ClassifiedConnectionException>(
            () => _api.RegisterAsync(_server.Url, "other", Token(), "fingerprint", false, None));
        Assert.Equal("SERVER_MAINTENANCE", maintenance.FailureCode);
        Assert.Equal("SERVER_MAINTENANCE", _log.LastFault!.Entry.FailureCode);
    }

    [Fact]
    public async Task DiscordPairingIsApprovedByTheStartPageAndCompletedWithTheBindingSecret()
    {
        string secret = Token();
        // The server gets only this hash, base64url SHA-256 of the ASCII secret without padding;
        // the secret itself is sent only at completion.
        string hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(secret)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var pairing = await _api.CreateDiscordPairingAsync(_server.Url, Token(), "fingerprint", false, hash, None);
        Assert.Equal("pending", (await _api.GetDiscordPairingAsync(_server.Url, pairing.PairingId, pairing.PollToken, None)).Status);

        // Registered before the browser step, so the redirect below has a waiting handoff for this
        // pairing id to deliver to.
        using var handoff = DiscordPairingHandoffBroker.Register(pairing.PairingId);
        // Redirects are not followed, so the start page's Location header can be read and handed
        // to the broker directly.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var page = await browser.GetAsync(pairing.AuthorizeUrl);
        Assert.True(DiscordPairingHandoffBroker.TryDeliver(page.Headers.Location!.OriginalString));
        string proof = await handoff.Proof;
        // Approval by the start page moves the pairing to awaiting_client; it is not registered
        // until the client completes it.
        Assert.Equal("awaiting_client", (await _api.GetDiscordPairingAsync(_server.Url, pairing.PairingId, pairing.PollToken, None)).Status);

        // A secret that does not match the hash is refused with 403, even with a valid proof.
        var wrong = await Assert.ThrowsAsync<HttpRequestException>(() => _api.CompleteDiscordPairingAsync(
            _server.Url, pairing.PairingId, pairing.PollToken, Token(), proof, None));
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);

        var done = await _api.CompleteDiscordPairingAsync(_server.Url, pairing.PairingId, pairing.PollToken, secret, proof, None);
        Assert.Equal("registered", done.Status);
        Assert.True(_server.State.Find(done.Registration!.ShortId)!.DiscordLinked);
        // Polling after completion returns the same registration that completion did.
        Assert.Equal(done.Registration, (await _api.GetDiscordPairingAsync(_server.Url, pairing.PairingId, pairing.PollToken, None)).Registration);
    }
}
