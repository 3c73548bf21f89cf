using System.Globalization;

namespace Tuner.Core;

/// Frequency math for a discrete station dial. Both concrete bands are fully defined here.
public sealed class BandPlan
{
    public int MinKhz { get; }
    public int MaxKhz { get; }            // exclusive
    public int StepKhz { get; }
    public bool Circular { get; }
    public int LengthKhz => MaxKhz - MinKhz;
    public int TunableMinKhz { get; }
    public int TunableMaxKhz { get; }     // exclusive
    public bool HasPublishedGrid { get; }

    public BandPlan(int minKhz, int maxKhz, int stepKhz, bool circular = true,
        int? tunableMinKhz = null, int? tunableMaxKhz = null, bool hasPublishedGrid = false)
    {
        // A positive length keeps the wrap arithmetic from dividing by zero.
        if (maxKhz <= minKhz) throw new ArgumentException("band max must exceed min", nameof(maxKhz));
        // StepKhz is at least 1, so snapping and StepForWidth comparisons never divide by zero.
        MinKhz = minKhz; MaxKhz = maxKhz; StepKhz = Math.Max(1, stepKhz); Circular = circular;
        // The tunable range always contains the band itself, whatever bounds are passed in.
        TunableMinKhz = Math.Min(tunableMinKhz ?? minKhz, minKhz);
        TunableMaxKhz = Math.Max(tunableMaxKhz ?? maxKhz, maxKhz);
        HasPublishedGrid = hasPublishedGrid;
    }

    /// The operator's own band shape: the allocation window clipped into the tunable band,
    /// the published channel step (or one chosen for the width), and the top station
    /// frequency inclusive.
    public static BandPlan FromServer(int minKhz, int maxKhz, int? gridStepKhz,
        int dialResolutionKhz, int? allocationWindowMinKhz = null, int? allocationWindowMaxKhz = null,
        bool circular = true)
    {
        // The server's max is inclusive and this class's max is exclusive, so one is added: a top
        // station at 108000 gives hi 108001.
        int lo = minKhz, hi = maxKhz + 1;
        if (allocationWindowMinKhz is int aLo && allocationWindowMaxKhz is int aHi && aHi > aLo)
        {
            lo = Math.Max(minKhz, aLo);
            hi = Math.Min(hi, aHi);
        }
        int step = gridStepKhz ?? StepForWidth(hi - lo);
        // Dial resolution is the finest step a station can actually wear.
        step = Math.Max(step, Math.Max(1, dialResolutionKhz));
        // Widen to at least eight steps so a one-row directory still dials.
        if (hi - lo < step * 8) hi = lo + step * 8;
        // Passes the server range, with its max made exclusive, as the tunable bounds. The grid
        // flag decides whether WidenToCover may coarsen the step later.
        return new BandPlan(lo, hi, step, circular, minKhz, maxKhz + 1, gridStepKhz is not null);
    }

    /// Placement step for a span without a published grid: finer for narrow spans,
    /// coarser for very wide ones.
    private static int StepForWidth(int width) =>
        width <= 2_000_000 ? (width <= 100_000 ? 25 : 100) : 1_000;

    /// A plan re-framed to cover the tunable station frequencies as well.
    public BandPlan WidenToCover(IEnumerable<int> stationKhz)
    {
        if (stationKhz is null) return this;
        int lo = MinKhz, hi = MaxKhz;
        foreach (int k in stationKhz)
            if (IsTunable(k))
            {
                // Stations outside the tunable range are ignored. hi stays exclusive, one past the
                // top station.
                if (k < lo) lo = k;
                else if (k >= hi) hi = k + 1;
            }
        if (lo == MinKhz && hi == MaxKhz) return this;
        int pad = StepKhz * 8;
        // Pads eight steps past the outermost station and rounds outward to the step, but never
        // goes beyond the tunable range.
        if (lo < MinKhz) lo = Math.Max(TunableMinKhz, FloorTo(lo - pad, StepKhz));
        if (hi > MaxKhz) hi = Math.Min(TunableMaxKhz, CeilTo(hi + pad, StepKhz));
        // Without a published grid the step may coarsen for the wider frame, but it never gets
        // finer than the current step.
        int step = HasPublishedGrid ? StepKhz : Math.Max(StepKhz, StepForWidth(hi - lo));
        return new BandPlan(lo, hi, step, Circular, TunableMinKhz, TunableMaxKhz, HasPublishedGrid);
    }

