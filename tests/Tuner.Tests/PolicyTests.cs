/*
 * Covers pure decision tables that map HTTP statuses, error codes, flags and versions to client
 * actions: token refresh, retry waits, service health, secret stations, tune-by-number, stream
 * conflicts, mint failures, favorites, audio teardown and updates. Where a specific code is given,
 * it is expected to decide. A generic code such as HTTP_404 or HTTP_500 leaves the decision to the
 * status.
 */
using System.Net;
using Tuner.Services;
using Xunit;

namespace Tuner.Tests;

public class PolicyTests
{
    [Fact]
    public void Refresh_failures_are_dead_only_on_an_outright_refusal()
    {
        Assert.Equal(RefreshFailureAction.Dead, RefreshFailurePolicy.Classify(HttpStatusCode.Unauthorized, "INVALID_REFRESH"));
        Assert.Equal(RefreshFailureAction.Retry, RefreshFailurePolicy.Classify(HttpStatusCode.ServiceUnavailable, "HTTP_503"));
        Assert.Equal(RefreshFailureAction.Retry, RefreshFailurePolicy.Classify(HttpStatusCode.TooManyRequests, "RATE_LIMITED"));
        Assert.True(RefreshFailurePolicy.RetryAfter > RefreshFailurePolicy.MinInterval);
    }

    [Fact]
    public void Retry_after_takes_the_longer_wait_up_to_the_cap()
    {
        var baseline = TimeSpan.FromSeconds(5);
        // Wait takes the larger of the baseline and the hint, capped at Cap. With a 5 s baseline,
        // no hint or 1 s gives 5 s, 20 s gives 20 s, and one hour gives Cap. Raises holds only for
        // a strictly longer hint.
        Assert.Equal(baseline, RetryAfterPolicy.Wait(baseline, null));
        Assert.Equal(baseline, RetryAfterPolicy.Wait(baseline, TimeSpan.FromSeconds(1)));
        Assert.Equal(TimeSpan.FromSeconds(20), RetryAfterPolicy.Wait(baseline, TimeSpan.FromSeconds(20)));
        Assert.Equal(RetryAfterPolicy.Cap, RetryAfterPolicy.Wait(baseline, TimeSpan.FromHours(1)));
        Assert.True(RetryAfterPolicy.Raises(baseline, TimeSpan.FromSeconds(6)));
        Assert.False(RetryAfterPolicy.Raises(baseline, baseline));
    }

    [Fact]
    public void Only_an_unanswered_mint_is_a_service_fault()
    {
        Assert.True(ServiceHealthPolicy.MintFailureIsServiceFault(HttpStatusCode.ServiceUnavailable, "HTTP_503"));
        Assert.False(ServiceHealthPolicy.MintFailureIsServiceFault(HttpStatusCode.Conflict, "STREAM_CONFLICT"));
        Assert.False(ServiceHealthPolicy.MintFailureIsServiceFault(HttpStatusCode.TooManyRequests, "RATE_LIMITED"));
        // Only the unanswered 503 counts as a service fault. The 409 and 429 refusals and a
        // stalled stream do not.
        Assert.False(ServiceHealthPolicy.HealthIsServiceFault(StreamHealth.Stalled));
    }

    [Fact]
    public void Secret_stations_stay_off_the_dial_until_joined_and_off_browsing_always()
    {
        Assert.True(SecretStationPolicy.HiddenFromDial(publiclyListable: false, isMember: false));
        Assert.False(SecretStationPolicy.HiddenFromDial(publiclyListable: false, isMember: true));
        Assert.False(SecretStationPolicy.ReachableByBrowsing(false));
        Assert.False(SecretStationPolicy.PollMemberStats(hasPrivateStats: true, hasBroadcastMembership: false));
        Assert.True(SecretStationPolicy.PollMemberStats(hasPrivateStats: true, hasBroadcastMembership: true));
    }

    /// <summary>
    /// The two 403 rows split by code into CodeNeeded and Banned. A 404 means EmptyAir whether its
    /// code is specific or generic.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "ACCESS_CODE_REQUIRED", TuneByNumberOutcome.CodeNeeded)]
    [InlineData(HttpStatusCode.NotFound, "NOT_FOUND", TuneByNumberOutcome.EmptyAir)]
    [InlineData(HttpStatusCode.NotFound, "HTTP_404", TuneByNumberOutcome.EmptyAir)]
    [InlineData(HttpStatusCode.Forbidden, "BANNED", TuneByNumberOutcome.Banned)]
    [InlineData(HttpStatusCode.InternalServerError, "HTTP_500", TuneByNumberOutcome.Refused)]
    public void Tune_by_number_refusals_read_by_code_then_status(HttpStatusCode status, string code, TuneByNumberOutcome expected) =>
        Assert.Equal(expected, SecretStationPolicy.Classify(status, code));

