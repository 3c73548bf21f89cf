using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Tuner.Services.Api;

/// <summary>
/// The control plane's realtime WebSocket. The protocol is defined here, once:
/// <list type="bullet">
/// <item><c>ws(s)://{API origin}</c><see cref="Path"/><c>?</c><see cref="TokenQueryParameter"/><c>=&lt;access token&gt;</c>.</item>
/// <item>Client frame, one per frequency id and again after every reconnect:
/// <c>{"type":"subscribe","frequencyId":"…"}</c>.</item>
/// <item>Server frames: one flat camelCase JSON object per text message, read as a
/// <see cref="RealtimeEvent"/>; unknown types and unreadable frames are ignored.</item>
/// <item>Close codes: <see cref="CloseUnauthorized"/> (or a 401 on the upgrade) refreshes the token
/// and reconnects; <see cref="CloseSessionRevoked"/>, <see cref="CloseSessionSuperseded"/> and
/// <see cref="CloseAccountDeleted"/> end the session. Anything else reconnects after a growing
/// delay.</item>
/// </list>
/// </summary>
public sealed class RealtimeSocket : IAsyncDisposable
{
    /// <summary>Origin-absolute path of the socket.</summary>
    public const string Path = "/realtime";
    /// <summary>Query parameter carrying the access token.</summary>
    public const string TokenQueryParameter = "token";
    /// <summary><c>type</c> of the client's subscribe frame.</summary>
    public const string SubscribeType = "subscribe";

    /// <summary>The access token was missing, expired or refused: refresh and reconnect.</summary>
    public const int CloseUnauthorized = 4401;
    /// <summary>The session was revoked (<see cref="SessionEndReason.RevokedByUser"/>).</summary>
    public const int CloseSessionRevoked = 4001;
    /// <summary>A newer sign-in took this session's place (<see cref="SessionEndReason.SupersededByNewSignIn"/>).</summary>
    public const int CloseSessionSuperseded = 4002;
    /// <summary>The account was deleted (<see cref="SessionEndReason.AccountDeleted"/>).</summary>
    public const int CloseAccountDeleted = 4003;

    internal static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    internal static readonly JsonSerializerOptions FrameJson = new(JsonSerializerDefaults.Web);

    private readonly Uri _baseAddress;
    private readonly Func<string?> _accessToken;
    private readonly Func<CancellationToken, Task<RefreshOutcome>> _refresh;

    private readonly object _gate = new();
    private readonly HashSet<string> _subscriptions = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private ClientWebSocket? _socket;
    private Task? _run;

    public RealtimeSocket(Uri baseAddress, Func<string?> accessToken, Func<CancellationToken, Task<RefreshOutcome>> refresh)
    {
        _baseAddress = baseAddress;
        _accessToken = accessToken;
        _refresh = refresh;
    }

    /// <summary>Raised on the socket's reader thread for every decoded event frame.</summary>
    public event EventHandler<RealtimeEvent>? EventReceived;
    /// <summary>True once connected and subscribed; false when that connection drops.</summary>
    public event EventHandler<bool>? ConnectedChanged;
    /// <summary>Every connect after the first: events may have been missed meanwhile.</summary>
    public event EventHandler? Reconnected;
    /// <summary>The control plane ended the session; the socket stays closed.</summary>
    public event EventHandler<SessionEnd>? SessionTerminated;

