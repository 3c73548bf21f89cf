/*
 * Checks BandPlan's kilohertz arithmetic: building a plan from server bounds, wrapping or clamping
 * moves on the dial, widening a plan to fit stations, choosing a plan for a station list, and
 * formatting a frequency as megahertz text.
 */
using Tuner.Core;
using Xunit;

namespace Tuner.Tests;

public class BandPlanTests
{
    [Fact]
    public void FromServer_clips_to_the_allocation_window_and_makes_the_top_inclusive()
    {
        // A 25 kHz grid is published and the window 120000–123000 lies inside the band
        // 118000–136975, so the visible range is clipped to the window.
        var plan = BandPlan.FromServer(118000, 136975, 25, 25, 120000, 123000);
        Assert.Equal((120000, 123000, 25), (plan.MinKhz, plan.MaxKhz, plan.StepKhz));
        // The tunable range is the server's whole band, its max made exclusive.
        Assert.Equal((118000, 136976), (plan.TunableMinKhz, plan.TunableMaxKhz));
        Assert.True(plan.HasPublishedGrid);
    }

    [Fact]
    public void FromServer_without_a_grid_picks_a_step_wears_the_dial_resolution_and_widens_to_eight_steps()
    {
        // With no grid, the 50 kHz dial resolution becomes the step; the 50 kHz band is narrower
        // than eight steps, so the top is pushed out to 121000 + 400.
        var plan = BandPlan.FromServer(121000, 121050, null, 50);
        Assert.Equal(50, plan.StepKhz);
        Assert.Equal(121000 + 8 * 50, plan.MaxKhz);
        Assert.False(plan.HasPublishedGrid);
    }

    [Fact]
    public void Wrap_and_delta_go_round_a_circular_band_and_clamp_a_linear_one()
    {
        // Aviation wraps, so 117990, just under its bottom, comes back as 136990 and a +18000 move
        // comes back as −1000; FM is linear, so 200000 clamps to its top and 18000 passes through
        // unchanged; 121510 snaps to the nearer grid point, 121500.
        Assert.Equal(136990, BandPlan.Aviation.WrapKhz(117990));
        Assert.Equal(-1000, BandPlan.Aviation.WrapDelta(18000));
        Assert.Equal(108099, BandPlan.Fm.WrapKhz(200000));
        Assert.Equal(18000, BandPlan.Fm.WrapDelta(18000));
        Assert.Equal(121500, BandPlan.Aviation.SnapToGrid(121510));
    }

    [Fact]
    public void WidenToCover_pads_to_tunable_stations_and_ignores_the_rest()
    {
        var plan = new BandPlan(120000, 122000, 25, tunableMinKhz: 118000, tunableMaxKhz: 137000, hasPublishedGrid: true);
        // 119000 is tunable, so the bottom drops eight 25 kHz steps below it, to 118800; 200000 is
        // outside the tunable range and changes nothing, and a plan that already covers its
        // stations comes back as the same instance.
        var wide = plan.WidenToCover([119000, 200000]);
        Assert.Equal((118800, 122000, 25), (wide.MinKhz, wide.MaxKhz, wide.StepKhz));
        Assert.Same(plan, plan.WidenToCover([121000]));
    }

    [Fact]
    public void ForStations_picks_the_known_band_or_frames_an_unknown_range()
    {
        Assert.Same(BandPlan.Aviation, BandPlan.ForStations(null));
        Assert.Same(BandPlan.Fm, BandPlan.ForStations([88100, 107900]));
        Assert.Same(BandPlan.Aviation, BandPlan.ForStations([121500]));
        var other = BandPlan.ForStations([5000, 6000]);
        Assert.True(other.InBand(5000) && other.InBand(6000));
    }

    [Fact]
    public void Format_keeps_one_decimal_and_full_keeps_three()
    {
        Assert.Equal("118.0", BandPlan.Format(118000));
        Assert.Equal("121.525", BandPlan.Format(121525));
        Assert.Equal("87.900", BandPlan.FormatFull(87900));
    }
}