    /// Two plans are the same dial when the panel's framing is unchanged.
    public bool SameDialAs(BandPlan? other) =>
        other is not null && MinKhz == other.MinKhz && MaxKhz == other.MaxKhz &&
        StepKhz == other.StepKhz && Circular == other.Circular;

    /// The dial follows the stations: the first known band that holds the station range.
    public static BandPlan ForStations(IEnumerable<int>? stationKhz)
    {
        // Null or empty input falls back to Aviation.
        var ks = (stationKhz ?? []).Distinct().OrderBy(k => k).ToList();
        if (ks.Count == 0)
            return Aviation;
        int lo = ks[0], hi = ks[^1];
        if (Contains(Fm, lo, hi)) return Fm;
        if (Contains(Aviation, lo, hi)) return Aviation;
        // Unknown band: frame the station range with padding so a single station isn't zoomed out.
        int span = Math.Max(hi - lo, 1000);
        int pad = Math.Max(span / 4, 500);
        int step = StepForWidth(span + pad * 2);
        // The frame never starts below 100 kHz.
        int min = Math.Max(100, FloorTo(lo - pad, step));
        int max = CeilTo(hi + pad, step);
        if (max - min < step * 8) max = min + step * 8;
        return new BandPlan(min, max, step);
    }

    private static bool Contains(BandPlan p, int lo, int hi) => lo >= p.MinKhz && hi < p.MaxKhz;
    /// <summary>
    /// Floors through double so that negative values round down rather than toward zero:
    /// FloorTo(-30, 25) is -50.
    /// </summary>
    private static int FloorTo(int v, int step) => (int)(Math.Floor(v / (double)step) * step);
    private static int CeilTo(int v, int step) => (int)(Math.Ceiling(v / (double)step) * step);

    /// Normalize any frequency into [Min, Max). Linear bands clamp to the last valid
    /// frequency because Max is exclusive.
    public int WrapKhz(double khz)
    {
        if (!Circular) return (int)Math.Round(Math.Clamp(khz, MinKhz, MaxKhz - 1));
        double len = LengthKhz;
        // The double remainder keeps the dividend's sign, so adding len makes it non-negative. In
        // Aviation, 117990 gives r = 18990 and wraps to 136990.
        double r = ((khz - MinKhz) % len + len) % len;
        return (int)Math.Round(MinKhz + r);
    }

    /// Signed shortest-path delta for circular motion; identity for a linear allocation.
    public double WrapDelta(double delta)
    {
        if (!Circular) return delta;
        double len = LengthKhz;
        // The result lies in [-len/2, len/2). For Aviation (len 19000), a delta of 18000 becomes
        // -1000, the shorter way round.
        double d = (delta % len + len * 1.5) % len;
        return d - len / 2.0;
    }

    /// Snap to the publish grid.
    public int SnapToGrid(double khz) => WrapKhz(Math.Round(khz / StepKhz) * StepKhz);

    public bool InBand(int khz) => khz >= MinKhz && khz < MaxKhz;
    public bool IsTunable(int khz) => khz >= TunableMinKhz && khz < TunableMaxKhz;

    /// 120100 -> "120.1";  104800 -> "104.8";  87900 -> "87.9";  118000 -> "118.0"
    public static string Format(int khz)
    {
        // The "0.###" format drops trailing zeros, so 118000 formats as "118" and needs ".0"
        // added. Invariant culture keeps the decimal point a dot.
        var s = (khz / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
        if (!s.Contains('.')) s += ".0";
        return s;
    }

    /// Full precision, for tooltips: always 3 decimals (120.100 / 87.900).
    public static string FormatFull(int khz) =>
        (khz / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);

    // Aviation: circular, 25 kHz grid. FM: linear, 100 kHz grid, 87.5 through 108.0 MHz
    // before the exclusive max.
    public static readonly BandPlan Aviation = new(118000, 137000, 25, circular: true);
    /// <summary>
    /// With the exclusive max at 108100, 108000 is the last station on the 100 kHz grid.
    /// </summary>
    public static readonly BandPlan Fm = new(87500, 108100, 100, circular: false);
}
