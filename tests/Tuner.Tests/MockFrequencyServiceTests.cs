/*
 * Checks that the mock frequency service returns exactly eight stations, with their kHz values and
 * call signs in ascending-frequency order.
 */
using Tuner.Services;
using Xunit;

namespace Tuner.Tests;

public class MockFrequencyServiceTests
{
    [Fact]
    public async Task Directory_is_the_curated_stations_in_dial_order()
    {
        var stations = await new MockFrequencyService().GetStationsAsync();

        Assert.Equal(new[] { 118250, 119700, 121500, 124000, 127300, 130100, 133850, 136500 }, stations.Select(s => s.Khz));
        Assert.Equal(new[] { "WFRQ", "KSTG", "GRD-1", "KOWL", "WBRP", "KCAS", "WYRE", "KLBS" }, stations.Select(s => s.Call));
    }
}
