/*
 * Stand-in for the monitoring web server's storage (part of the server stand-in, see
 * StandInServer.cs). It keeps everything in memory under one lock: the registrations with their
 * publisher secrets and access tokens, the Discord pairings, the live publishing sessions, the
 * log export requests sent to agents and the uploads that answered them, and the maintenance
 * switch, which ends the live sessions when it is turned on. Secrets and ids are made from random
 * bytes in the lengths the agent expects: 6-letter short ids, 22-character pairing ids,
 * 43-character base64url secrets, 64-hex upload tokens.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using dorvefen.hydra_connect.Contracts;
using ConnectionInfo = dorvefen.hydra_connect.Contracts.ConnectionInfo;

namespace dorvefen.hydra_connect.ServerStandIn;

public sealed class StandInRegistration
{
    public required string ShortId { get; init; }
    public required string PublisherSecret { get; init; }
    public required string Nickname { get; set; }
    public required string AccessToken { get; set; }
    public required string DeviceFingerprint { get; init; }
    public bool IsPrivate { get; set; }
    public bool DiscordLinked { get; set; }
    public bool DiscordBotEnabled { get; set; } = true;
    public int ActiveViewers { get; set; }

    /// <summary>A private profile's link carries its access token, so rotating the token changes it.</summary>
    public string ViewerUrl(string origin) =>
        $"{origin}/v/{ShortId}" + (IsPrivate ? $"?access={AccessToken}" : "");

    public RegistrationResult ToResult(string origin) =>
        new(ShortId, Nickname, PublisherSecret, ViewerUrl(origin), IsPrivate);

    public ConnectionInfo ToInfo(string origin) =>
        new(ShortId, Nickname, ViewerUrl(origin), IsPrivate, DiscordLinked, DiscordBotEnabled);
}

public sealed class StandInPairing
{
    public required string PairingId { get; init; }
    public required string PollToken { get; init; }
    public required DiscordPairingCreateRequest Request { get; init; }
    public required DateTimeOffset ExpiresUtc { get; init; }
    /// <summary>pending until the start page approves, awaiting_client until complete, then registered.</summary>
    public string Status { get; set; } = "pending";
    public string? Proof { get; set; }
    public StandInRegistration? Registration { get; set; }
}

public sealed record LogExportUpload(
    string RequestId,
    string ShortId,
    string? FileName,
    string? Format,
    string? Modified,
    string? Captured,
    string? Error,
    byte[] Body);

public sealed class StandInState
{
    public const int PairingLifetimeSeconds = 300;
    private const string ShortIdAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object _sync = new();
    private readonly Dictionary<string, StandInRegistration> _registrations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StandInPairing> _pairings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PublishSession> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (LogExportRequestMessage Request, string ShortId)> _exports = new(StringComparer.Ordinal);
    private readonly List<LogExportUpload> _uploads = [];

    /// <summary>While on, the version route reports it and every other route answers 503.</summary>
    public bool MaintenanceMode { get; set; }

    /// <summary>
    /// Turning maintenance on also ends the live publishing sessions, with the close (1001,
    /// "maintenance") the agent takes for a server in maintenance.
    /// </summary>
    public async Task SetMaintenanceAsync(bool on)
    {
        MaintenanceMode = on;
        if (!on) return;
        PublishSession[] sessions;
        lock (_sync) sessions = _sessions.Values.ToArray();
        foreach (var session in sessions)
            await session.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "maintenance");
    }

    public IReadOnlyList<StandInRegistration> Registrations
    {
        get { lock (_sync) return _registrations.Values.ToArray(); }
    }

    public IReadOnlyList<LogExportUpload> Uploads
    {
        get { lock (_sync) return _uploads.ToArray(); }
    }

    public StandInRegistration? Find(string shortId)
    {
        lock (_sync) return _registrations.GetValueOrDefault(shortId);
    }

    public void SetViewers(string shortId, int activeViewers)
    {
        lock (_sync) _registrations[shortId].ActiveViewers = activeViewers;
    }

    public PublishSession? Session(string shortId)
    {
        lock (_sync) return _sessions.GetValueOrDefault(shortId);
    }

    /// <summary>Waits for the agent of this short id to open its publishing WebSocket.</summary>
    public async Task<PublishSession> WaitForSessionAsync(string shortId, TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        PublishSession? session;
        while ((session = Session(shortId)) is null)
            await Task.Delay(20, cancellation.Token);
        return session;
    }

    /// <summary>Runs the change under the lock, so a check and its write cannot interleave with another request.</summary>
    public T Locked<T>(Func<T> change)
    {
        lock (_sync) return change();
    }

    public StandInRegistration? FindBySecret(string? publisherSecret)
    {
        lock (_sync)
            return _registrations.Values.FirstOrDefault(registration =>
                publisherSecret is not null && Equal(registration.PublisherSecret, publisherSecret));
    }

    internal bool NicknameTaken(string nickname, StandInRegistration? except) =>
        _registrations.Values.Any(registration => registration != except &&
            string.Equals(registration.Nickname, nickname, StringComparison.OrdinalIgnoreCase));

    internal StandInRegistration AddRegistration(string nickname, string accessToken, string deviceFingerprint,
        bool isPrivate, bool discordLinked)
    {
        string shortId;
        do shortId = RandomNumberGenerator.GetString(ShortIdAlphabet, 6);
        while (_registrations.ContainsKey(shortId));
        var registration = new StandInRegistration
        {
            ShortId = shortId,
            PublisherSecret = NewSecret(32),
            Nickname = nickname,
            AccessToken = accessToken,
            DeviceFingerprint = deviceFingerprint,
            IsPrivate = isPrivate,
            DiscordLinked = discordLinked
        };
        _registrations.Add(shortId, registration);
        return registration;
    }

    internal void RemoveRegistration(StandInRegistration registration) => _registrations.Remove(registration.ShortId);

    internal StandInPairing AddPairing(DiscordPairingCreateRequest request)
    {
        var pairing = new StandInPairing
        {
            PairingId = NewSecret(16),
            PollToken = NewSecret(32),
            Request = request,
            ExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(PairingLifetimeSeconds)
        };
        lock (_sync) _pairings.Add(pairing.PairingId, pairing);
        return pairing;
    }

    internal StandInPairing? FindPairing(string pairingId)
    {
        lock (_sync) return _pairings.GetValueOrDefault(pairingId);
    }

    internal void SetSession(PublishSession session)
    {
        lock (_sync) _sessions[session.ShortId] = session;
    }

    internal void RemoveSession(PublishSession session)
    {
        lock (_sync)
            if (_sessions.GetValueOrDefault(session.ShortId) == session)
                _sessions.Remove(session.ShortId);
    }

    internal void AddExport(LogExportRequestMessage request, string shortId)
    {
        lock (_sync) _exports.Add(request.RequestId, (request, shortId));
    }

    /// <summary>Each request takes one upload; a second one finds nothing.</summary>
    internal (LogExportRequestMessage Request, string ShortId)? TakeExport(string requestId, string? uploadToken)
    {
        lock (_sync)
        {
            if (!_exports.TryGetValue(requestId, out var export) || uploadToken is null ||
                !Equal(export.Request.UploadToken, uploadToken))
                return null;
            _exports.Remove(requestId);
            return export;
        }
    }

    internal void AddUpload(LogExportUpload upload)
    {
        lock (_sync) _uploads.Add(upload);
    }

    /// <summary>Unpadded base64url of fresh random bytes: 16 bytes give 22 characters, 32 give 43.</summary>
    internal static string NewSecret(int bytes) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The pairing's binding hash is base64url SHA-256 over the ASCII text of the secret.</summary>
    internal static string BindingHash(string secret) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(secret))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static bool Equal(string left, string right) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
}
