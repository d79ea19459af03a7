/*
 * Immutable records carry data through the pairing create, poll and complete steps and the later
 * connection read and update calls.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record DiscordPairingCreateRequest(
    string AccessToken,
    string DeviceFingerprint,
    bool IsPrivate,
    string DeviceBindingHash);

public sealed record DiscordPairingCreateResult(
    string PairingId,
    string PollToken,
    string AuthorizeUrl,
    int ExpiresInSeconds);

/// <summary>
/// Registration is nullable and defaults to null, so callers must check it before reading the
/// publisher secret or viewer link.
/// </summary>
public sealed record DiscordPairingStatusResult(
    string Status,
    RegistrationResult? Registration = null);

public sealed record DiscordPairingCompleteRequest(
    string DeviceBindingSecret,
    string BrowserHandoffProof,
    string? ExistingPublisherSecret = null);

public sealed record RegistrationResult(
    string ShortId,
    string Nickname,
    string PublisherSecret,
    string ViewerUrl,
    bool IsPrivate);

/// <summary>
/// Unlike RegistrationResult, this shape has no PublisherSecret field, and null DiscordBotEnabled
/// stays distinct from false.
/// </summary>
public sealed record ConnectionInfo(
    string ShortId,
    string Nickname,
    string ViewerUrl,
    bool IsPrivate,
    bool DiscordLinked = false,
    bool? DiscordBotEnabled = null);

/// <summary>
/// Every field is nullable, so an update can carry any subset of the three settings.
/// </summary>
public sealed record ConnectionUpdate(
    string? Nickname,
    bool? IsPrivate,
    bool? DiscordBotEnabled = null);
