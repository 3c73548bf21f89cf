using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tuner.Services;

namespace Tuner.Controls
{
    /// <summary>
    /// A vertical scroll wheel, rendered as a textured cylinder that rolls with
    /// <see cref="Value"/>.
    ///
    /// Two skins, chosen by what is available:
    ///
    ///  • Bitmap skin — when the "wheel-tile" bitmap loads: the ridge tile is
    ///    projected onto the cylinder in thin slabs and scrolled by
    ///    Value · ScrollScale, with the "wheel-shade" overlay (or the built-in
    ///    side and cylinder shades) drawn over it.
    ///
    ///  • Procedural skin — otherwise: a horizontal gradient for the barrel,
    ///    ridges advancing by Value · ScrollScale pixels, and the cylinder shade.
    /// </summary>
    public sealed class ClickWheel : Control
    {
        private Point? _dragOrigin;
        private double _accum;

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(ClickWheel),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PixelsPerUnitProperty =
            DependencyProperty.Register(nameof(PixelsPerUnit), typeof(double), typeof(ClickWheel),
                new PropertyMetadata(4.0));

        public static readonly DependencyProperty ScrollScaleProperty =
            DependencyProperty.Register(nameof(ScrollScale), typeof(double), typeof(ClickWheel),
                new FrameworkPropertyMetadata(2.4, FrameworkPropertyMetadataOptions.AffectsRender));

        private const double Radius = 10.0;   // corner radius of the strip in DIPs
        private const double Pitch = 11.0;    // ridge pitch
        private const double ProjectedSlab = 3.0;