    [Fact]
    public void Conflicts_take_over_once_then_wait_within_the_grace_then_stop()
    {
        // WaitForLease is expected at 30 s and Stop at exactly ConflictGrace. The grace bound is
        // therefore exclusive, and ConflictGrace must exceed 30 s.
        var grace = ListenFailurePolicy.ConflictGrace;
        Assert.Equal(ConflictResponse.TakeOver, ListenFailurePolicy.ClassifyConflict(true, true, false, false, TimeSpan.Zero));
        Assert.Equal(ConflictResponse.Stop, ListenFailurePolicy.ClassifyConflict(true, true, true, true, TimeSpan.Zero));
        Assert.Equal(ConflictResponse.StopDisplaced, ListenFailurePolicy.ClassifyConflict(true, false, false, true, TimeSpan.Zero));
        Assert.Equal(ConflictResponse.WaitForLease, ListenFailurePolicy.ClassifyConflict(false, false, false, false, TimeSpan.FromSeconds(30)));
        Assert.Equal(ConflictResponse.Stop, ListenFailurePolicy.ClassifyConflict(false, false, false, false, grace));
    }

    /// <summary>
    /// The two 401 rows show the code deciding: TICKET_EXPIRED is retried, while a bare HTTP_401
    /// ends the session.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Conflict, "STREAM_CONFLICT", ListenFailureAction.Displaced)]
    [InlineData(HttpStatusCode.Forbidden, "FREQUENCY_SUSPENDED", ListenFailureAction.Suspended)]
    [InlineData(HttpStatusCode.Unauthorized, "TICKET_EXPIRED", ListenFailureAction.Retry)]
    [InlineData(HttpStatusCode.Unauthorized, "HTTP_401", ListenFailureAction.SessionOver)]
    [InlineData(HttpStatusCode.NotFound, "HTTP_404", ListenFailureAction.Unplayable)]
    [InlineData(HttpStatusCode.BadGateway, "HTTP_502", ListenFailureAction.Retry)]
    public void Mint_failures_read_by_code_then_status(HttpStatusCode status, string code, ListenFailureAction expected) =>
        Assert.Equal(expected, ListenFailurePolicy.ClassifyMintFailure(status, code));

    [Fact]
    public void Favorites_map_broadcast_rows_and_migrate_only_into_an_empty_account()
    {
        // Slots are numbered from 1 into six presets, and only flagged rows fill one. Slot 2 (flag
        // false) and slot 7 (beyond six) therefore leave nulls.
        var slots = FavoritesPolicy.ToPresetSlots([
            new FavoriteSlotInfo(1, "a", 121500, true),
            new FavoriteSlotInfo(2, "b", 121600, false),
            new FavoriteSlotInfo(7, "c", 121700, true)]);
        Assert.Equal([121500, null, null, null, null, null], slots);
        // Migration pairs each non-null local preset with its 1-based position, here 2 and 4. It
        // plans nothing once the account already has a favorite.
        Assert.Equal([(2, 96500), (4, 101100)], FavoritesPolicy.PlanMigration([null, 96500, null, 101100], []));
        Assert.Empty(FavoritesPolicy.PlanMigration([121500], [new FavoriteSlotInfo(3, "x", 121000, false)]));
    }

    [Fact]
    public void Audio_is_untuned_only_when_the_connected_channel_changes()
    {
        // With 0 as the second argument nothing disconnects. Otherwise any mismatch, including
        // null as the first argument, disconnects.
        Assert.False(AudioTeardownPolicy.ShouldDisconnect(121500, 0));
        Assert.False(AudioTeardownPolicy.ShouldDisconnect(121500, 121500));
        Assert.True(AudioTeardownPolicy.ShouldDisconnect(121525, 121500));
        Assert.True(AudioTeardownPolicy.ShouldDisconnect(null, 121500));
    }

    [Fact]
    public void Updates_are_mandatory_below_the_floor_and_come_only_from_the_feed_host()
    {
        // Mandatory applies only when the current version is below a parseable floor. An
        // unparseable floor gives Optional, and a false third argument gives None.
        Assert.Equal(UpdateAction.Mandatory, UpdateCoordinator.Decide("1.2.0", "1.3.0", true));
        Assert.Equal(UpdateAction.Optional, UpdateCoordinator.Decide("1.3.0", "1.3.0", true));
        Assert.Equal(UpdateAction.Optional, UpdateCoordinator.Decide("1.2.0", "not-a-version", true));
        Assert.Equal(UpdateAction.None, UpdateCoordinator.Decide("1.2.0", "1.3.0", false));
        // Feeds must use https and the exact host, in any letter case. A longer host, a user-info
        // prefix before another host, and null are all refused.
        Assert.True(UpdateCoordinator.IsTrustedFeed("https://UPDATES.control.example/win"));
        Assert.False(UpdateCoordinator.IsTrustedFeed("http://updates.control.example/win"));
        Assert.False(UpdateCoordinator.IsTrustedFeed("https://updates.control.example.evil.test/"));
        Assert.False(UpdateCoordinator.IsTrustedFeed("https://updates.control.example@evil.test/"));
        Assert.False(UpdateCoordinator.IsTrustedFeed(null));
    }
}
