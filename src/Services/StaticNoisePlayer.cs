using System.IO;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Tuner.Services;

/// <summary>
/// The static heard between stations: a few seconds of noise made in code, held in memory as a
/// WAV and looped through its own native media player, so it follows the shell's volume and mute
/// without touching the station's player.
/// </summary>
public sealed class StaticNoisePlayer : IDisposable
{
    private const int SampleRate = 22_050;
    private const int Seconds = 2;
    /// <summary>Peak level of the noise, as a share of full scale: static sits under a station, not over it.</summary>
    private const double Level = 0.3;

    private readonly MediaPlayer _player;
    private readonly MediaSource _source;
    private bool _active;

    public StaticNoisePlayer()
    {
        _source = MediaSource.CreateFromStream(
            new MemoryStream(NoiseWav()).AsRandomAccessStream(), "audio/wav");
        _player = new MediaPlayer
        {
            AudioCategory = MediaPlayerAudioCategory.Media,
            IsLoopingEnabled = true,
            Source = _source,
        };
    }

    /// <summary>Sets output volume from a 0-100 value.</summary>
    public void SetVolume(int vol0To100) => _player.Volume = Math.Clamp(vol0To100, 0, 100) / 100.0;
    public void SetMuted(bool muted) => _player.IsMuted = muted;

    /// <summary>Plays the static while active, pauses it otherwise. Repeating a state does nothing.</summary>
    public void SetActive(bool active)
    {
        if (active == _active) return;
        _active = active;
        if (active) _player.Play();
        else _player.Pause();
    }

    public void Dispose()
    {
        _player.Pause();
        _player.Source = null;
        _source.Dispose();
        _player.Dispose();
    }

    /// <summary>
    /// 16-bit mono PCM noise with a gentle low-pass, so it hisses like a radio between stations
    /// rather than a bare white-noise screech. Noise has no pattern to break, so the loop's seam
    /// can't be heard.
    /// </summary>
    private static byte[] NoiseWav()
    {
        int samples = SampleRate * Seconds;
        int dataBytes = samples * 2;
        using var wav = new MemoryStream(44 + dataBytes);
        using var w = new BinaryWriter(wav);
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(SampleRate); w.Write(SampleRate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes);

        var random = new Random();
        double smoothed = 0;
        for (int i = 0; i < samples; i++)
        {
            smoothed += 0.5 * (random.NextDouble() * 2 - 1 - smoothed);
            w.Write((short)(Math.Clamp(smoothed, -1, 1) * Level * short.MaxValue));
        }
        w.Flush();
        return wav.ToArray();
    }
}
