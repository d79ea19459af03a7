namespace dorvefen.hydra_connect.Contracts;

/// <summary>
/// Startsignal från den sekundära PC:n. Nya klienter kan även skicka
/// skrivtoken i samma begäran - då öppnas sessionen direkt som redigerbar.
/// </summary>
public sealed record RemoteLoginRequest(string AccessToken, string? WriteToken = null);
