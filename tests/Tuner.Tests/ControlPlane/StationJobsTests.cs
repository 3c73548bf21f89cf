/*
 * Checks how HttpFrequencyService builds and changes the dial from StandIn's seeded band. It
 * covers which stations are listed and with what live stage, suspension and band plan, and reading
 * the dial while it is being rebuilt. It also covers tuning and the media handle it announces,
 * joining an unlisted station by code, and saving, clearing and migrating favorites.
 */
using Tuner.Models;
using Tuner.Services;
using Xunit;

namespace Tuner.Tests.ControlPlane;

/// <summary>The dial, tuning, secret stations and favorites, against the stand-in's seeded band
/// (seed.json): listed stations on 121.25, 121.5, 121.75 (dead air) and 122.0 (off the air), an
/// intercom on 121.6, Hangar Nine unlisted on 121.9 behind code 7700, Skyline suspended on 122.3.</summary>
public sealed class StationJobsTests
{
    [Fact]
    public async Task The_dial_is_built_from_the_public_and_member_lists_the_band_plan_and_the_live_stages()
    {
        await using var cp = new StandIn();
        var api = await cp.SignedInAsync("dial@example.org");
        var radio = cp.Radio(api);

        var dial = (await radio.GetStationsAsync()).ToDictionary(s => s.Khz);

        // Only 121.25, 121.5, 121.75 and 122.3 reach the dial; the off-air 122.0, the intercom and
        // the unlisted 121.9 don't, while the suspended 122.3 is listed with its suspension class.
        Assert.Equal(new[] { 121250, 121500, 121750, 122300 }, dial.Keys.Order());
        Assert.Equal(StationLiveStage.Live, dial[121500].LiveState);
        Assert.Equal(StationLiveStage.DeadAir, dial[121750].LiveState);
        Assert.Equal("Mayday Blues — The Squawk Sevens", dial[121500].NowPlayingTag);
        Assert.Equal(SuspensionClass.NonPayment, dial[122300].Suspension?.Class);
        Assert.Null(dial[121500].Suspension);
        var plan = radio.ServerBandPlan!;
        // ServerBandPlan follows the server's band: 120000 to 124000 in 25 kHz steps.
        Assert.Equal((120000, 124000, 25), (plan.MinKhz, plan.MaxKhz, plan.StepKhz));

        // A membership brings the unlisted station onto this listener's dial.
        await api.TuneByNumberAsync(121900, "7700");
        // Joining 121.9 by number with its code makes this listener a member, so the next rebuild
        // lists it.
        Assert.Contains(await radio.GetStationsAsync(), s => s.Khz == 121900);
    }

    [Fact]
    public async Task The_dial_can_be_read_while_the_directory_is_rebuilt_on_another_thread()
    {
        await using var cp = new StandIn();
        var radio = cp.Radio(await cp.SignedInAsync("sweep@example.org"));
        await radio.GetStationsAsync();

        // The sweep rebuilds on a pool thread while the window reads the dial.
        using var done = new CancellationTokenSource();
        // The reader loops on CurrentStations until it is cancelled. An exception in it completes
        // the task early, which also stops the rebuild loop, and await reader then rethrows it.
        var reader = Task.Run(() => { while (!done.IsCancellationRequested) Assert.NotNull(radio.CurrentStations); });
        for (var i = 0; i < 40 && !reader.IsCompleted; i++) await radio.GetStationsAsync();
        done.Cancel();
        await reader;
    }

    [Fact]
    public async Task Tuning_joins_the_station_and_hands_on_its_media_handle_and_empty_air_hands_on_none()
    {
        await using var cp = new StandIn();
        var api = await cp.SignedInAsync("tuner@example.org");
        var radio = cp.Radio(api);
        await radio.GetStationsAsync();
        var handles = new List<HttpFrequencyService.MediaHandle>();
        radio.MediaHandleChanged += (_, h) => handles.Add(h);

        // Tuning to a station raises MediaHandleChanged once, carrying its id, the running media
        // node and the deliberate flag, and the account becomes a listener there.
        await radio.TuneAsync(121250, TuneIntent.Deliberate);
        var handle = Assert.Single(handles);
        Assert.Equal(("f-121250", "running", true), (handle.FrequencyId, handle.MediaNodeStatus, handle.Deliberate));
        Assert.Equal("listener", (await api.GetFrequencyAsync("f-121250"))!.MyRole);

        // 123000 has no station, so no second handle is raised and LastMediaHandle is cleared.
        await radio.TuneAsync(123000, TuneIntent.Deliberate);
        Assert.Single(handles);
        Assert.Null(radio.LastMediaHandle);
    }

    [Fact]
    public async Task A_secret_station_asks_for_its_code_refuses_a_wrong_one_and_joins_with_the_right_one()
    {
        await using var cp = new StandIn();
        var radio = cp.Radio(await cp.SignedInAsync("spy@example.org"));
        await radio.GetStationsAsync();

        // Probing the unlisted 121.9 reports that a code is needed; 1234 is refused and 7700
        // joins, which adds the station to the dial and hands on its media handle.
        Assert.Equal(SecretProbe.CodeRequired, await radio.ProbeByNumberAsync(121900));
        Assert.Equal(SecretJoin.WrongCode, await radio.JoinWithCodeAsync(121900, "1234"));
        Assert.Equal(SecretJoin.Joined, await radio.JoinWithCodeAsync(121900, "7700"));

        Assert.Contains(radio.CurrentStations, s => s.Khz == 121900);
        Assert.Equal("f-121900", radio.LastMediaHandle?.FrequencyId);
    }

    [Fact]
    public async Task Favorites_are_saved_read_back_and_cleared_and_a_local_preset_moves_to_the_account()
    {
        await using var cp = new StandIn();
        var settings = cp.Settings();
        var radio = cp.Radio(await cp.SignedInAsync("presets@example.org", settings));
        await radio.GetStationsAsync();

        Assert.True(await radio.SaveFavoriteAsync(2, "f-121500"));
        // Slot 2 reads back with the station's id and 121500; clearing it leaves no favorites at
        // all.
        Assert.Equal(new FavoriteSlotInfo(2, "f-121500", 121500, true), Assert.Single((await radio.GetFavoritesAsync())!));
        Assert.True(await radio.ClearFavoriteAsync(2));
        Assert.Empty((await radio.GetFavoritesAsync())!);

        // The view-model's one-time migration of the presets kept on this computer.
        settings.Current.Presets = [null, null, 121250, null, null, null];
        // With no account favorites yet, PlanMigration yields the (slot, kHz) pairs to move. After
        // they are migrated, turning the account's favorites back into preset slots must give the
        // same array as the local presets.
        foreach (var (slot, khz) in FavoritesPolicy.PlanMigration(settings.Current.Presets, []))
            Assert.True(await radio.MigrateLocalPresetAsync(slot, khz));
        Assert.Equal(settings.Current.Presets, FavoritesPolicy.ToPresetSlots((await radio.GetFavoritesAsync())!));
    }
}
