/*
 * Stand-in for the monitoring web server's Discord pairing routes and for the Discord sign-in they
 * lead to (part of the server stand-in, see StandInServer.cs). Create stores the binding hash and
 * hands out a pairing id, a poll token and the /auth/discord/start link. That page stands in for
 * the sign-in service: it approves the pairing and sends the browser on to
 * hydra-connect://discord/complete with the pairing id and a one-time proof. Poll and complete take
 * the poll token as bearer; complete checks the proof and the binding secret against the hash, then
 * links the agent's existing registration (when its publisher secret is sent) or creates one.
 */
using dorvefen.hydra_connect.Contracts;
using static dorvefen.hydra_connect.ServerStandIn.ConnectionRoutes;

namespace dorvefen.hydra_connect.ServerStandIn;

internal static class DiscordRoutes
{
    public static void MapDiscordRoutes(this IEndpointRouteBuilder app, StandInState state)
    {
        app.MapPost("/api/v2/discord/pairings", (DiscordPairingCreateRequest request, HttpContext context) =>
        {
            if (request.AccessToken is not { Length: 43 } || request.DeviceBindingHash is not { Length: 43 } ||
                string.IsNullOrWhiteSpace(request.DeviceFingerprint))
                return Error(400, "Invalid pairing request.");
            var pairing = state.AddPairing(request);
            return Results.Json(new DiscordPairingCreateResult(pairing.PairingId, pairing.PollToken,
                $"{Origin(context)}/auth/discord/start?pairing={pairing.PairingId}", StandInState.PairingLifetimeSeconds));
        });

        app.MapGet("/api/v2/discord/pairings/{pairingId}", (string pairingId, HttpContext context) =>
            Polled(state, pairingId, context, pairing => Status(pairing, context)));

        app.MapPost("/api/v2/discord/pairings/{pairingId}/complete",
            (string pairingId, DiscordPairingCompleteRequest request, HttpContext context) =>
                Polled(state, pairingId, context, pairing =>
                {
                    if (pairing.Status != "awaiting_client") return Status(pairing, context);
                    if (request.BrowserHandoffProof is null || !StandInState.Equal(request.BrowserHandoffProof, pairing.Proof!))
                        return Error(403, "Browser proof does not match.");
                    if (request.DeviceBindingSecret is null ||
                        !StandInState.Equal(StandInState.BindingHash(request.DeviceBindingSecret), pairing.Request.DeviceBindingHash))
                        return Error(403, "Device binding does not match.");
                    var registration = state.FindBySecret(request.ExistingPublisherSecret);
                    if (registration is null)
                    {
                        registration = state.AddRegistration("", pairing.Request.AccessToken,
                            pairing.Request.DeviceFingerprint, pairing.Request.IsPrivate, true);
                        registration.Nickname = $"discord-{registration.ShortId.ToLowerInvariant()}";
                    }
                    registration.AccessToken = pairing.Request.AccessToken;
                    registration.IsPrivate = pairing.Request.IsPrivate;
                    registration.DiscordLinked = true;
                    pairing.Registration = registration;
                    pairing.Status = "registered";
                    return Status(pairing, context);
                }));

        // The sign-in service's part: approve once, then hand the browser to the agent's link.
        app.MapGet("/auth/discord/start", (string? pairing) => state.Locked(() =>
        {
            if (pairing is null || state.FindPairing(pairing) is not { } found || found.ExpiresUtc <= DateTimeOffset.UtcNow)
                return Results.NotFound("Unknown or expired pairing.");
            if (found.Status != "pending") return Results.Conflict("This pairing was already approved.");
            found.Status = "awaiting_client";
            found.Proof = StandInState.NewSecret(32);
            return Results.Redirect($"hydra-connect://discord/complete?pairing={found.PairingId}&proof={found.Proof}");
        }));
    }

    private static IResult Polled(StandInState state, string pairingId, HttpContext context, Func<StandInPairing, IResult> handler) =>
        state.Locked(() => state.FindPairing(pairingId) is not { } pairing ? Error(404, "Unknown pairing.")
            : Bearer(context) is not { } token || !StandInState.Equal(token, pairing.PollToken) ? Error(401, "Invalid poll token.")
            : pairing.ExpiresUtc <= DateTimeOffset.UtcNow && pairing.Status != "registered"
                ? Results.Json(new DiscordPairingStatusResult("expired"))
            : handler(pairing));

    private static IResult Status(StandInPairing pairing, HttpContext context) =>
        Results.Json(new DiscordPairingStatusResult(pairing.Status, pairing.Registration?.ToResult(Origin(context))));
}
