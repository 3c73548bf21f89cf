using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tuner.Controls;

/// <summary>
/// Draws text with a fixed advance added after each character (letter
/// tracking).  The extra advance is Spacing multiplied by the font size.
/// </summary>
public sealed class SpacedText : Control
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SpacedText),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure
                                            | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(SpacedText),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure
                                            | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Optional brush for a relief shadow drawn beneath the main run.  When set
    /// and ReliefDepth is positive, tracked copies of the text are drawn with
    /// this brush at vertical offsets from ReliefDepth down in half-unit steps,
    /// before the main run is drawn on top.  Null draws only the main run.
    /// </summary>
    public static readonly DependencyProperty ReliefShadowProperty =
        DependencyProperty.Register(nameof(ReliefShadow), typeof(Brush), typeof(SpacedText),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ReliefDepthProperty =
        DependencyProperty.Register(nameof(ReliefDepth), typeof(double), typeof(SpacedText),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public SpacedText()
    {
        Focusable = false;
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public Brush? ReliefShadow { get => (Brush?)GetValue(ReliefShadowProperty); set => SetValue(ReliefShadowProperty, value); }
    public double ReliefDepth { get => (double)GetValue(ReliefDepthProperty); set => SetValue(ReliefDepthProperty, value); }

    private Typeface Face => new(FontFamily, FontStyle, FontWeight, FontStretch);
    private double Dpi => VisualTreeHelper.GetDpi(this).PixelsPerDip;

    // Total advance: every character's measured width plus a tracking gap
    // between characters (no gap after the last one).  Height is the tallest
    // glyph; empty text takes the height of a single digit.
    private (double W, double H) Measure()
    {
        var s = Text ?? "";

        var mode = TextOptions.GetTextFormattingMode(this);
        var face = Face;
        var dpi = Dpi;
        if (s.Length == 0)
        {
            var empty = new FormattedText("0", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                face, FontSize, Brushes.Black, null, mode, dpi);
            // Empty text keeps a line's height, so layout does not collapse when Text is cleared.
            return (0, empty.Height);
        }

        double extra = Spacing * FontSize;
        double w = 0, h = 0;
        foreach (var c in s)
        {
            var ft = new FormattedText(c.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                face, FontSize, Brushes.Black, null, mode, dpi);
            // Each character adds its width plus one gap, and the last gap is removed below. With
            // three characters 10 wide, Spacing 0.1 and FontSize 20, the gap is 2 and the width is
            // 36 − 2 = 34.
            w += ft.WidthIncludingTrailingWhitespace + extra;
            h = Math.Max(h, ft.Height);
        }
        // The clamp keeps a negative Spacing from giving a negative width.
        return (Math.Max(0, w - extra), h);
    }

    // One run of tracked glyphs, each character placed at a rounded x position.
    private void DrawRun(DrawingContext dc, Brush brush, double dy)
    {
        var s = Text ?? "";
        if (s.Length == 0) return;

        double extra = Spacing * FontSize;
        double x = 0;
        var mode = TextOptions.GetTextFormattingMode(this);
        var face = Face;
        var dpi = Dpi;
        foreach (var c in s)
        {
            // This must format each character exactly as Measure does, or drawn positions drift
            // from the measured width.
            var ft = new FormattedText(c.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                face, FontSize, brush, null, mode, dpi);
            // Only the drawn position is rounded. The running x stays unrounded, so rounding error
            // does not build up across characters.
            dc.DrawText(ft, new Point(Math.Round(x), dy));
            x += ft.WidthIncludingTrailingWhitespace + extra;
        }
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var (w, h) = Measure();
        // The constraint is ignored, so the desired size is always the full spaced text.
        return new Size(w, h);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Shadow copies are drawn first so the main run covers them. Offsets step down by 0.5
        // while above 0.01, so a ReliefDepth of 1.5 draws at 1.5, 1.0 and 0.5, and a depth of 0.3
        // draws once at 0.3.
        if (ReliefShadow is { } relief && ReliefDepth > 0)
            for (double dy = ReliefDepth; dy > 0.01; dy -= 0.5)
                DrawRun(dc, relief, dy);

        DrawRun(dc, Foreground ?? Brushes.Black, 0);
    }
}
