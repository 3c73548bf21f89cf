/*
 * Keeps the open WebSockets in a list guarded by one lock, and Where hands callers a copied
 * snapshot so pushes and closes run outside that lock. Frames go out as UTF-8 JSON in web casing
 * with nulls left out. Each connection's SendLock lets one send or close write to its socket at a
 * time, and write failures are swallowed. ReceiveAsync joins fragments until the message ends,
 * then parses what it gathered.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlPlane;

/// <summary>One open socket: a realtime socket (frequency subscriptions) or a signaling socket
/// (one frequency; present once its channel subscription is accepted).</summary>
public sealed class Connection(WebSocket socket, string sessionId, string userId, string? signalFrequencyId)
{
    public WebSocket Socket { get; } = socket;
    public string SessionId { get; } = sessionId;
    public string UserId { get; } = userId;
    /// <summary>Null for a realtime socket; the frequency of a signaling socket.</summary>
    public string? SignalFrequencyId { get; } = signalFrequencyId;
    public HashSet<string> Subscriptions { get; } = [];
    public bool Authenticated { get; set; }
    public bool Present { get; set; }
    public SemaphoreSlim SendLock { get; } = new(1, 1);

    public bool Subscribed(string frequencyId)
    {
        lock (Subscriptions) return Subscriptions.Contains(frequencyId);
    }
}

/// <summary>The open sockets, and the pushes and closes sent down them.</summary>
public sealed class Hub
{
    private static readonly JsonSerializerOptions FrameJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly object _gate = new();
    private readonly List<Connection> _connections = [];

    public void Add(Connection c)
    {
        lock (_gate) _connections.Add(c);
    }

    public void Remove(Connection c)
    {
        lock (_gate) _connections.Remove(c);
    }

    public List<Connection> Where(Func<Connection, bool> match)
    {
        lock (_gate) return _connections.Where(match).ToList();
    }

    /// <summary>Realtime sockets only.</summary>
    public Task PushAsync(Func<Connection, bool> match, object frame) =>
        Task.WhenAll(Where(c => c.SignalFrequencyId is null && match(c)).Select(c => SendAsync(c, frame)));

    public static async Task SendAsync(Connection c, object frame)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(frame, FrameJson));
        await c.SendLock.WaitAsync();
        try
        {
            if (c.Socket.State == WebSocketState.Open)
                await c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception)
        {
            // The peer went away; its receive loop removes it.
        }
        finally
        {
            c.SendLock.Release();
        }
    }

    public Task CloseAsync(Func<Connection, bool> match, int code, string description) =>
        Task.WhenAll(Where(match).Select(c => CloseAsync(c, code, description)));

    public static async Task CloseAsync(Connection c, int code, string description)
    {
        await c.SendLock.WaitAsync();
        try
        {
            if (c.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await c.Socket.CloseOutputAsync((WebSocketCloseStatus)code, description, CancellationToken.None);
        }
        catch (Exception)
        {
            // Already gone.
        }
        finally
        {
            c.SendLock.Release();
        }
    }

    /// <summary>Reads one frame: Closed at a close; otherwise the frame when it is a JSON object,
    /// else null.</summary>
    public static async Task<(bool Closed, JsonElement? Frame)> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return (true, null);
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            try
            {
                using var doc = JsonDocument.Parse(message.ToArray());
                return (false, doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null);
            }
            catch (JsonException)
            {
                return (false, null);
            }
        }
    }
}
