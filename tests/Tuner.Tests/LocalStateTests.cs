/*
 * Covers the state kept on this computer and how wire data maps to what the radio shows:
 * JsonSettingsStore loading, saving and deleting, LocalData.RemoveAll, suspension decoding and
 * presentation, and tolerant reading of snake_case enums. Each instance works in its own temporary
 * folder, which Dispose removes with the same RemoveAll being tested.
 */
using System.Text.Json;
using Tuner.Models;
using Tuner.Services;
using Tuner.Services.Api;
using Tuner.Services.Api.Generated;
using Xunit;

namespace Tuner.Tests;

public class LocalStateTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tuner-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => LocalData.RemoveAll(_dir);

    [Fact]
    public void Settings_survive_a_reload_with_six_presets_and_a_device_id()
    {
        Directory.CreateDirectory(_dir);
        // A file with only Freq and one preset still loads: the presets are padded to six, and a
        // 32-character device id is created and stays the same across reloads.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), """{"Freq":121650,"Presets":[121500]}""");
        var store = new JsonSettingsStore(_dir);
        Assert.Equal(121650, store.Current.Freq);
        Assert.Equal(6, store.Current.Presets.Length);
        Assert.Equal(32, store.Current.DeviceId.Length);
        store.Current.Vol = 12;
        store.Save();
        Assert.Equal(12, new JsonSettingsStore(_dir).Current.Vol);
        Assert.Equal(store.Current.DeviceId, new JsonSettingsStore(_dir).Current.DeviceId);
    }

    [Fact]
    public void A_corrupt_file_starts_fresh_and_a_deleted_store_never_writes_again()
    {
        Directory.CreateDirectory(_dir);
        // Unparseable JSON falls back to the defaults, 121500 among them, instead of throwing.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{not json");
        var store = new JsonSettingsStore(_dir);
        Assert.Equal(121500, store.Current.Freq);
        var device = store.Current.DeviceId;
        store.Save();
        // Delete removes the file and replaces the device id; any Save after that writes nothing,
        // so a wiped install stays wiped.
        store.Delete();
        Assert.False(File.Exists(store.FilePath));
        Assert.NotEqual(device, store.Current.DeviceId);
        store.Save();
        Assert.False(File.Exists(store.FilePath));
    }

    [Fact]
    public void RemoveAll_deletes_each_tree_and_skips_missing_ones()
    {
        var nested = Path.Combine(_dir, "a", "b");
        Directory.CreateDirectory(nested);
        File.WriteAllText(Path.Combine(nested, "f"), "x");
        // The missing path listed first is skipped without stopping the second, whose whole nested
        // tree is deleted.
        LocalData.RemoveAll(Path.Combine(_dir, "missing"), _dir);
        Assert.False(Directory.Exists(_dir));
    }

    [Fact]
    public void Suspensions_decode_from_the_wire_only_with_the_capability()
    {
        var wire = JsonSerializer.Deserialize<FrequencySuspension>(
            """{"class":"non_payment","since":" ","reinstatable":true,"deletionScheduledAt":"2027-01-01"}""",
            FrequencyApiClient.Json)!;
        // Without the suspension capability the wire value is dropped. With it, non_payment maps
        // to NonPayment, a blank since reads as null, and the deletion deadline passes through as
        // sent. A class the client doesn't know, such as Legal, maps to Unknown.
        Assert.Null(StationSuspensionPresentation.FromWire(wire, capabilityAvailable: false));
        var s = StationSuspensionPresentation.FromWire(wire, capabilityAvailable: true)!;
        Assert.Equal((Models.SuspensionClass.NonPayment, null, true), (s.Class, s.Since, s.Reinstatable));
        Assert.Equal("2027-01-01", StationSuspensionPresentation.DeletionDeadline(s));
        Assert.Equal(Models.SuspensionClass.Unknown, StationSuspensionPresentation.ClassFromWire("Legal"));
    }

    [Fact]
    public void A_suspended_station_is_dimmed_off_air_and_its_banner_follows_the_class()
    {
        var station = new Station { Khz = 121500, Name = "Tower", Call = "TWR", Color = "#e8a13c", LiveState = Models.StationLiveStage.Live };
        // A live station with no suspension is on air with a full dot; adding a suspension takes
        // it off air, dims the dot and shows the OFF AIR badge.
        Assert.Equal(StationLiveStagePresentation.FullDot, StationSuspensionPresentation.DotAlphaFor(station));
        Assert.True(station.OnAir);
        station.Suspension = new StationSuspension(Models.SuspensionClass.Voluntary, "2026-12-01", true, null);
        Assert.False(station.OnAir);
        Assert.Equal(StationLiveStagePresentation.DimDot, StationSuspensionPresentation.DotAlphaFor(station));
        Assert.Equal("● OFF AIR", StationSuspensionPresentation.BadgeFor(station).Label);
        // The Voluntary banner offers to bring the station back and the Conduct one does not; no
        // suspension gives an empty banner.
        Assert.Contains("bring it back", StationSuspensionPresentation.BannerFor(station.Suspension));
        Assert.DoesNotContain("bring it back", StationSuspensionPresentation.BannerFor(station.Suspension with { Class = Models.SuspensionClass.Conduct }));
        Assert.Equal("", StationSuspensionPresentation.BannerFor(null));
    }

    [Fact]
    public void A_new_station_reads_as_unknown_stage_and_wire_enums_read_snake_case()
    {
        Assert.Equal(Models.StationLiveStage.Unknown, new Station { Khz = 1, Name = "n", Call = "c", Color = "#000000" }.LiveState);
        // Live stages arrive in snake_case, so dead_air reads as Dead_air, and an unknown value
        // such as on_fire reads as Unknown instead of failing the row; ToWire writes the
        // lower-case wire form back.
        var row = JsonSerializer.Deserialize<StationStatsRow>("""{"khz":121500,"listenerCount":2,"liveState":"dead_air"}""", FrequencyApiClient.Json)!;
        Assert.Equal(Services.Api.Generated.StationLiveStage.Dead_air, row.LiveState);
        var odd = JsonSerializer.Deserialize<StationStatsRow>("""{"liveState":"on_fire"}""", FrequencyApiClient.Json)!;
        Assert.Equal(Services.Api.Generated.StationLiveStage.Unknown, odd.LiveState);
        Assert.Equal("starting", MediaNodeStatus.Starting.ToWire());
    }
}
