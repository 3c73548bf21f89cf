using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tuner.Services;

/// <summary>
/// Resolves skin artwork by base name (e.g. <c>"skin-on"</c> → <c>Assets/Skin/skin-on@2x.png</c>).
/// AppX/Store packaging can rewrite paths and image extensions, so we probe a small set of candidate
/// file names in order before giving up. The old SkinOff assets carry an accidental second
/// <c>.png</c> (PNG exports), so <c>.png.png</c> is probed too.
/// </summary>
public static class AssetLibrary
{
    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "Assets", "Skin");

    /// <summary>
    /// Misses are cached as null too, so a missing asset is probed on disk only once per process;
    /// nothing clears this cache, so files added later are not picked up.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage?> Cache = new();

    /// <summary>Decoded (and frozen) bitmap for <paramref name="name"/>, or null when absent.</summary>
    public static BitmapImage? Bitmap(string name)
    {
        if (Cache.TryGetValue(name, out var cached))
        {
            return cached;
        }

        BitmapImage? result = null;
        // Probe order matters: the @2x file wins over the plain one, and the doubled-extension
        // names are tried only after both.
        foreach (var candidate in new[] { name + "@2x.png", name + ".png", name + "@2x.png.png", name + ".png.png" })
        {
            var path = Path.Combine(Root, candidate);
            if (!File.Exists(path))
            {
                continue;
            }
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not held open and
                // decode errors surface inside this try.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(path, UriKind.Absolute);
                img.EndInit();
                // Frozen so the one cached bitmap can be shared by every brush and used from any
                // thread.
                img.Freeze();
                result = img;
            }
            catch
            {
                continue; // a damaged candidate must not block the next one
            }
            // Reached only after a successful load, so the first decodable candidate wins.
            break;
        }

        Cache[name] = result;
        return result;
    }

    /// <summary>True when artwork exists for <paramref name="name"/>.</summary>
    public static bool Has(string name) => Bitmap(name) is not null;

    private static readonly Dictionary<string, bool> OverlayVerdicts = new();

    /// <summary>
    /// Artwork exactly as authored for code-drawn chrome (Qt blocks, LCD bars, amber text): the
    /// intact bitmap with transparency, or null when the source is a <b>composited replacement</b>
    /// -- a decorated icon whose own sockets were overwritten with flat fill (a 20px round key badge,
    /// a 24px dial-up chip), which would otherwise cover the code-drawn chrome with an inset slab.
    /// The classification samples the source downscaled to 128px so a few isolated stray pixels in
    /// a large upstream asset cannot masquerade as intent (the verdict itself is unaffected: it asks
    /// whether transparency <i>exists</i>, not how much).
    /// </summary>
    public static BitmapImage? Overlay(string name)
    {
        var source = Bitmap(name);
        if (source is null)
        {
            return null;
        }
        if (!OverlayVerdicts.TryGetValue(name, out var has))
        {
            try
            {
                has = HasTransparency(source);
            }
            catch
            {
                has = false; // an undecodable probe must not crash the draw path
            }
            // The verdict is cached per name, including false after a failed probe, so the pixel
            // scan runs at most once.
            OverlayVerdicts[name] = has;
        }
        return has ? source : null;
    }

    private static bool HasTransparency(BitmapSource bmp)
    {
        BitmapSource probe = bmp;
        // Example: a 512x256 source scales by 0.25 and 0.5 to 128x128; each factor is capped at
        // 1.0, so a side under 128 is never enlarged.
        if (bmp.PixelWidth > 128 || bmp.PixelHeight > 128)
        {
            probe = new TransformedBitmap(bmp, new ScaleTransform(Math.Min(1.0, 128.0 / bmp.PixelWidth), Math.Min(1.0, 128.0 / bmp.PixelHeight)));
        }
        // Bgra32 puts alpha at every fourth byte, offset 3, whatever the source format was.
        var converted = new FormatConvertedBitmap(probe, PixelFormats.Bgra32, null, 0);
        var w = converted.PixelWidth;
        var h = converted.PixelHeight;
        var pixels = new byte[w * h * 4];
        converted.CopyPixels(pixels, w * 4, 0);
        for (var i = 3; i < pixels.Length; i += 4)
        {
            // Alpha of 250 to 255 still counts as opaque, so near-opaque edge noise does not
            // register as transparency.
            if (pixels[i] < 250)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>A frozen <see cref="ImageBrush"/> for <paramref name="name"/>, or null when absent.</summary>
    public static ImageBrush? Brush(string name, Stretch stretch = Stretch.Fill)
    {
        var bmp = Bitmap(name);
        if (bmp is null)
        {
            return null;
        }
        var brush = new ImageBrush(bmp) { Stretch = stretch };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Replaces the brush resources the XAML chrome binds, when artwork exists. Missing artwork keeps
    /// the built-in code-drawn face:
    /// <list type="bullet">
    /// <item>the wood cabinet fills the area (UniformToFill) anchored to the TOP, so any overflow is
    /// cropped at the bottom;</item>
    /// <item>keys, dark buttons and the dial face fill their area (UniformToFill), centered.</item>
    /// </list>
    /// </summary>
    public static void ApplySkin(ResourceDictionary resources)
    {
        Swap(resources, "CabinetFaceBrush", "cabinet-wood", Stretch.UniformToFill, AlignmentY.Top);
        Swap(resources, "CreamFaceBrush", "cream-key", Stretch.UniformToFill);
        Swap(resources, "CreamPressedBrush", "cream-key-pressed", Stretch.UniformToFill);
        Swap(resources, "DarkButtonFaceBrush", "dark-button", Stretch.UniformToFill);
        Swap(resources, "DialFaceBrush", "dial-face", Stretch.UniformToFill);
    }

    private static void Swap(ResourceDictionary resources, string key, string asset, Stretch stretch, AlignmentY alignY = AlignmentY.Center)
    {
        var bmp = Bitmap(asset);
        if (bmp is null)
        {
            return;
        }
        var brush = new ImageBrush(bmp) { Stretch = stretch, AlignmentY = alignY };
        brush.Freeze();
        // Only reached when artwork exists; otherwise the resource already in the dictionary stays
        // untouched.
        resources[key] = brush;
    }
}