        /// <summary>
        /// The static brushes are frozen so that every instance can share them.
        /// </summary>
        private static readonly LinearGradientBrush BarrelBrush = Frozen(new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(0x5A, 0x3A, 0x18), 0.0),
                new GradientStop(Color.FromRgb(0xD8, 0xB8, 0x78), 0.5),
                new GradientStop(Color.FromRgb(0x5A, 0x3A, 0x18), 1.0),
            },
        });
        private static readonly SolidColorBrush RidgeDark = Frozen(
            new SolidColorBrush(Color.FromArgb(0x99, 0x28, 0x16, 0x06)));
        private static readonly SolidColorBrush RidgeLight = Frozen(
            new SolidColorBrush(Color.FromArgb(0x4D, 0xFF, 0xE6, 0xB4)));
        private static readonly LinearGradientBrush CylinderShade = Frozen(new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0xF0, 0x0D, 0x06, 0x01), 0.0),
                new GradientStop(Color.FromArgb(0x8C, 0x0D, 0x06, 0x01), 0.07),
                new GradientStop(Color.FromArgb(0x00, 0x0D, 0x06, 0x01), 0.28),
                new GradientStop(Color.FromArgb(0x38, 0xFF, 0xE6, 0xB4), 0.36),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xE6, 0xB4), 0.46),
                new GradientStop(Color.FromArgb(0x00, 0x0D, 0x06, 0x01), 0.7),
                new GradientStop(Color.FromArgb(0x8C, 0x0D, 0x06, 0x01), 0.9),
                new GradientStop(Color.FromArgb(0xF0, 0x0D, 0x06, 0x01), 1.0),
            },
        });
        private static readonly Pen BorderPen = Frozen(
            new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x2E, 0x17, 0x07))), 2.0));
        private static readonly LinearGradientBrush SideShade = Frozen(new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0xA6, 0x14, 0x0A, 0x02), 0.0),
                new GradientStop(Color.FromArgb(0x00, 0x14, 0x0A, 0x02), 0.22),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xF2, 0xD0), 0.4),
                new GradientStop(Color.FromArgb(0x78, 0xFF, 0xF2, 0xD0), 0.5),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xF2, 0xD0), 0.6),
                new GradientStop(Color.FromArgb(0x00, 0x14, 0x0A, 0x02), 0.78),
                new GradientStop(Color.FromArgb(0xA6, 0x14, 0x0A, 0x02), 1.0),
            },
        });

        public ClickWheel()
        {
            Width = 46;
            MinHeight = 180;
            Cursor = Cursors.SizeNS;
            Focusable = false;
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double PixelsPerUnit { get => (double)GetValue(PixelsPerUnitProperty); set => SetValue(PixelsPerUnitProperty, value); }
        public double ScrollScale { get => (double)GetValue(ScrollScaleProperty); set => SetValue(ScrollScaleProperty, value); }

        /// <summary>Raised with the number of steps of drag travel, or +1/-1 per wheel click.</summary>
        public event EventHandler<int>? Delta;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _dragOrigin = e.GetPosition(this);
            // This drops any sub-step remainder left from the previous drag.
            _accum = 0;
            // With capture held, moves keep arriving after the pointer leaves the strip.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Moves without a press, or after capture was lost, are ignored.
            if (_dragOrigin is not { } origin || !IsMouseCaptured)
            {
                return;
            }
            Point p = e.GetPosition(this);
            // Screen Y grows downward, so dragging up yields positive steps.
            _accum += origin.Y - p.Y;
            // The origin advances every move, so each move adds only its own travel.
            _dragOrigin = p;
            // The cast truncates toward zero, so the leftover keeps the sign of the travel. With 4
            // px per unit, 9 px gives 2 steps and 1 px left, and -9 px gives -2 steps and -1 px
            // left.
            int steps = (int)(_accum / PixelsPerUnit);
            if (steps != 0)
            {
                _accum -= steps * PixelsPerUnit;
                Delta?.Invoke(this, steps);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _dragOrigin = null;
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            Delta?.Invoke(this, e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }

        private static T Frozen<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        /// <summary>
        /// A null skin selects the procedural rendering.
        /// </summary>
        private readonly BitmapSkin? _skin = BitmapSkin.TryLoad();

        /// <summary>
        /// The bitmap ridge tile with its height/width ratio, and the optional
        /// shade overlay drawn over it.
        /// </summary>
        private sealed record BitmapSkin(ImageBrush Tile, double TileAspect, ImageBrush? Shade)
        {
            public static BitmapSkin? TryLoad()
            {
                BitmapImage? tile = AssetLibrary.Bitmap("wheel-tile");
                if (tile is null)
                {
                    return null;
                }
                ImageBrush brush = new(tile) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
                // Math.Max guards against a zero pixel width.
                double aspect = tile.PixelHeight / (double)Math.Max(1, tile.PixelWidth);
                ImageBrush? shade = null;
                BitmapImage? plate = AssetLibrary.Overlay("wheel-shade");
                if (plate is not null)
                {
                    shade = new ImageBrush(plate) { Stretch = Stretch.Fill };
                    shade.Freeze();
                }
                return new BitmapSkin(brush, aspect, shade);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // Rendering can happen before layout, when the size is still zero.
            if (w <= 0 || h <= 0)
            {
                return;
            }
            var bounds = new Rect(0, 0, w, h);
            double r = h / 2; // cylinder radius = strip half-height
            double travel = Value * ScrollScale; // texture scroll, px (body rotation ≈ this/r)
            // The clip rounds the fill. It is popped before the border so that the pen stroke
            // isn't cut.
            dc.PushClip(new RectangleGeometry(bounds, Radius, Radius));

            if (_skin is { } skin)
            {
                // The tile is projected onto the cylinder slab by slab, then
                // the shading goes over it.
                DrawProjectedTile(dc, skin, w, h, r, travel);
                if (skin.Shade is { } plate)
                {
                    dc.DrawRectangle(plate, null, bounds);
                }
                else
                {
                    dc.DrawRectangle(SideShade, null, bounds);
                    dc.DrawRectangle(CylinderShade, null, bounds);
                }
            }
            else
            {
                // Procedural: barrel horizontal shading first, then ridges
                // on the visible half (skipped near the edges, height ∝ cos θ),
                // then the cylinder shading.
                dc.DrawRectangle(BarrelBrush, null, bounds);
                double arcToSilhouette = r * Math.PI / 2;
                // The arc to the silhouette is a quarter circumference. The
                // first y is chosen so that y + travel is a multiple of Pitch, which makes the
                // ridges scroll with Value. With r = 90 and travel = 0, the loop starts at y =
                // -132 and ends at 132.
                for (double y = Math.Ceiling((travel - arcToSilhouette) / Pitch) * Pitch - travel; y <= arcToSilhouette; y += Pitch)
                {
                    double th = y / r;
                    double c = Math.Cos(th);
                    // cos < 0.1 means more than about 84° from the front. Ridges there would be
                    // sub-pixel, and the shade darkens that band anyway.
                    if (c < 0.1)
                    {
                        continue;
                    }
                    // This maps the surface angle to a screen row, with θ = 0 at the vertical
                    // middle.
                    double v = r + r * Math.Sin(th);
                    dc.DrawRectangle(RidgeDark, null, new Rect(0, v, w, Math.Max(0.6, 2.0 * c)));
                    dc.DrawRectangle(RidgeLight, null, new Rect(0, v + 3.0 * c, w, Math.Max(0.4, c)));
                }
                dc.DrawRectangle(CylinderShade, null, bounds);
            }

            dc.Pop();
            dc.DrawRoundedRectangle(null, BorderPen, new Rect(1, 1, Math.Max(0, w - 2), Math.Max(0, h - 2)), Radius, Radius);
        }

        private static void DrawProjectedTile(DrawingContext dc, BitmapSkin skin, double w, double h, double r, double travel)
        {
            // The tile is scaled to the strip width, keeping its aspect. The floor of 8 keeps
            // Mod's divisor nonzero when the width or aspect is tiny.
            double tileH = Math.Max(8, w * skin.TileAspect);
            for (double top = 0; top < h; top += ProjectedSlab)
            {
                double bottom = Math.Min(h, top + ProjectedSlab);
                double ctr = (top + bottom) / 2;
                // u = (y − r)/r is the sine of the surface angle at the slab centre
                double u = Math.Clamp((ctr - r) / r, -1, 1);
                double cos = Math.Sqrt(Math.Max(0, 1 - u * u));
                // Slabs near the top and bottom silhouette are left undrawn, matching the
                // procedural ridge cut-off.
                if (cos < 0.1)
                {
                    continue;
                }
                // Arc length r·asin(u) from the centre line plus travel gives the surface position
                // under the slab centre. It is wrapped into one tile period and foreshortened by
                // cos. For example, r = 90, u = 0.5, travel = 0 and tileH = 46 give a seam of
                // Mod(47.1, 46) · 0.866 ≈ 0.95. The viewport is shifted so that the tile phase
                // lines up at ctr.
                double seam = Mod(r * Math.Asin(u) + travel, tileH) * cos;
                var viewport = new Rect(0, ctr - seam, w, tileH * cos);
                // Each slab needs its own viewport, so the shared brush is cloned rather than
                // mutated.
                ImageBrush tile = skin.Tile.Clone();
                tile.Viewport = viewport;
                tile.Freeze();
                var slab = new Rect(0, top, w, bottom - top);
                dc.PushClip(new RectangleGeometry(slab));
                dc.DrawRectangle(tile, null, slab);
                dc.Pop();
            }
        }

        /// <summary>
        /// Floored modulo keeps the result in [0, m) for negative a, where C#'s % would keep the
        /// sign. Mod(-3, 11) = 8. m must be nonzero.
        /// </summary>
        private static double Mod(double a, double m) => a - m * Math.Floor(a / m);
    }
}
