namespace Tuner.Services;

/// <summary>
/// Whether the next tune's teardown must <i>untune</i> the audio connection
/// (<see cref="HlsAudioPlayer.Disconnect"/>) or may <i>retarget</i> it
/// (<see cref="HlsAudioPlayer.Tune"/>).
///
/// Units must match: the connection target is a KHz (a remembered favorite's integer frequency).
/// Comparing it against the PLL's live frequency -- which can carry a tenth of a KHz on the US
/// 200 kHz raster (96,500 reads as 96,500.1) -- would untune every tune on that band even when
/// the audible channel is unchanged.
/// </summary>
public static class AudioTeardownPolicy
{
    /// <param name="currentKhz">The channel the user is now tuning; null (frequency unknown) is a mode change.</param>
    /// <param name="connectedKhz">The channel the live audio connection is for; 0 = no connection.</param>
    public static bool ShouldDisconnect(int? currentKhz, int connectedKhz) =>
        connectedKhz != 0 && (currentKhz is null || currentKhz.Value != connectedKhz);
}
