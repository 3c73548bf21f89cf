using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Tuner.Controls;

/// <summary>
/// The now-playing line rolling past — two
/// copies of the text abutting and drifting left across a clipped, edge-faded band, so
/// the join is invisible the instant the motion animation wraps. Scroll = false freezes
/// the first copy in place while the fade stays. This is a Control with its own visuals
/// rather than a ScrollViewer because the gap between the two copies must be exact and
/// identical on both sides.
/// </summary>
public sealed class Marquee : Control
{
    // A PropertyChangedCallback rebuilds the texts; binding works like any other
    // dependency property.
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Marquee),
            new PropertyMetadata("", (d, _) => ((Marquee)d).Rebuild()));

    /// <summary>Empty space between the two copies' ends, in DIPs.</summary>
    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(Marquee),
            new PropertyMetadata(48.0, (d, _) => ((Marquee)d).Rebuild()));

    /// <summary>
    /// A change to Scroll only restarts the motion, because the texts stay the same.
    /// </summary>
    public static readonly DependencyProperty ScrollProperty =
        DependencyProperty.Register(nameof(Scroll), typeof(bool), typeof(Marquee),
            new PropertyMetadata(true, (d, _) => ((Marquee)d).Restart()));

    private StackPanel? _track;
    private TextBlock? _a;
    private TextBlock? _b;
    private TranslateTransform? _xform;
    private bool _restartQueued;

    public Marquee()
    {
        // While scrolling, the track is wider than the band, so it must be clipped to the
        // control's bounds.
        ClipToBounds = true;
        Focusable = false;     // decorative — it never enters Tab order
        IsHitTestVisible = false;

        Loaded += (_, _) => Rebuild();

        // ActualWidth is known inside SizeChanged, and the motion math needs it.
        SizeChanged += (_, _) =>
        {
            // The fade's end points are absolute DIPs, so it has to be rebuilt for every new
            // width.
            ApplyEdgeFade();
            Restart();
        };
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public bool Scroll
    {
        get => (bool)GetValue(ScrollProperty);
        set => SetValue(ScrollProperty, value);
    }

    // A styled (templated) Marquee gets its texts rebuilt once the template is applied.
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Rebuild();
    }

    private void Rebuild()
    {
        // The track is built only once, and later calls just refresh the text. It joins both the
        // visual and logical trees so it renders as this control's single child.
        if (_track is null)
        {
            _xform = new TranslateTransform();
            _a = MakeText();
            _b = MakeText();
            _track = new StackPanel { Orientation = Orientation.Horizontal, RenderTransform = _xform };
            _track.Children.Add(_a);
            _track.Children.Add(_b);
            AddVisualChild(_track);
            AddLogicalChild(_track);
            ApplyEdgeFade();
        }
        if (_a is not null)
        {
            _a.Text = Text;
        }
        if (_b is not null)
        {
            _b.Text = Text;
        }
        InvalidateMeasure();
        Restart();
    }

    private TextBlock MakeText() => new()
    {
        // A monospaced typeface for the readout.
        FontFamily = new FontFamily("Courier New"),
        FontSize = FontSize,
        Foreground = Foreground,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, Gap, 0),
        TextWrapping = TextWrapping.NoWrap,   // each copy measures one line
    };

    /// The band's own fade: transparent at both ends, opaque over the middle
    /// 85% of the width.
    private void ApplyEdgeFade()
    {
        // The absolute gradient needs a real width, and SizeChanged calls this again once there is
        // one. At 400 DIPs each end fades over 30 DIPs.
        if (ActualWidth <= 0)
        {
            return;
        }
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(ActualWidth, 0),
            GradientStops =
            {
                new GradientStop(Colors.Transparent, 0.0),
                new GradientStop(Colors.Black, 0.075),
                new GradientStop(Colors.Black, 0.925),
                new GradientStop(Colors.Transparent, 1.0),
            },
        };
        brush.Freeze();
        OpacityMask = brush;
    }

    private void Restart()
    {
        if (_xform is null || _a is null)
        {
            return;
        }
        // Mirror the control's font size, brush and gap down to BOTH copies.
        _a.FontSize = FontSize; _b!.FontSize = FontSize;
        _a.Foreground = Foreground; _b!.Foreground = Foreground;
        _a.Margin = _b!.Margin = new Thickness(0, 0, Gap, 0);
        // Clear any running clock first, so every return below leaves the track at its base X.
        _xform.BeginAnimation(TranslateTransform.XProperty, null);
        if (string.IsNullOrEmpty(Text))
        {
            return;
        }
        if (ActualWidth <= 0)
        {
            // Not laid out yet. SizeChanged fires once there IS a width — but a pane
            // that is already open never resizes, so queue one dispatcher pass before
            // giving up. The guard keeps a burst of Restart calls to exactly one pass.
            if (!_restartQueued)
            {
                _restartQueued = true;
                // Loaded priority runs after the pending layout work, so ActualWidth should be
                // known by the time this pass runs.
                // The guard stays up through that one pass, so a width still at zero gives up
                // there and waits for SizeChanged instead of queuing again.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    Restart();
                    _restartQueued = false;
                });
            }
            return;
        }
        // Infinite space gives A's natural one-line width, and that width includes its trailing
        // Gap. Moving the track by exactly that width puts B where A started, so the wrap back to
        // 0 is seamless. For example, 200 DIPs of text with a 48 DIP gap gives w = 248.
        _a.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var w = _a.DesiredSize.Width;   // A includes its trailing Gap margin
        if (w <= 0)
        {
            return;
        }
        if (!Scroll)
        {
            // Held still, the first copy sits at the left edge.
            _xform.X = 0;
            if (_b is not null)
            {
                _b.Visibility = Visibility.Hidden; // B is not drawn but keeps its place
            }
            return;
        }
        if (_b is not null)
        {
            _b.Visibility = Visibility.Visible;
        }
        // Text of up to 28 characters gets 9 s per loop, and 40 characters get 12.8 s. Speed in
        // DIPs per second therefore varies with w.
        var seconds = Math.Max(9.0, 0.32 * Text.Length);   // at least 9s per loop, longer for long text
        var anim = new DoubleAnimation
        {
            From = 0,
            To = -w,
            Duration = TimeSpan.FromSeconds(seconds),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        _xform.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    // ---- manual visual host: one StackPanel holding both copies, one
    // RenderTransform driving the shared X. ----

    protected override int VisualChildrenCount => _track is null ? 0 : 1;

    protected override Visual GetVisualChild(int index) =>
        _track ?? throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>
    /// The track is measured with unbounded width so the text never wraps. The control takes the
    /// offered width when there is one, and the track's width otherwise.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        if (_track is null)
        {
            return new Size(0, 0);
        }
        _track.Measure(new Size(double.PositiveInfinity, constraint.Height));
        var height = double.IsInfinity(constraint.Height) ? _track.DesiredSize.Height : constraint.Height;
        return new Size(
            double.IsInfinity(constraint.Width) ? _track.DesiredSize.Width : constraint.Width,
            height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The track is arranged at its full width, which can exceed the control's own width.
        // ClipToBounds hides the overflow.
        _track?.Arrange(new Rect(0, 0, _track.DesiredSize.Width, finalSize.Height));
        return finalSize;
    }
}