    /// <summary>Starts connecting; later calls, and calls after the session ended, do nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_run is not null || _stop.IsCancellationRequested) return;
            _run = Task.Run(() => RunAsync(_stop.Token));
        }
    }

    /// <summary>Subscribes to a frequency's events, now when connected and after every reconnect.</summary>
    public async Task SubscribeAsync(string frequencyId)
    {
        ClientWebSocket? socket;
        lock (_gate)
        {
            // Already sent on this connection, or to be sent on the next.
            if (!_subscriptions.Add(frequencyId)) return;
            socket = _socket;
        }
        if (socket is null) return;
        try
        {
            await SendAsync(socket, SubscribeFrame(frequencyId), _stop.Token);
        }
        catch (Exception ex)
        {
            // The connection is going down; the reconnect sends it again.
            HlsAudioPlayer.Log($"realtime: subscribe not sent ({ex.GetType().Name})");
        }
    }

    /// <summary>The subscribe frame for one frequency id.</summary>
    public static string SubscribeFrame(string frequencyId) =>
        JsonSerializer.Serialize(new { type = SubscribeType, frequencyId }, FrameJson);

    /// <summary>The socket's address for an access token.</summary>
    internal static Uri SocketUri(Uri baseAddress, string accessToken)
    {
        var scheme = baseAddress.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return new Uri($"{scheme}://{baseAddress.Authority}{Path}?{TokenQueryParameter}={Uri.EscapeDataString(accessToken)}");
    }

    /// <summary>An event frame decoded, or null when it is not one.</summary>
    internal static RealtimeEvent? Decode(string json)
    {
        try
        {
            var e = JsonSerializer.Deserialize<RealtimeEvent>(json, FrameJson);
            return string.IsNullOrEmpty(e?.Type) ? null : e;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A close description for the log: <c>" — text"</c> redacted and bounded, or empty
    /// when there is none.</summary>
    public static string CloseText(string? description) =>
        SessionEndNotice.Clean(description) is { } text ? $" — {text}" : "";

    /// <summary>The session end a close code means, or null for one that reconnects.</summary>
    internal static SessionEndReason? EndFor(int? closeCode) => closeCode switch
    {
        CloseSessionRevoked => SessionEndReason.RevokedByUser,
        CloseSessionSuperseded => SessionEndReason.SupersededByNewSignIn,
        CloseAccountDeleted => SessionEndReason.AccountDeleted,
        _ => null,
    };

    private async Task RunAsync(CancellationToken ct)
    {
        var delay = FirstRetryDelay;
        var everConnected = false;
        while (!ct.IsCancellationRequested)
        {
            int? closeCode = null;
            string? closeDescription = null;
            var announced = false;
            using (var ws = new ClientWebSocket())
            {
                try
                {
                    var token = _accessToken();
                    if (string.IsNullOrEmpty(token))
                    {
                        // No token to present is the same refusal the server would give.
                        closeCode = CloseUnauthorized;
                    }
                    else
                    {
                        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                        ws.Options.CollectHttpResponseDetails = true;
                        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            connectCts.CancelAfter(ConnectTimeout);
                            await ws.ConnectAsync(SocketUri(_baseAddress, token), connectCts.Token);
                        }

                        string[] subscriptions;
                        lock (_gate)
                        {
                            // Published together with the snapshot: an id added after this is
                            // sent by SubscribeAsync itself.
                            _socket = ws;
                            subscriptions = _subscriptions.ToArray();
                        }
                        foreach (var id in subscriptions) await SendAsync(ws, SubscribeFrame(id), ct);

                        delay = FirstRetryDelay;
                        announced = true;
                        ConnectedChanged?.Invoke(this, true);
                        if (everConnected)
                        {
                            HlsAudioPlayer.Log("realtime: reconnected");
                            Reconnected?.Invoke(this, EventArgs.Empty);
                        }
                        everConnected = true;

                        (closeCode, closeDescription) = await ReceiveAsync(ws, ct);
                    }
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // Disposed: the abort surfaces as whatever the pending call throws.
                    break;
                }
                catch (Exception ex) when (ws.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    HlsAudioPlayer.Log($"realtime: upgrade refused (401) — {ex.GetType().Name}");
                    closeCode = CloseUnauthorized;
                }
                catch (Exception ex)
                {
                    HlsAudioPlayer.Log($"realtime: connection failed — {ex.GetType().Name} {HlsAudioPlayer.Redact(ex.Message)}");
                }
                finally
                {
                    lock (_gate)
                    {
                        if (_socket == ws) _socket = null;
                    }
                    // Disposal is no connectivity change to report.
                    if (announced && !ct.IsCancellationRequested) ConnectedChanged?.Invoke(this, false);
                }
            }
            if (ct.IsCancellationRequested) break;

            if (EndFor(closeCode) is { } reason)
            {
                End(new SessionEnd(reason, SessionEndNotice.Clean(closeDescription)));
                return;
            }
            if (closeCode == CloseUnauthorized)
            {
                RefreshOutcome outcome;
                try
                {
                    outcome = await _refresh(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    HlsAudioPlayer.Log($"realtime: token refresh threw — {ex.GetType().Name}");
                    outcome = RefreshOutcome.KeepAndRetry;
                }
                if (outcome == RefreshOutcome.SessionGone)
                {
                    End(new SessionEnd(SessionEndReason.RevokedByUser, SessionEndNotice.Clean(closeDescription)));
                    return;
                }
            }

            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxRetryDelay.Ticks));
        }
    }

    private void End(SessionEnd end)
    {
        HlsAudioPlayer.Log($"realtime: session ended by the control plane ({end.Reason})");
        // No reconnect, and Start stays a no-op from here on.
        _stop.Cancel();
        SessionTerminated?.Invoke(this, end);
    }

    /// <summary>Reads frames until the socket closes; the close code and description, if any.</summary>
    private async Task<(int? Code, string? Description)> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                var code = result.CloseStatus is { } s ? (int?)s : null;
                HlsAudioPlayer.Log($"realtime: server closed the socket (code {code?.ToString() ?? "none"}){CloseText(result.CloseStatusDescription)}");
                try
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, closeCts.Token);
                }
                catch
                {
                    // Teardown only.
                }
                return (code, result.CloseStatusDescription);
            }

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            if (result.MessageType == WebSocketMessageType.Text
                && Decode(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)) is { } e)
            {
                EventReceived?.Invoke(this, e);
            }
            message.SetLength(0);
        }
        return (null, null);
    }

    private async Task SendAsync(ClientWebSocket ws, string frame, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct);
        try
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? run;
        lock (_gate)
        {
            _stop.Cancel();
            run = _run;
            _socket?.Abort();
        }
        if (run is not null)
        {
            try
            {
                await run;
            }
            catch
            {
                // The loop's own failures were logged where they happened.
            }
        }
    }
}
