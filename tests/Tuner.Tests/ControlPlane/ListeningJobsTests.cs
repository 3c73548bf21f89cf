/*
 * Exercises the live side of HttpFrequencyService against StandIn: listen tickets minted and
 * released across two installs of one account, realtime pushes of now-playing, favorites and
 * session revocation, and listener presence being counted. Before each push is triggered, the test
 * waits on RealtimeSubscribedAsync until the Plane holds the subscriptions. Events are caught
 * through TaskCompletionSource and awaited no longer than StandIn.Patience.
 */
using Tuner.Services;
using Tuner.Services.Api;
using Xunit;

namespace Tuner.Tests.ControlPlane;

/// <summary>Listen tickets, the realtime pushes and listener presence, against the stand-in.</summary>
public sealed class ListeningJobsTests
{
    [Fact]
    public async Task A_listen_ticket_plays_off_the_api_origin_conflicts_with_another_install_and_a_takeover_displaces_it()
    {
        await using var cp = new StandIn();
        var home = cp.Radio(await cp.SignedInAsync("dj@example.org"));
        var work = cp.Radio(await cp.SignedInAsync("dj@example.org")); // a second install of the account
        await home.GetStationsAsync();
        await work.GetStationsAsync();
        await home.TuneAsync(121500, TuneIntent.Deliberate);
        // Waits for two subscribed realtime sockets, one for each install, before any ticket is
        // minted.
        await cp.RealtimeSubscribedAsync("f-121500", sockets: 2);
        var displaced = new TaskCompletionSource();
        home.StreamDisplaced += (_, _) => displaced.TrySetResult();

        // The play URL is under StandIn's own origin, on f-121500's listen path, and the stream
        // reports Live.
        var (playUrl, _, health) = await home.MintListenTicketAsync("f-121500");
        Assert.StartsWith(cp.Url + "/listen/f-121500/", playUrl);
        Assert.Equal(StreamHealth.Live, health);

        // A second install of the same account minting for the same station gets STREAM_CONFLICT;
        // asking again with takeover succeeds and raises StreamDisplaced on the first install.
        var conflict = await Assert.ThrowsAsync<FrequencyApiException>(() => work.MintListenTicketAsync("f-121500"));
        Assert.Equal("STREAM_CONFLICT", conflict.Code);
        await work.MintListenTicketAsync("f-121500", takeover: true);
        await displaced.Task.WaitAsync(StandIn.Patience);

        // Released, the station is free for the first install again.
        await work.ReleaseListenTicketAsync("f-121500");
        // After work releases its ticket, home can mint again without takeover.
        await home.MintListenTicketAsync("f-121500");
    }

    [Fact]
    public async Task Realtime_brings_now_playing_and_favorites_changes_and_ends_a_revoked_session()
    {
        await using var cp = new StandIn();
        var radio = cp.Radio(await cp.SignedInAsync("ear@example.org"));
        var elsewhere = await cp.SignedInAsync("ear@example.org");
        await radio.GetStationsAsync();
        await cp.RealtimeSubscribedAsync("f-121500");
        var nowPlaying = new TaskCompletionSource<string?>();
        var favorites = new TaskCompletionSource();
        var ended = new TaskCompletionSource<SessionEnd>();
        radio.NowPlayingChanged += (_, u) => { if (u.Khz == 121500 && u.NowPlayingTag is not null) nowPlaying.TrySetResult(u.NowPlayingTag); };
        radio.FavoritesChanged += (_, _) => favorites.TrySetResult();
        radio.SessionTerminated += (_, end) => ended.TrySetResult(end);

        // Advancing now-playing on the Plane pushes the next tag for 121500; the handler above
        // ignores updates for other stations and updates without a tag.
        await cp.Plane.AdvanceNowPlayingAsync("f-121500");
        Assert.Equal("Clear Skies — Ceiling Unlimited", await nowPlaying.Task.WaitAsync(StandIn.Patience));

        // A favorite saved through the account's other session reaches this radio as
        // FavoritesChanged.
        await elsewhere.SetFavoriteAsync(1, "f-121250");
        await favorites.Task.WaitAsync(StandIn.Patience);

        // The account has exactly two sessions, so the one that isn't current for elsewhere is the
        // radio's; revoking it must end the radio's session with RevokedByUser.
        var other = (await elsewhere.GetSessionsAsync())!.Single(s => !s.Current);
        await elsewhere.RevokeSessionAsync(other.Id);
        Assert.Equal(SessionEndReason.RevokedByUser, (await ended.Task.WaitAsync(StandIn.Patience)).Reason);
    }

    [Fact]
    public async Task Listener_presence_subscribes_to_the_station_channel_and_is_counted()
    {
        await using var cp = new StandIn();
        var api = await cp.SignedInAsync("counted@example.org");
        var radio = cp.Radio(api);
        await radio.GetStationsAsync();
        await radio.TuneAsync(121250, TuneIntent.Deliberate);
        await cp.RealtimeSubscribedAsync("f-121250");
        var counted = new TaskCompletionSource();
        radio.NowPlayingChanged += (_, u) => { if (u.Khz == 121250 && u.ListenerCount == 1) counted.TrySetResult(); };

        // MainWindow's presence lane.
        using var presence = new ListenerPresence(radio.BaseAddress, () => radio.AccessToken,
            (frequencyId, ct) => radio.AcquirePresenceAsync(frequencyId, ct));
        // ListenerPresence gets the radio's address, a getter for its access token and its acquire
        // call; starting it on 121250 must raise the count to 1, both in a pushed update and in
        // the station stats.
        presence.Start("f-121250");

        await counted.Task.WaitAsync(StandIn.Patience);
        Assert.Equal(1, (await api.GetStationStatsAsync())!.Stations.Single(s => s.Khz == 121250).ListenerCount);
    }
}
