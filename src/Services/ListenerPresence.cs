using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Tuner.Services.Api;

namespace Tuner.Services;

/// <summary>A signaling close (4409) telling RunAsync that another session took over.</summary>
internal sealed class PresenceSessionOverException : Exception;

/// <summary>A signaling close (4410) telling RunAsync that the frequency is suspended.</summary>
internal sealed class PresenceFrequencySuspendedException : Exception;

/// <summary>The control-plane signaling socket for the frequency being served: authenticates
/// with the media join token, subscribes to the channel, logs server refusals and ends the
/// lane when the server closes with a displacement or suspension code. Other failures are
/// retried after a short delay.</summary>
public sealed class ListenerPresence : IDisposable
{
    /// <summary>Session displaced: another session owns it.</summary>
    private const int CloseDisplaced = 4409;
    /// <summary>The frequency is suspended.</summary>
    private const int CloseFrequencySuspended = 4410;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly Uri _baseAddress;
    /// <summary>Re-read on every (re)connect: the token can refresh mid-session.</summary>
    private readonly Func<string?> _getAccessToken;
    /// <summary>Acquires a fresh signaling ticket for a frequency.</summary>
    private readonly Func<string, CancellationToken, Task<PresenceTicket?>> _acquire;

    private readonly object _gate = new();
    private CancellationTokenSource? _session;
    /// <summary>The frequency being served.</summary>
    private string? _frequencyId;

    public ListenerPresence(
        Uri baseAddress,
        Func<string?> getAccessToken,
        Func<string, CancellationToken, Task<PresenceTicket?>> acquire)
    {
        _baseAddress = baseAddress;
        _getAccessToken = getAccessToken;
        _acquire = acquire;
    }

    /// <summary>Start the signaling lane for <paramref name="frequencyId"/>, or leave it be when that is already the lane being served.</summary>
    public void Start(string frequencyId)
    {
        lock (_gate)
        {
            // A live lane for the same frequency is left running; restarting would drop and redial
            // the socket for nothing.
            if (_frequencyId == frequencyId && _session is { IsCancellationRequested: false })
            {
                return;
            }

            // The old lane is only cancelled here and may still be winding down; its continuation
            // then finds _session replaced and leaves the new fields alone.
            StopLocked();
            _frequencyId = frequencyId;
            var cts = new CancellationTokenSource();
            _session = cts;
            // Fire-and-forget. The continuation runs on the thread pool rather than the caller's
            // context and takes _gate itself.
            _ = RunAsync(frequencyId, cts.Token).ContinueWith(_ =>
            {
                lock (_gate)
                {
                    // Only the run that still owns the session clears it; after a newer Start,
                    // clearing here would erase the live lane's state.
                    if (ReferenceEquals(_session, cts))
                    {
                        _session = null;
                        _frequencyId = null;
                    }
                }
                // The continuation alone disposes cts, which is why StopLocked tolerates
                // ObjectDisposedException from Cancel.
                cts.Dispose();
            }, TaskScheduler.Default);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopLocked();
        }
    }

    private void StopLocked()
    {
        try
        {
            _session?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already completing; its continuation disposes it.
        }
        _session = null;
        _frequencyId = null;
    }

    private async Task RunAsync(string frequencyId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var ticket = await _acquire(frequencyId, ct);
                if (ticket is not null)
                {
                    await RunConnectionAsync(ticket, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from _acquire, a send or the handshake ends the lane without
                // logging.
                break;
            }
            catch (PresenceSessionOverException)
            {
                HlsAudioPlayer.Log("presence: session displaced; giving up this lane");
                break;
            }
            catch (PresenceFrequencySuspendedException)
            {
                HlsAudioPlayer.Log("presence: the frequency is suspended (4410); giving up this lane");
                break;
            }
            catch (Exception ex)
            {
                HlsAudioPlayer.Log($"presence error: {ex.Message}");
            }

            // Every other outcome, including a null ticket, a missing access token, a refused path
            // or an ordinary close, waits 5 s and starts over with a fresh ticket.
            if (await Delay(ct))
            {
                break;
            }
        }
    }

