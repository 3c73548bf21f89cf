/*
 * Tests RealtimeSocket's close-text formatting, then runs one socket through a full session
 * against a local HttpListener. The server takes two WebSocket connections in turn, and each reads
 * the subscribe frame. The first sends a bad frame and a roster update before closing as
 * unauthorized; the second closes as superseded. The client must refresh its token once, reconnect
 * with the new token, resubscribe, decode only the valid event, and report a redacted session end.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Tuner.Services;
using Tuner.Services.Api;
using Xunit;

namespace Tuner.Tests;

public class RealtimeSocketTests
{
    [Fact]
    public void CloseText_is_redacted_and_bounded()
    {
        Assert.Equal("", RealtimeSocket.CloseText(null));
        Assert.Equal("", RealtimeSocket.CloseText("   "));

        var text = RealtimeSocket.CloseText("refused ?token=s3cr3t Bearer abc.def eyJhbGciOi.eyJzdWIi.c2ln " + new string('x', 500));
        // Non-blank text gets a three-character " — " prefix. Query token values, Bearer values
        // and dotted three-part tokens become ***, and overlong text is cut to MaxDetailLength
        // with an ellipsis.
        Assert.StartsWith(" — refused ?token=*** Bearer *** *** x", text);
        Assert.DoesNotContain("s3cr3t", text);
        Assert.DoesNotContain("abc.def", text);
        Assert.DoesNotContain("eyJ", text);
        Assert.True(text.Length <= 3 + SessionEndNotice.MaxDetailLength);
        Assert.EndsWith("…", text);
    }

    [Fact]
    public async Task Decodes_events_refreshes_on_auth_refusal_resubscribes_and_ends_on_supersede()
    {
        var port = ControlPlane.StandIn.ClosedPort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();

        var tokens = new ConcurrentQueue<string?>();
        var subscribed = new ConcurrentQueue<string>();
        var serving = Task.Run(async () =>
        {
            // 1st connection: an event, then the token is refused. 2nd: the seat is taken.
            foreach (var (code, why) in new[] { (RealtimeSocket.CloseUnauthorized, "expired"),
                                                (RealtimeSocket.CloseSessionSuperseded, "new sign-in token=zzz") })
            {
                var ctx = await server.GetContextAsync();
                Assert.Equal(RealtimeSocket.Path, ctx.Request.Url!.AbsolutePath);
                // Records the token query value of each connection, so the test can see that the
                // second connection used the refreshed token.
                tokens.Enqueue(ctx.Request.QueryString[RealtimeSocket.TokenQueryParameter]);
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                var buffer = new byte[1024];
                var got = await ws.ReceiveAsync(buffer, CancellationToken.None);
                subscribed.Enqueue(Encoding.UTF8.GetString(buffer, 0, got.Count));
                if (code == RealtimeSocket.CloseUnauthorized)
                {
                    // This non-JSON frame must produce no event, since only the roster update that
                    // follows is expected.
                    await ws.SendAsync(Encoding.UTF8.GetBytes("not json"), WebSocketMessageType.Text, true, CancellationToken.None);
                    await ws.SendAsync(Encoding.UTF8.GetBytes(
                        """{"type":"roster.update","frequencyId":"f1","listenerCount":3}"""),
                        WebSocketMessageType.Text, true, CancellationToken.None);
                }
                await ws.CloseOutputAsync((WebSocketCloseStatus)code, why, CancellationToken.None);
            }
        });

        var token = "t1";
        var refreshes = 0;
        var events = new ConcurrentQueue<RealtimeEvent>();
        var connected = new ConcurrentQueue<bool>();
        var reconnects = 0;
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // socket's event handler.
        var ended = new TaskCompletionSource<SessionEnd>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var socket = new RealtimeSocket(new Uri($"http://127.0.0.1:{port}/api/"), () => token, _ =>
        {
            refreshes++;
            token = "t2";
            return Task.FromResult(RefreshOutcome.Refreshed);
        });
        socket.EventReceived += (_, e) => events.Enqueue(e);
        socket.ConnectedChanged += (_, c) => connected.Enqueue(c);
        socket.Reconnected += (_, _) => reconnects++;
        socket.SessionTerminated += (_, end) => ended.TrySetResult(end);

        // Subscribing before Start must still send the subscribe frame on every connection, two in
        // total.
        await socket.SubscribeAsync("f1");
        socket.Start();
        // Bounds the wait at 20 seconds. Awaiting serving afterwards surfaces any assertion that
        // failed inside the server task.
        var end = await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await serving;

        Assert.Equal(SessionEndReason.SupersededByNewSignIn, end.Reason);
        Assert.Equal("new sign-in token=***", end.Detail);
        Assert.Equal(["t1", "t2"], tokens);
        Assert.All(subscribed, s => Assert.Equal(RealtimeSocket.SubscribeFrame("f1"), s));
        Assert.Equal("""{"type":"subscribe","frequencyId":"f1"}""", RealtimeSocket.SubscribeFrame("f1"));
        Assert.Equal(2, subscribed.Count);
        var e = Assert.Single(events);
        Assert.Equal(("roster.update", "f1", (int?)3), (e.Type, e.FrequencyId, e.ListenerCount));
        Assert.Equal(1, refreshes);
        Assert.Equal(1, reconnects);
        // Connected goes true then false once per connection, and the second connection is the
        // single reconnect.
        Assert.Equal([true, false, true, false], connected);
    }
}
