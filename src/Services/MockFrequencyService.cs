/*
 * Stands in for the live frequency service with an offline station list. The list is built on the
 * first GetStationsAsync and cached. Up to eight curated stations are used as given. Past that,
 * stations are generated on a 25 kHz grid by a generator with a fixed seed, so a given count
 * always yields the same list. The remaining members complete at once with empty, null, false or
 * failed results.
 */
using Tuner.Core;
using Tuner.Models;

namespace Tuner.Services;

/// <summary>Offline simulator, same contract as FrequencyService — used with --mock for UI work and tests.</summary>
public sealed class MockFrequencyService : IFrequencyService
{
    /// <summary>
    /// Each curated frequency lies on Build's 25 kHz grid from 118000 to 137000, so excluding them
    /// leaves 753 free slots.
    /// </summary>
    private static readonly (int Khz, string Name, string Call, string Color, StationFormat Format, string Tag)[] Curated =
    [
        (118250, "Morning Frequencies", "WFRQ", "#e8a13c", StationFormat.Talk, "The Morning Desk with Ada Kline — call-ins open now"),
        (119700, "The Static Garden", "KSTG", "#4cc9f0", StationFormat.Music, "Slow Static — Veiled Choir"),
        (121500, "Guard FM", "GRD-1", "#ff5a5f", StationFormat.Talk, "Guard Briefing — hourly safety net check-in"),
        (124000, "Night Owl Radio", "KOWL", "#9b5de5", StationFormat.Music, "Moth to Moon — The Night Owls"),
        (127300, "Blue Ridge Public", "WBRP", "#3a86ff", StationFormat.Talk, "Appalachian Almanac with Roy Tatum"),
        (130100, "Cascadia Sound", "KCAS", "#2ec4b6", StationFormat.Music, "Rainshadow — Firs & Ferns"),
        (133850, "The Wire", "WYRE", "#f15bb5", StationFormat.Talk, "The Wire Report — live from the newsroom"),
        (136500, "Last Band Standing", "KLBS", "#ffd166", StationFormat.Music, "Big Band Hour — Duke Merritt Orchestra")
    ];

    private static readonly string[] Colors =
    [
        "#e8a13c", "#4cc9f0", "#ff5a5f", "#9b5de5", "#3a86ff", "#2ec4b6", "#f15bb5", "#ffd166", "#8ac926", "#ff924c"
    ];

    private readonly int _stationCount;
    /// <summary>
    /// Null until the first GetStationsAsync; after that the same list instance is returned on
    /// every call.
    /// </summary>
    private IReadOnlyList<Station>? _cache;

    public MockFrequencyService(int stationCount = 8)
    {
        // Clamped to 2..760: for example, 0 becomes 2 and 1000 becomes 760. At 760 the eight
        // curated stations plus 752 generated ones still fit in the 753 free slots.
        _stationCount = Math.Clamp(stationCount, 2, 760);
    }

    public event EventHandler<NetworkStatus>? StatusChanged;
    public event EventHandler<NowPlayingUpdate>? NowPlayingChanged;
    public event EventHandler? StationsChanged;
    public event EventHandler? ServerDeployed;
    public event EventHandler? FavoritesChanged;

    /// <summary>
    /// Empty until GetStationsAsync has built the list once.
    /// </summary>
    public IReadOnlyList<Station> CurrentStations => _cache ?? Array.Empty<Station>();

    /// <summary>Null: the mock has no server band plan.</summary>
    public BandPlan? ServerBandPlan => null;

    public NetworkStatus Status { get; private set; } = NetworkStatus.Online;

    public Task<IReadOnlyList<Station>> GetStationsAsync(CancellationToken ct = default) =>
        Task.FromResult(_cache ??= Build());

    /// <summary>
    /// Completes at once without changing any state.
    /// </summary>
    public Task TuneAsync(int khz, TuneIntent intent = TuneIntent.Automatic, CancellationToken ct = default) => Task.CompletedTask;

    // The mock has no secret channels: a probe finds nothing and a join fails.
    public Task<SecretProbe> ProbeByNumberAsync(int khz, CancellationToken ct = default) =>
        Task.FromResult(SecretProbe.None);

    public Task<SecretJoin> JoinWithCodeAsync(int khz, string accessCode, CancellationToken ct = default) =>
        Task.FromResult(SecretJoin.Failed);

    // The mock keeps no live occupancy.
    public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;

    // The mock has no favorites to persist, read back or sync.
    public Task<IReadOnlyList<FavoriteSlotInfo>?> GetFavoritesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<FavoriteSlotInfo>?>(null);

    public Task<bool> SaveFavoriteAsync(int slot, string frequencyId, CancellationToken ct = default) =>
        Task.FromResult(false);

    public Task<bool> ClearFavoriteAsync(int slot, CancellationToken ct = default) => Task.FromResult(false);

    public Task<bool> MigrateLocalPresetAsync(int slot, int khz, CancellationToken ct = default) =>
        Task.FromResult(false);

    /// <summary>
    /// Reports false because there are no stats to refresh.
    /// </summary>
    public Task<bool> RefreshStationStatsAsync(CancellationToken ct = default) => Task.FromResult(false);

