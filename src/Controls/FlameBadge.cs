/*
 * Builds a small decorative badge from a blurred glow border layered under a rounded pill, which
 * holds a flame and a spaced caps label. The flame is either artwork from AssetLibrary or two
 * stacked paths that share one geometry. Either way it is driven by scale and rotate transforms
 * held in fields. Its clocks start on Loaded and are cleared on Unloaded. The static geometry and
 * brushes are frozen once and shared by every instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Tuner.Services;

namespace Tuner.Controls;

/// <summary>The "Hot frequency" badge: a pale-gold pill, an animated flame, the label in
/// the mono caps register, and a warm bloom behind it. Purely decorative; the accessible
/// name belongs to the line it sits in.</summary>
public sealed class FlameBadge : Grid
{
    /// <summary>
    /// These transforms are created once per badge and wired into the tree by BuildFlame, so
    /// StartClocks and StopClocks can animate them without finding the elements again. In the
    /// artwork branch, _coreScale and _coreShift are not attached to any element.
    /// </summary>
    private readonly ScaleTransform _flameScale = new(1, 1);
    private readonly RotateTransform _flameRotate = new();
    private readonly ScaleTransform _coreScale = new(1, 1);
    private readonly TranslateTransform _coreShift = new();
    /// <summary>
    /// _glow is added to the Grid first, so it renders beneath the pill and its blurred shadow
    /// spills past the pill's edges as the bloom.
    /// </summary>
    private readonly Border _glow;

    // Frozen once and shared across every badge.
    private static readonly Geometry FlameGeometry = Frozen(Geometry.Parse(
        "M 4,0 C 6.5,3 8,5.5 8,7.5 C 8,9.5 6.2,11 4,11 C 1.8,11 0,9.5 0,7.5 C 0,5.5 1.5,3 4,0 Z"));
    /// <summary>
    /// In this LinearGradientBrush constructor the last argument is an angle, and 90 degrees runs
    /// the gradient from top to bottom.
    /// </summary>
    private static readonly Brush PillBrush = Frozen(new LinearGradientBrush(
        Color.FromRgb(0xFF, 0xCF, 0x70), Color.FromRgb(0xE8, 0xA1, 0x3C), 90));
    /// <summary>
    /// The flame gradient runs vertically from tip to base through three stops.
    /// </summary>
    private static readonly Brush FlameBrush = Frozen(new LinearGradientBrush
    {
        StartPoint = new Point(0.5, 0),
        EndPoint = new Point(0.5, 1),
        GradientStops =
        {
            new GradientStop(Color.FromRgb(0xFF, 0xD1, 0x66), 0),
            new GradientStop(Color.FromRgb(0xFF, 0x7B, 0x2E), 0.55),
            new GradientStop(Color.FromRgb(0xD4, 0x3A, 0x24), 1),
        },
    });
    private static readonly Brush CoreBrush = Frozen(new LinearGradientBrush(
        Color.FromRgb(0xFF, 0xF3, 0xC4), Color.FromRgb(0xFF, 0xCF, 0x70), 90));

    /// <summary>
    /// Freezing makes the object read-only, so a single instance can be shared by all badges. The
    /// helper returns the same instance so it can be used inline in field initializers.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    public FlameBadge()
    {
        // Left alignment keeps the badge at its content width instead of stretching across the
        // parent.
        HorizontalAlignment = HorizontalAlignment.Left;

        _glow = new Border
        {
            CornerRadius = new CornerRadius(3),
            Background = PillBrush,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                ShadowDepth = 0,
                BlurRadius = 13,
                Color = Color.FromRgb(0xFF, 0x7B, 0x2E),
                Opacity = 0.8,
            },
        };
        Children.Add(_glow);

        var pill = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2, 8, 1),
            Background = AssetLibrary.Brush("hot-badge", Stretch.UniformToFill) ?? PillBrush,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(BuildFlame());
        row.Children.Add(new SpacedText
        {
            Text = "HOT FREQUENCY",
            FontFamily = (FontFamily)Application.Current.Resources["FontLabel"],
            FontWeight = FontWeights.SemiBold,
            FontSize = 8,
            Spacing = 0.18,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x12, 0x00)),
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        pill.Child = row;
        Children.Add(pill);

        // Each BeginAnimation call replaces any animation already on that property, so repeated
        // Loaded events do not stack clocks.
        Loaded += (_, _) => StartClocks();
        Unloaded += (_, _) => StopClocks();
    }

    private FrameworkElement BuildFlame()
    {
        FrameworkElement flame;
        // The `is { }` pattern matches any non-null result.
        if (AssetLibrary.Overlay("flame") is { } art)
        {
            // The artwork's own silhouette, scaled to the flame's 8x11 box.
            flame = new System.Windows.Controls.Image { Source = art, Width = 8, Height = 11, Stretch = Stretch.Uniform };
        }
        else
        {
            var grid = new Grid { Width = 8, Height = 11 };
            // The outer path fills the whole 8x11 box. The core path below reuses the same
            // geometry shrunk by its margins: 8-2-2 = 4 wide and 11-4.4-0.7 = 5.9 tall, near the
            // base.
            grid.Children.Add(new Path { Data = FlameGeometry, Fill = FlameBrush, Stretch = Stretch.Uniform });
            grid.Children.Add(new Path
            {
                Data = FlameGeometry,
                Fill = CoreBrush,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(2, 4.4, 2, 0.7),
                RenderTransformOrigin = new Point(0.5, 1),
                RenderTransform = new TransformGroup { Children = { _coreScale, _coreShift } },
            });
            flame = grid;
        }
        flame.VerticalAlignment = VerticalAlignment.Center;
        // The bottom-center origin pins the flame's base, so scaling stretches it upward and
        // rotation sways the tip.
        flame.RenderTransformOrigin = new Point(0.5, 1);
        flame.RenderTransform = new TransformGroup { Children = { _flameScale, _flameRotate } };
        return flame;
    }

    // The flicker, composed from several simple auto-reversing clocks.
    private static DoubleAnimation Flicker(double from, double to, double seconds) => new()
    {
        From = from,
        To = to,
        Duration = TimeSpan.FromSeconds(seconds),
        AutoReverse = true,
        RepeatBehavior = RepeatBehavior.Forever,
    };

    private void StartClocks()
    {
        // Over each 0.45 s half-cycle the flame grows to 1.18 tall, narrows to 0.90 wide and sways
        // from -3 to 3 degrees. AutoReverse makes each full cycle 0.9 s.
        _flameScale.BeginAnimation(ScaleTransform.ScaleYProperty, Flicker(1, 1.18, 0.45));
        _flameScale.BeginAnimation(ScaleTransform.ScaleXProperty, Flicker(1, 0.90, 0.45));
        _flameRotate.BeginAnimation(RotateTransform.AngleProperty, Flicker(-3, 3, 0.45));
        // The bright core reacts a step faster.
        _coreScale.BeginAnimation(ScaleTransform.ScaleYProperty, Flicker(0.92, 1.15, 0.32));
        // Y grows downward, so going from 1 to -1 lifts the core by 2 DIPs.
        _coreShift.BeginAnimation(TranslateTransform.YProperty, Flicker(1, -1, 0.32));
        // Fading the border's opacity also fades its drop shadow, so the bloom pulses between 0.55
        // and 1.
        _glow.BeginAnimation(OpacityProperty, Flicker(0.55, 1, 1.1));
    }

    private void StopClocks()
    {
        // Passing null removes each animation, which returns every property to its base value:
        // scale 1, angle 0, shift 0 and opacity 1.
        _flameScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _flameScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _flameRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        _coreScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _coreShift.BeginAnimation(TranslateTransform.YProperty, null);
        _glow.BeginAnimation(OpacityProperty, null);
    }
}
