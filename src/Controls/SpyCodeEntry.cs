/*
 * Plays an animated GIF once, frame by frame, then fades in a password box placed over the spot
 * the animation leaves for it. Frames are decoded once into a static list that every instance
 * shares. A DispatcherTimer steps through them, using each frame's own delay. After the last
 * frame, the box becomes visible and takes focus. Enter raises CodeSubmitted with the trimmed
 * text, and Escape raises Cancelled. Callers drive the control with Begin to start or restart,
 * Reset when leaving, SetBusy around a connect, and ShowRejected when a code is refused.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Tuner.Controls;

public sealed class SpyCodeEntry : Border
{
    // The gif is 960×540 with all of the movement inside a letterbox crop and the keyhole
    // at a fixed spot. The control shows only the crop, and the password box sits exactly
    // where the gif's own hole is.
    private const double StageW = 960, StageH = 540;
    /// <summary>
    /// The stage is shifted up by CropTop inside a window CropH tall, so stage rows 64 to 504 of
    /// the 540 are the only ones shown.
    /// </summary>
    internal const double CropTop = 64, CropH = 440;
    private const double BoxLeft = 376.032, BoxTop = 268.974, BoxWidth = 213.984, BoxHeight = 50.058;

    private static readonly Brush RejectBorder = new SolidColorBrush(Color.FromRgb(0xC2, 0x48, 0x3A));

    private sealed record SpyFrame(BitmapSource Bitmap, Rect Rect, TimeSpan Delay);

    private static IReadOnlyList<SpyFrame>? _cache;
    /// <summary>
    /// Decoded on first access and then reused by all instances for the rest of the process.
    /// </summary>
    private static IReadOnlyList<SpyFrame> Frames => _cache ??= Decode();

    private static IReadOnlyList<SpyFrame> Decode()
    {
        // A missing resource throws instead of returning an empty frame list.
        using var stream = (Application.GetResourceStream(new Uri("pack://application:,,,/Assets/spy-secret-input.gif"))
            ?? throw new InvalidOperationException("spy-secret-input.gif missing from resources")).Stream;
        var decoder = new GifBitmapDecoder(stream,
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

        var frames = new List<SpyFrame>(decoder.Frames.Count);
        foreach (var frame in decoder.Frames)
        {
            var meta = (BitmapMetadata)frame.Metadata;
            // A GIF frame may cover only part of the canvas, so its offset and size come from the
            // frame's image descriptor and are used to place it on the stage.
            var rect = new Rect(
                Convert.ToInt32(meta.GetQuery("/imgdesc/Left")),
                Convert.ToInt32(meta.GetQuery("/imgdesc/Top")),
                Convert.ToInt32(meta.GetQuery("/imgdesc/Width")),
                Convert.ToInt32(meta.GetQuery("/imgdesc/Height")));
            // GIF delays count hundredths of a second, and anything below 2 is raised to 2. For
            // example, a delay of 0 becomes 20 ms, and a delay of 5 stays 50 ms.
            var delay = Math.Max(Convert.ToInt32(meta.GetQuery("/grctlext/Delay")), 2);
            // Frozen so the shared bitmaps are read-only and usable from any control instance.
            frame.Freeze();
            frames.Add(new SpyFrame(frame, rect, TimeSpan.FromMilliseconds(delay * 10)));
        }
        return frames;
    }

    public event EventHandler<string>? CodeSubmitted;
    public event EventHandler? Cancelled;

    private readonly Image _frame = new() { SnapsToDevicePixels = true };
    private readonly PasswordBox _box;
    private readonly TranslateTransform _boxShake;
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render);
    private readonly DispatcherTimer _rejectRestore;
    private readonly Brush _boxBorder;
    /// <summary>
    /// -1 means no frame is shown yet. Step increments it before indexing, so the first call shows
    /// frame 0.
    /// </summary>
    private int _index = -1;

    public SpyCodeEntry()
    {
        RenderOptions.SetBitmapScalingMode(_frame, BitmapScalingMode.HighQuality);

        _box = new PasswordBox
        {
            Width = BoxWidth,
            Height = BoxHeight,
            FontFamily = new FontFamily("Courier New"),
            FontWeight = FontWeights.Bold,
            FontSize = 30,
            // The typed text is ink-colored on the parchment plate.
            Foreground = new SolidColorBrush(Color.FromRgb(0x17, 0x17, 0x17)),
            CaretBrush = new SolidColorBrush(Color.FromRgb(0x17, 0x17, 0x17)),
            // Same plate as the gif's engraved panel, so the border reads as part of it.
            Background = new SolidColorBrush(Color.FromArgb(0xF7, 0xF6, 0xF6, 0xF3)),
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 8, 0),
            MaxLength = 64,
            Opacity = 0,
            IsHitTestVisible = false,
        };
        _boxShake = new TranslateTransform();
        _box.RenderTransform = _boxShake;
        _boxBorder = new SolidColorBrush(Color.FromArgb(0xB8, 0x67, 0x69, 0x67));
        _box.BorderBrush = _boxBorder;
        _box.KeyDown += OnBoxKey;

        var stage = new Canvas { Width = StageW, Height = StageH };
        Canvas.SetLeft(_box, BoxLeft);
        Canvas.SetTop(_box, BoxTop);
        stage.Children.Add(_frame);            // at 0,0 — the gif's own canvas
        stage.Children.Add(_box);

        // Window onto the crop: the surrounding black bars of the gif are cut away, and the
        // view scales the 440px band uniformly to fit the card interior.
        var window = new Canvas { Width = StageW, Height = CropH, ClipToBounds = true };
        // Moving the stage up by CropTop makes the top of the crop band line up with the top of
        // the clipping window.
        Canvas.SetTop(stage, -CropTop);
        window.Children.Add(stage);

        // Scales the 960×440 window uniformly, so the box keeps its exact place over the art at
        // any size.
        Child = new Viewbox { Child = window, Stretch = Stretch.Uniform };

        _timer.Tick += (_, _) => Step();
        // Returns the border to its normal brush 700 ms after a rejection, and runs only once per
        // start.
        _rejectRestore = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _rejectRestore.Tick += (_, _) =>
        {
            _rejectRestore.Stop();
            _box.BorderBrush = _boxBorder;
        };
    }

    /// <summary>Play the station's reveal exactly once, then leave the password plate.</summary>
    public void Begin()
    {
        // Clears any leftover rejection state before replaying. Step then shows frame 0 at once,
        // and the timer plays the rest, each frame after the previous one's delay.
        _rejectRestore.Stop();
        _box.BorderBrush = _boxBorder;
        HideBox();
        _box.IsEnabled = true;
        _index = -1;
        Step();
        _timer.Start();
    }

    /// <summary>Stop and clear: used when the card closes or leaves.</summary>
    public void Reset()
    {
        _timer.Stop();
        _rejectRestore.Stop();
        _index = -1;
        // Leaves the image blank, so a later Begin does not flash the last frame.
        _frame.Source = null;
        HideBox();
    }

    private void HideBox()
    {
        // Passing null removes running animations. Without this, an animated opacity or shake
        // offset would override the values set below.
        _box.BeginAnimation(OpacityProperty, null);
        _boxShake.BeginAnimation(TranslateTransform.XProperty, null);
        _boxShake.X = 0;
        _box.Clear();
        _box.Opacity = 0;
        _box.IsHitTestVisible = false;
    }

    /// <summary>Disable the input while a connect is in flight.</summary>
    public void SetBusy(bool busy) => _box.IsEnabled = !busy;

    /// <summary>The station answered but did not accept the code.</summary>
    public void ShowRejected()
    {
        _box.Clear();
        _box.BorderBrush = RejectBorder;
        // Stopping first restarts the 700 ms countdown, so rapid rejections keep the red border
        // until 700 ms after the last one.
        _rejectRestore.Stop();
        _rejectRestore.Start();

        var shake = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(280) };
        // The offsets swing left and right with shrinking amplitude and settle at 0 by 240 ms,
        // inside the 280 ms duration.
        foreach (var (x, ms) in new (double X, int Ms)[] { (-6, 40), (6, 90), (-4, 140), (4, 190), (0, 240) })
            shake.KeyFrames.Add(new LinearDoubleKeyFrame(x, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
        _boxShake.BeginAnimation(TranslateTransform.XProperty, shake);

        Keyboard.Focus(_box);
    }

    private void Step()
    {
        var frames = Frames;
        // Once every frame has been shown, the last frame stays on screen and the box is revealed.
        if (_index + 1 >= frames.Count)
        {
            _timer.Stop();
            Reveal();
            return;
        }
        var f = frames[++_index];
        _frame.Source = f.Bitmap;
        _frame.Width = f.Rect.Width;
        _frame.Height = f.Rect.Height;
        Canvas.SetLeft(_frame, f.Rect.X);
        Canvas.SetTop(_frame, f.Rect.Y);
        // The interval is set after the frame is shown, so the next tick comes after this frame's
        // own delay.
        _timer.Interval = f.Delay;
    }

    private void Reveal()
    {
        _box.IsHitTestVisible = true;
        // The box fades from 0 to 1 over 120 ms and stays clickable from the start of the fade.
        _box.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        Keyboard.Focus(_box);
    }

    private void OnBoxKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Input that is empty or only whitespace raises nothing, but Enter is still marked
            // handled.
            var code = _box.Password.Trim();
            if (code.Length > 0) CodeSubmitted?.Invoke(this, code);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
