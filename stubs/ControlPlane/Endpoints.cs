using System.Net.WebSockets;
using System.Text.Json;

namespace ControlPlane;

/// <summary>The routes, as FrequencyApiClient, RealtimeSocket and ListenerPresence call them.</summary>
public static class Endpoints
{
    public static void Map(WebApplication app)
    {
        var plane = app.Services.GetRequiredService<Plane>();

        app.MapPost("/auth/request-code", (Delegate)plane.RequestCode);
        app.MapPost("/auth/verify-code", (Delegate)plane.VerifyCode);
        app.MapPost("/auth/refresh", (Delegate)plane.Refresh);
        app.MapGet("/auth/sessions", (Delegate)plane.Sessions);
        app.MapDelete("/auth/sessions/{id}", (Delegate)plane.RevokeSession);
        app.MapPost("/auth/webauthn/login-options", (Delegate)plane.PasskeyLoginOptions);
        app.MapPost("/auth/webauthn/login-verify", (Delegate)Plane.PasskeyLoginVerify);

        app.MapGet("/users/me", (Delegate)plane.Me);
        app.MapPost("/users/me/deletion-code", (Delegate)plane.DeletionCode);
        app.MapDelete("/users/me", (Delegate)plane.DeleteAccount);

        app.MapGet("/health", (Delegate)plane.Health);
        app.MapGet("/platform/config", (Delegate)plane.Config);
        app.MapGet("/platform/client-version/{clientId}", (Delegate)plane.ClientVersion);

        app.MapGet("/frequencies/public", (Delegate)plane.PublicFrequencies);
        app.MapGet("/frequencies", (Delegate)plane.MyFrequencies);
        app.MapPost("/frequencies/tune-by-number", (Delegate)plane.TuneByNumber);
        app.MapGet("/frequencies/{id}", (Delegate)plane.FrequencyDetail);
        app.MapGet("/frequencies/{id}/channels", (Delegate)plane.Channels);
        app.MapPost("/frequencies/{id}/tune", (Delegate)plane.Tune);
        app.MapGet("/public/stations/stats", (Delegate)plane.PublicStats);
        app.MapGet("/stations/stats/mine", (Delegate)plane.MyStats);

        app.MapPost("/listen/{id}/ticket", (Delegate)plane.MintTicket);
        app.MapDelete("/listen/{id}/ticket", (Delegate)plane.ReleaseTicket);

        app.MapGet("/favorites", (Delegate)plane.Favorites);
        app.MapPut("/favorites/{slot:int}", (Delegate)plane.SetFavorite);
        app.MapDelete("/favorites/{slot:int}", (Delegate)plane.ClearFavorite);

        app.Map("/realtime", ctx => RealtimeAsync(ctx, plane));
        app.Map("/media/{id}/signal", ctx => SignalAsync(ctx, plane, (string)ctx.Request.RouteValues["id"]!));

        // Anything else the client might ask for is answered in the envelope it reads.
        app.MapFallback(() => Plane.Error(404, "NOT_FOUND", "no such route on the stand-in"));
    }

    /// <summary>The socket's own access check: a bad token is a 401 on the upgrade.</summary>
    private static async Task<(WebSocket, Who)?> AcceptAsync(HttpContext ctx, Plane plane)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            await Plane.Error(400, "NOT_A_WEBSOCKET", "this path takes a WebSocket").ExecuteAsync(ctx);
            return null;
        }
        if (plane.Authenticate(ctx.Request.Query["token"]) is not { } who)
        {
            await Plane.Unauthenticated().ExecuteAsync(ctx);
            return null;
        }
        return (await ctx.WebSockets.AcceptWebSocketAsync(), who);
    }

    /// <summary>The realtime socket: <c>{"type":"subscribe","frequencyId":…}</c> in, event frames out.</summary>
    private static async Task RealtimeAsync(HttpContext ctx, Plane plane)
    {
        if (await AcceptAsync(ctx, plane) is not { } accepted) return;
        var (ws, who) = accepted;
        var c = new Connection(ws, who.Session.Id, who.User.Id, null);
        plane.Hub.Add(c);
        try
        {
            while (true)
            {
                var (closed, frame) = await Hub.ReceiveAsync(ws, ctx.RequestAborted);
                if (closed) break;
                if (frame is { } f && Text(f, "type") == "subscribe" && Text(f, "frequencyId") is { } id
                    && plane.MaySubscribe(who.User.Id, id))
                {
                    lock (c.Subscriptions) c.Subscriptions.Add(id);
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // The client went away.
        }
        finally
        {
            plane.Hub.Remove(c);
            await Hub.CloseAsync(c, 1000, "");
        }
    }

    /// <summary>The signaling socket at the tune answer's mediaNodeAddress: an <c>auth</c> frame
    /// with the media join token, then <c>subscribeChannel</c>, which seats the listener.</summary>
    private static async Task SignalAsync(HttpContext ctx, Plane plane, string frequencyId)
    {
        if (await AcceptAsync(ctx, plane) is not { } accepted) return;
        var (ws, who) = accepted;
        var c = new Connection(ws, who.Session.Id, who.User.Id, frequencyId);
        plane.Hub.Add(c);
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var (closed, frame) = await Hub.ReceiveAsync(ws, ctx.RequestAborted);
                if (closed) break;
                switch (frame is { } f ? Text(f, "type") : null)
                {
                    case "auth":
                        if (plane.CheckJoin(Text(frame!.Value, "token"), who.Session.Id, frequencyId, out var suspended) is { } refusal)
                        {
                            await Hub.SendAsync(c, new { type = "error", message = refusal });
                            await Hub.CloseAsync(c, 1008, "auth refused");
                        }
                        else if (suspended)
                        {
                            await Hub.CloseAsync(c, 4410, "the frequency is suspended");
                        }
                        else
                        {
                            c.Authenticated = true;
                        }
                        break;
                    case "subscribeChannel":
                        if (!c.Authenticated)
                        {
                            await Hub.SendAsync(c, new { type = "error", message = "send auth first" });
                        }
                        else if (!plane.IsChannelOf(frequencyId, Text(frame!.Value, "channelId")))
                        {
                            await Hub.SendAsync(c, new { type = "error", message = "no such channel on this frequency" });
                        }
                        else
                        {
                            // One seat per account and frequency: another session holding it loses it.
                            var others = plane.Hub.Where(o => o != c && o.UserId == c.UserId && o.SessionId != c.SessionId
                                                               && o.SignalFrequencyId == frequencyId && o.Present);
                            foreach (var o in others) o.Present = false;
                            await Task.WhenAll(others.Select(o => Hub.CloseAsync(o, 4409, "another session took this seat")));
                            c.Present = true;
                            await plane.RosterAsync(frequencyId);
                        }
                        break;
                    default:
                        await Hub.SendAsync(c, new { type = "error", message = "unknown frame" });
                        break;
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // The client went away.
        }
        finally
        {
            plane.Hub.Remove(c);
            if (c.Present) await plane.RosterAsync(frequencyId);
            await Hub.CloseAsync(c, 1000, "");
        }
    }

    private static string? Text(JsonElement frame, string name) =>
        frame.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