    private IReadOnlyList<Station> Build()
    {
        var list = new List<Station>();

        var n = _stationCount;
        // A small count takes a prefix of the curated table; for example, 5 gives its first five
        // entries.
        if (n <= Curated.Length)
        {
            for (var i = 0; i < n; i++)
            {
                list.Add(FromCurated(Curated[i], i));
            }
        }
        else
        {
            for (var i = 0; i < Curated.Length; i++)
            {
                list.Add(FromCurated(Curated[i], i));
            }

            // Curated frequencies are left out of the pool so that no generated station shares a
            // kHz with one.
            var taken = new HashSet<int>(Curated.Select(c => c.Khz));
            // Fixed seed: the shuffle and every later draw come out the same on each run.
            var rnd = Mulberry32(42);
            string[] starts = ["North", "Golden", "Echo", "Silver", "Harbor", "Canyon", "Red", "Union", "Prairie", "Delta", "Summit", "River", "Lone", "Blue", "Iron", "Star"];
            string[] ends = ["Signal", "Sound", "Voice", "Wave", "Public", "Broadcast", "Community", "Radio", "Air", "Channel"];
            string[] talkShows = ["Open Lines", "The Drive Home", "City Desk", "Crosstalk", "The Long Wave", "Field Notes", "Night Watch", "The Listening Post"];
            string[] presenters = ["Mara Voss", "Eli Trent", "June Okafor", "Sal Marino", "Petra Lind", "Gus Halloran", "Nadia Reyes", "Cormac Doyle"];
            string[] songTitles = ["Paper Lanterns", "Coldwater", "Sundial", "Glass Harbor", "The Quiet Mile", "Ferris Light", "Homing Signal", "Amber Waves"];
            string[] artists = ["The Halfmoons", "Iris & Vale", "Cedar Union", "Lantern City", "The Low Tides", "Meridian Club", "Fox Sister", "Old Signal Choir"];

            var khzPool = new List<int>();
            for (var v = 0; v <= 760; v++)
            {
                // v runs 0..760, which gives 761 frequencies from 118000 to 137000 kHz; for
                // example, v = 10 is 118250.
                var khz = 118000 + (v * 25);
                if (!taken.Contains(khz))
                {
                    khzPool.Add(khz);
                }
            }

            // Fisher–Yates shuffle from the end. Because rnd() stays below 1, Math.Floor(rnd() *
            // (i + 1)) picks j in 0..i.
            for (var i = khzPool.Count - 1; i > 0; i--)
            {
                var j = (int)Math.Floor(rnd() * (i + 1));
                (khzPool[i], khzPool[j]) = (khzPool[j], khzPool[i]);
            }

            for (var i = 0; list.Count < n && i < khzPool.Count; i++)
            {
                // seed is the station's index in the list, so generated stations start at 8. It
                // drives the call letters and colors without drawing from rnd.
                var seed = list.Count;
                // Draws happen in a fixed order: format, two for the tag, two for the name, then
                // one for listeners. Adding or reordering a draw changes every station after it.
                var format = rnd() < 0.45 ? StationFormat.Talk : StationFormat.Music;
                // Three letters come from seed, 7·seed and 13·seed mod 26. For example, seed 8
                // gives I, then E (56 mod 26 = 4), then A (104 mod 26 = 0), which makes KIEA.
                var call = "K" + (char)(65 + (seed % 26)) + (char)(65 + ((seed * 7) % 26)) + (char)(65 + ((seed * 13) % 26));
                var tag = format == StationFormat.Talk
                    ? $"{talkShows[(int)(rnd() * talkShows.Length)]} with {presenters[(int)(rnd() * presenters.Length)]}"
                    : $"{songTitles[(int)(rnd() * songTitles.Length)]} — {artists[(int)(rnd() * artists.Length)]}";
                var color = Colors[seed % Colors.Length];

                // ListenerCount lands in 200..12199, because the draw is below 1.
                list.Add(new Station
                {
                    Khz = khzPool[i],
                    Name = $"{starts[(int)(rnd() * starts.Length)]} {ends[(int)(rnd() * ends.Length)]}",
                    Call = call,
                    Color = color,
                    Format = format,
                    NowPlayingTag = tag,
                    ListenerCount = 200 + (int)(rnd() * 12000),
                    BrandPalette = Palette(color, seed)
                });
            }
        }

        // Sorting by kHz interleaves curated and generated stations in band order.
        list.Sort((a, b) => a.Khz.CompareTo(b.Khz));
        return list;
    }

    /// <summary>
    /// Curated listener counts grow by 1700 per position: index 0 gets 1200 and index 7 gets 13100.
    /// </summary>
    private static Station FromCurated((int Khz, string Name, string Call, string Color, StationFormat Format, string Tag) c, int index) =>
        new()
        {
            Khz = c.Khz,
            Name = c.Name,
            Call = c.Call,
            Color = c.Color,
            Format = c.Format,
            NowPlayingTag = c.Tag,
            ListenerCount = 1200 + (index * 1700),
            BrandPalette = Palette(c.Color, index)
        };

    /// <summary>
    /// Uses the primary color plus the table entries three and six places after seed, wrapping at
    /// ten entries; for example, seed 8 uses indexes 1 and 4.
    /// </summary>
    private static IReadOnlyList<string> Palette(string primary, int seed) =>
        [primary, Colors[(seed + 3) % Colors.Length], Colors[(seed + 6) % Colors.Length]];

    /// <summary>
    /// Returns a closure over its own copy of s, so each generator advances its own sequence.
    /// Dividing the 32-bit result by 2^32 keeps every value in [0, 1).
    /// </summary>
    private static Func<double> Mulberry32(uint seed)
    {
        var s = seed;
        return () =>
        {
            // Unchecked, so the uint additions and multiplications wrap instead of throwing in a
            // checked build.
            unchecked
            {
                s += 0x6D2B79F5;
                uint t = s;
                t = (t ^ (t >> 15)) * (t | 1u);
                t ^= t + ((t ^ (t >> 7)) * (t | 61u));
                return (t ^ (t >> 14)) / 4294967296.0;
            }
        };
    }
}
