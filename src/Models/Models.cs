using Tuner.Core;

namespace Tuner.Models;

public sealed record StationSuspension(
    SuspensionClass Class,
    string Since,
    bool Reinstatable,
    string? DeletionScheduledAt);

public sealed class Station
{
    public required int Khz { get; init; }
    public required string Name { get; init; }
    public required string Call { get; init; }
    public string? Label { get; init; }

    /// Accent hex (#RRGGBB) the station brands itself with.
    public required string Color { get; init; }
    public StationFormat Format { get; init; } = StationFormat.Music;

    /// Listening tally. Zero when the source omits it.
    public int ListenerCount { get; set; }

    /// Now-playing text. Empty when the source has nothing to say.
    public string NowPlayingTag { get; set; } = "";

    public StationLiveStage LiveState { get; set; } = StationLiveStage.Unknown;

    /// Why the station is off the air. Null when not suspended. When suspended the
    /// station is never OnAir, but it keeps its frequency, its logo and its history.
    public StationSuspension? Suspension { get; set; }

    /// True while the station is suspended, under either class.
    public bool IsSuspended => Suspension is not null;

    /// On the air to anyone right now — live and not suspended.
    public bool OnAir => LiveState == StationLiveStage.Live && !IsSuspended;

    // ---- Directory identity ----
    public string? FrequencyId { get; init; }
    public string? OrganizationId { get; init; }
    public int LogoVersion { get; init; }
    public bool HasLogo { get; init; }
    public string? LogoUrl { get; init; }
    public bool PubliclyListable { get; init; } = true;
    public IReadOnlyList<string> BrandPalette { get; set; } = Array.Empty<string>();

    /// Text ON the station's own brand color. Black-or-white decided by relative
    /// luminance against the brand fill.
    public System.Windows.Media.Color OnBrandColor
    {
        get
        {
            var c = AccentColor;
            // Applies Rec. 709 weights to the raw sRGB bytes and splits at 0.5: pure red scores
            // 0.2126 and gets cream text.
            double lum = (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
            return lum < 0.5
                ? System.Windows.Media.Color.FromRgb(246, 236, 212)   // cream
                : System.Windows.Media.Color.FromRgb(36, 20, 7);      // ink
        }
    }

    /// The station's frequency as shown: its own label or, absent one, the band's own formatting.
    public string DisplayFreq => string.IsNullOrWhiteSpace(Label) ? BandPlan.Format(Khz) : Label!;
    public string FullFreq => BandPlan.FormatFull(Khz);
    public string Initials
    {
        get
        {
            // Call is used unless it is blank, and only letters and digits count, so "K-9" gives
            // "K9". Anything shorter than two characters is padded with X: "Q" gives "QX" and
            // nothing gives "XX".
            string s = new string((string.IsNullOrWhiteSpace(Call) ? Name : Call).Where(char.IsLetterOrDigit).ToArray());
            return s.Length >= 2 ? s[..2].ToUpperInvariant() : s.ToUpperInvariant().PadRight(2, 'X');
        }
    }

    /// <summary>
    /// Color is reparsed on every read, and every derived color follows from it.
    /// </summary>
    public System.Windows.Media.Color AccentColor => ColorUtil.Parse(Color);

    /// The same accent, lifted just far enough to read on the instrument's near-black.
    /// Dark colors vanish against the screen at their published values.
    public System.Windows.Media.Color ScreenAccentColor =>
        ColorUtil.EnsureLegibleOnDark(AccentColor);

    /// Frozen brush of the legible color, for per-frame binding.
    public System.Windows.Media.Brush ScreenAccentBrush
    {
        // A new brush is built on every read. Freezing makes it immutable and usable from any
        // thread.
        get { var b = new System.Windows.Media.SolidColorBrush(ScreenAccentColor); b.Freeze(); return b; }
    }
}

public static class ColorUtil
{
    public static System.Windows.Media.Color Parse(string hex)
    {
        // Any string the converter rejects becomes Goldenrod instead of throwing. Named colors
        // parse as well as hex.
        try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
        catch { return System.Windows.Media.Colors.Goldenrod; }
    }

    /// WCAG-shaped relative luminance in [0,1], the cheap form suffices for screen color.
    public static double Luminance(System.Windows.Media.Color c)
        => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    /// The same hue, blended toward white until its luminance reaches [target].
    public static System.Windows.Media.Color EnsureLegibleOnDark(
        System.Windows.Media.Color c, double target = 0.34)
    {
        double lum = Luminance(c);
        if (lum >= target) return c;
        // Blending toward white by t lifts luminance to lum + (1 - lum)·t, so this t lands exactly
        // on target. Black gives t = 0.34 and (87, 87, 87).
        double t = Math.Clamp((target - lum) / Math.Max(1e-6, 1.0 - lum), 0, 1);
        byte R(int ch) => (byte)Math.Round(ch + (255 - ch) * t);
        return System.Windows.Media.Color.FromRgb(R(c.R), R(c.G), R(c.B));
    }

    public static System.Windows.Media.Color WithAlpha(System.Windows.Media.Color c, byte a)
        => System.Windows.Media.Color.FromArgb(a, c.R, c.G, c.B);

    /// The dark-screen legibility rule mirrored for light panels: a color brighter than
    /// [target] is darkened until a label drawn in it stays legible.
    public static System.Windows.Media.Color EnsureLegibleOnLight(
        System.Windows.Media.Color c, double target = 0.45)
    {
        double lum = Luminance(c);
        if (lum <= target) return c;
        // Scaling every channel by 1 - t scales luminance by target / lum. White gives t = 0.55
        // and (115, 115, 115).
        double t = Math.Clamp(1.0 - target / Math.Max(1e-6, lum), 0, 1);
        byte D(int ch) => (byte)Math.Round(ch * (1.0 - t));
        return System.Windows.Media.Color.FromRgb(D(c.R), D(c.G), D(c.B));
    }
}
