namespace Tuner.Services;

/// <summary>The decoded payload of a <c>nowPlayingUpdated</c> control-plane frame: the
/// metadata currently on one frequency. Null NowPlayingTag/ListenerCount mean "no value".</summary>
public sealed class NowPlayingUpdate
{
    /// <summary>
    /// Required: every update names the frequency its tag and count apply to.
    /// </summary>
    public required int Khz { get; init; }
    public string? NowPlayingTag { get; init; }
    public int? ListenerCount { get; init; }
}
