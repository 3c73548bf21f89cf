using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tuner.Controls;

/// <summary>The station's own logo, at its own proportions — a circle if the
/// logo is a circle, a wide rectangle if it is wide. Until the art is cached, and for the
/// few stations without one, it shows the station's colors and initials instead.</summary>
public sealed class StationLogo : Control
{
    /// <summary>
    /// A station change re-renders and also starts loading that station's logo.
    /// </summary>
    public static readonly DependencyProperty StationProperty =
        DependencyProperty.Register(nameof(Station), typeof(Models.Station), typeof(StationLogo),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnStationChanged));

    /// <summary>
    /// Radius is the corner radius of the rounded clip.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(nameof(Radius), typeof(double), typeof(StationLogo),
            new FrameworkPropertyMetadata(7.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    private ImageSource? _art;
    private string? _artUrl;

    public StationLogo()
    {
        Focusable = false;
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    public Models.Station? Station
    {
        get => (Models.Station?)GetValue(StationProperty);
        set => SetValue(StationProperty, value);
    }

    public double Radius
    {
        get => (double)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    private static void OnStationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((StationLogo)d).BeginLoadArt();

    private async void BeginLoadArt()
    {
        var url = Station?.LogoUrl;
        // When the URL is unchanged (including null to null), the current art is kept and nothing
        // reloads.
        if (url == _artUrl) return;
        _artUrl = url;
        // The old art is dropped first, so the previous station's logo never shows over the new
        // station's colors while loading.
        _art = null;
        InvalidateMeasure();
        InvalidateVisual();
        if (string.IsNullOrEmpty(url)) return;

        var image = await Services.StationLogoCache.GetAsync(url);
        // A load that finishes after another station was set is thrown away.
        if (_artUrl != url) return;   // the station changed while the art was loading
        _art = image;
        InvalidateMeasure();
        InvalidateVisual();
    }

    // Width follows the art: the logo sits in the cell at its natural proportions, and the
    // centered layout keeps it centered whatever the cell can spare.
    private const double MinAspect = 0.62, MaxAspect = 2.2;

    protected override Size MeasureOverride(Size constraint)
    {
        // An explicit Height wins. With no Height and an infinite height constraint, the control
        // measures to zero.
        var h = !double.IsNaN(Height) ? Height
            : double.IsInfinity(constraint.Height) ? 0 : constraint.Height;
        if (h <= 0) return new Size(0, 0);
        var art = _art;
        var aspect = art is not null && art.Height > 0 ? art.Width / art.Height : 1.0;
        // Width is height × aspect, clamped to 0.62–2.2. At h = 40, a 4:1 logo gets 88 wide, and
        // no art gets a 40 square.
        return new Size(h * Math.Clamp(aspect, MinAspect, MaxAspect), h);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        var station = Station;
        if (station == null) return;

        var rect = new Rect(0, 0, w, h);
        var clip = new RectangleGeometry(rect, Radius, Radius);
        // Pushed once here and popped once at the end, so everything drawn is rounded.
        dc.PushClip(clip);

        var bg = new SolidColorBrush(station.AccentColor);
        bg.Freeze();
        dc.DrawRectangle(bg, null, rect);

        if (_art is { } art)
        {
            // Fit scaling keeps the whole logo visible. Any uncovered area shows the accent color.
            var scale = Math.Min(w / art.Width, h / art.Height);
            var artW = art.Width * scale;
            var artH = art.Height * scale;
            dc.DrawImage(art, new Rect((w - artW) / 2, (h - artH) / 2, artW, artH));
        }
        else
        {
            // No artwork: a small wordmark of the station's initials.
            var fg = new SolidColorBrush(station.OnBrandColor);
            fg.Freeze();
            var typeface = new Typeface((FontFamily)FindResource("FontLabel"),
                FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            var text = new FormattedText(station.Initials,
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, Math.Max(8, h * 0.38), fg, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point((w - text.Width) / 2, (h - text.Height) / 2));
        }

        dc.Pop();
    }
}
