/*
 * Stand-in for the monitoring web server's v2 HTTP API for registrations and profiles (part of the
 * server stand-in, see StandInServer.cs): the version route, registration by nickname, and the
 * connection read, update, access-token, viewer and delete routes. Connection routes take the
 * publisher secret as bearer; a missing or unknown one gets 401. Errors are JSON objects with an
 * error field, as the agent's ParseErrorDetail reads them. Nicknames are 3-24 characters after
 * trimming and unique regardless of case (409), and access tokens are 43 characters.
 */
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.ServerStandIn;

internal static class ConnectionRoutes
{
    public static void MapConnectionRoutes(this IEndpointRouteBuilder app, StandInState state)
    {
        app.MapGet("/api/v2/system/version", () =>
            new SystemVersionInfo(Protocol.Version, ProductVersion.Current, ProductVersion.Current)
            {
                MaintenanceMode = state.MaintenanceMode
            });

        app.MapPost("/api/v2/registrations", (RegistrationRequest request, HttpContext context) =>
        {
            string nickname = request.Nickname?.Trim() ?? "";
            if (CheckProfile(nickname, request.AccessToken) is { } invalid) return invalid;
            if (string.IsNullOrWhiteSpace(request.DeviceFingerprint)) return Error(400, "Device fingerprint is required.");
            return state.Locked(() => state.NicknameTaken(nickname, null)
                ? Error(409, "Nickname taken")
                : Results.Json(state.AddRegistration(nickname, request.AccessToken, request.DeviceFingerprint,
                    request.IsPrivate, false).ToResult(Origin(context))));
        });

        var connection = app.MapGroup("/api/v2/connection");
        connection.MapGet("", (HttpContext context) =>
            Authenticated(state, context, registration => Results.Json(registration.ToInfo(Origin(context)))));
        connection.MapPatch("", (ConnectionUpdate update, HttpContext context) =>
            Authenticated(state, context, registration =>
            {
                // A missing field leaves that setting unchanged.
                string? nickname = update.Nickname?.Trim();
                if (nickname is not null && CheckProfile(nickname, registration.AccessToken) is { } invalid) return invalid;
                if (nickname is not null && state.NicknameTaken(nickname, registration)) return Error(409, "Nickname taken");
                registration.Nickname = nickname ?? registration.Nickname;
                registration.IsPrivate = update.IsPrivate ?? registration.IsPrivate;
                registration.DiscordBotEnabled = update.DiscordBotEnabled ?? registration.DiscordBotEnabled;
                return Results.Json(registration.ToInfo(Origin(context)));
            }));
        connection.MapDelete("", (HttpContext context) =>
            Authenticated(state, context, registration =>
            {
                state.RemoveRegistration(registration);
                return Results.NoContent();
            }));
        connection.MapPost("/access-token", (AccessTokenUpdate update, HttpContext context) =>
            Authenticated(state, context, registration =>
            {
                if (CheckProfile(registration.Nickname, update.AccessToken) is { } invalid) return invalid;
                registration.AccessToken = update.AccessToken;
                return Results.Json(new AccessTokenResult(registration.ViewerUrl(Origin(context)), registration.IsPrivate));
            }));
        connection.MapGet("/viewers", (HttpContext context) =>
            Authenticated(state, context, registration => Results.Json(new ViewerSessionsInfo(registration.ActiveViewers))));
        connection.MapPost("/viewers/disconnect", (HttpContext context) =>
            Authenticated(state, context, registration =>
            {
                registration.ActiveViewers = 0;
                return Results.Json(new ViewerSessionsInfo(0));
            }));
    }

    /// <summary>Runs the handler under the state lock for the registration whose publisher secret is the bearer.</summary>
    private static IResult Authenticated(StandInState state, HttpContext context, Func<StandInRegistration, IResult> handler) =>
        state.Locked(() => state.FindBySecret(Bearer(context)) is { } registration
            ? handler(registration)
            : Error(401, "Invalid publisher secret."));

    private static IResult? CheckProfile(string nickname, string? accessToken) =>
        nickname.Length is < 3 or > 24 ? Error(400, "Nickname must contain 3-24 characters.")
        : accessToken is not { Length: 43 } ? Error(400, "Access token must contain 43 characters.")
        : null;

    internal static string? Bearer(HttpContext context) =>
        context.Request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ", StringComparison.Ordinal)
            ? value["Bearer ".Length..]
            : null;

    /// <summary>The origin the agent called, e.g. https://hydra-connect.example or http://127.0.0.1:5080.</summary>
    internal static string Origin(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

    internal static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