    private async Task RunConnectionAsync(PresenceTicket ticket, CancellationToken ct)
    {
        // Read per connection so a refreshed token is used; with none, no socket is opened and the
        // lane retries after the delay.
        var accessToken = _getAccessToken();
        if (string.IsNullOrEmpty(accessToken))
        {
            return;
        }

        // signalPath resolves against the configured origin, or not at all —
        // a value carrying a foreign authority is refused before the socket is opened.
        if (!OriginPinning.TryResolve(_baseAddress, ticket.SignalPath, out var resolvedSignal, out var refusal))
        {
            HlsAudioPlayer.Log($"presence: REFUSED mediaNodeAddress off the control-plane origin — {refusal}");
            return;
        }

        // Only the base address's origin is used here.
        var scheme = _baseAddress.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        // Appends the token after any existing query: '/signal' becomes '/signal?token=…',
        // '/signal?x=1' becomes '/signal?x=1&token=…'.
        var separator = resolvedSignal!.Query.Length == 0 ? "?" : "&";
        var uri = new Uri(
            $"{scheme}://{_baseAddress.Authority}{resolvedSignal.PathAndQuery}{separator}token={Uri.EscapeDataString(accessToken)}");

        using var ws = new ClientWebSocket();
        // Keepalives so a silent half-open socket does not hold this lane open.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

        // Bounded connect: the link scope bounds only the handshake.
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connectCts.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await ws.ConnectAsync(uri, connectCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("presence: connect timed out after 15s");
            }
        }

        // auth is the first control-plane message; its wire field is `token`.
        await SendAsync(ws, new { type = "auth", token = ticket.MediaJoinToken }, ct);
        // subscribeChannel after the socket is live.
        await SendAsync(ws, new { type = "subscribeChannel", channelId = ticket.ChannelId }, ct);
        HlsAudioPlayer.Log($"presence: subscribe sent, channel={ticket.ChannelId}");

        var buffer = new byte[4096];
        var errorsLogged = 0;
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Only complete text frames that fit the buffer are inspected for server error frames;
            // everything else stays unread.
            if (result.MessageType == WebSocketMessageType.Text && result.EndOfMessage && errorsLogged < MaxErrorFramesLogged)
            {
                // Only the first result.Count bytes belong to this frame; the rest of the buffer
                // is stale.
                var text = ServerErrorText(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (text is not null)
                {
                    errorsLogged++;
                    HlsAudioPlayer.Log($"presence: server refused a frame — {text}" +
                        (errorsLogged == MaxErrorFramesLogged ? " (further refusals on this socket not logged)" : ""));
                }
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                // CloseStatus is null when the server closed without a code; the log then shows
                // "none".
                var code = result.CloseStatus is { } s ? (int?)s : null;
                HlsAudioPlayer.Log($"presence: server closed the signaling socket (code {code?.ToString() ?? "none"}){Tuner.Services.Api.RealtimeSocket.CloseText(result.CloseStatusDescription)}");
                // These two codes become exceptions so RunAsync stops instead of retrying; any
                // other close code reconnects after the delay.
                if (code == CloseDisplaced)
                {
                    throw new PresenceSessionOverException();
                }
                if (code == CloseFrequencySuspended)
                {
                    throw new PresenceFrequencySuspendedException();
                }
                break;
            }
        }

        // Reached mostly through cancellation; after a server Close the state is no longer Open,
        // so no close is sent back.
        if (ws.State == WebSocketState.Open)
        {
            try
            {
                // CancellationToken.None because ct is often already cancelled here and would
                // abort the close handshake at once.
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch
            {
                // Teardown only.
            }
        }
    }

    /// <summary>Upper bound on logged server-error frames per socket, so an error loop cannot flood the log.</summary>
    private const int MaxErrorFramesLogged = 3;

    /// <summary>From a JSON text frame, the server's refusal description — <c>error</c> or
    /// <c>authError</c>, with its <c>message</c>/<c>error</c>/<c>reason</c> redacted when present.
    /// Null for every frame that is not a server refusal or does not parse.</summary>
    public static string? ServerErrorText(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Arrays, scalars and frames without a string "type" are not refusals.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("type", out var typeEl)
                || typeEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var type = typeEl.GetString();
            if (type != "error" && type != "authError")
            {
                return null;
            }

            // The first non-blank string among these keys wins, in this order:
            // {"type":"error","reason":"x"} yields "error: " plus x redacted.
            foreach (var key in new[] { "message", "error", "reason" })
            {
                if (doc.RootElement.TryGetProperty(key, out var el)
                    && el.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(el.GetString()))
                {
                    return $"{type}: {HlsAudioPlayer.Redact(el.GetString())}";
                }
            }

            return type;
        }
        catch (JsonException)
        {
            // Non-JSON text is not a refusal and must not break the receive loop.
            return null;
        }
    }

    private static async Task SendAsync(ClientWebSocket ws, object message, CancellationToken ct)
    {
        // Anonymous member names go on the wire unchanged, e.g. {"type":"auth","token":…}.
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct);
    }

    /// <returns><c>true</c> when cancelled while waiting.</returns>
    private static async Task<bool> Delay(CancellationToken ct)
    {
        try
        {
            await Task.Delay(RetryDelay, ct);
            return false;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
