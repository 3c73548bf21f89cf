/*
 * Draws a small round indicator lamp whose color and brightness follow two boolean dependency
 * properties. Lamp() reduces the pair to one color and brightness, and both OnRender and
 * UpdateGlow read it, so the painted layers and the outer halo agree. A property change triggers a
 * repaint through AffectsRender and rebuilds the halo through the change callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Tuner.Controls;

/// <summary>
/// A skeuomorphic twin of the magic-eye valve (6U5 / 6E5).
/// OnAir = lit green | Tuned = settled but idle (red) |
/// neither = dark (no signal). Glow color encodes the state.
/// </summary>
public sealed class MagicEye : Control {
  private static readonly Color OnAirColor = Color.FromRgb( 0x3A, 0xFF, 0x6A );
  private static readonly Color OffAirColor = Color.FromRgb( 0xFF, 0x5A, 0x5F );
  private static readonly Color DeadColor = Color.FromRgb( 0x30, 0x40, 0x30 );

  /// <summary>
  /// Fixed 26 by 26 size; not focusable, so keyboard focus passes it by.
  /// </summary>
  public MagicEye() {
    Width = 26;
    Height = 26;
    Focusable = false;
  }

  public bool OnAir {
    get => (bool) GetValue( OnAirProperty );
    set => SetValue( OnAirProperty, value );
  }

  public bool Tuned {
    get => (bool) GetValue( TunedProperty );
    set => SetValue( TunedProperty, value );
  }

  public static readonly DependencyProperty OnAirProperty =
    DependencyProperty.Register( nameof( OnAir ), typeof( bool ), typeof( MagicEye ),
      new FrameworkPropertyMetadata( false, FrameworkPropertyMetadataOptions.AffectsRender,
        ( d, _ ) => ( (MagicEye) d ).UpdateGlow() ) );

  public static readonly DependencyProperty TunedProperty =
    DependencyProperty.Register( nameof( Tuned ), typeof( bool ), typeof( MagicEye ),
      new FrameworkPropertyMetadata( false, FrameworkPropertyMetadataOptions.AffectsRender,
        ( d, _ ) => ( (MagicEye) d ).UpdateGlow() ) );

  // Tuple: color, brightness (0..1)
  private (Color, double) Lamp() {
    // OnAir is checked first, so it wins when Tuned is also true.
    if (OnAir) return (OnAirColor, 1.0);
    if (Tuned) return (OffAirColor, 0.85);
    return (DeadColor, 0.12);
  }

  private void UpdateGlow() {
    var (color, brightness) = Lamp();
    // Only the dark state (0.12) falls under this threshold, so a dark eye casts no halo.
    if (brightness < 0.2) {
      Effect = null;
      return;
    }
    // Halo opacity follows brightness: Tuned gives 0.65 * 0.85, about 0.55; OnAir gives 0.65.
    Effect = new DropShadowEffect {
      ShadowDepth = 0,
      BlurRadius = 10,
      Color = color,
      Opacity = 0.65 * brightness
    };
  }

  protected override void OnRender( DrawingContext dc ) {
    var w = ActualWidth;
    var h = ActualHeight;
    // Before layout, or when collapsed, the size is zero and nothing is drawn.
    if (w <= 0 || h <= 0) return;
    var c = new Point( w / 2, h / 2 );
    // The 1.5 margin keeps the outer half of the 2.5 wide brass pen inside the control; for 26 by
    // 26, r is 11.5.
    var r = Math.Min( w, h ) / 2 - 1.5;
    var (color, brightness) = Lamp();

    // Brass ring + backplate.
    var backplate = new RadialGradientBrush {
      GradientOrigin = new Point( 0.4, 0.35 ), Center = new Point( 0.4, 0.35 ),
      GradientStops = {
        new GradientStop( Color.FromRgb( 0x12, 0x18, 0x12 ), 0 ),
        new GradientStop( Color.FromRgb( 0x05, 0x08, 0x05 ), 1 )
      }
    };
    // Frozen brushes are immutable, so WPF need not track changes to them.
    backplate.Freeze();
    dc.DrawEllipse( backplate, new Pen( new SolidColorBrush( Color.FromRgb( 0x8A, 0x6A, 0x38 ) ), 2.5 ), c, r, r );

    // Radial glow from the center.
    var glow = new RadialGradientBrush {
      GradientOrigin = new Point( 0.42, 0.4 ), Center = new Point( 0.42, 0.4 ),
      GradientStops = {
        new GradientStop( Color.FromArgb( (byte) ( 230 * brightness ), color.R, color.G, color.B ), 0 ),
        new GradientStop( Color.FromArgb( (byte) ( 80 * brightness ), color.R, color.G, color.B ), 0.6 ),
        new GradientStop( Color.FromArgb( 0, color.R, color.G, color.B ), 1 )
      }
    };
    glow.Freeze();
    // Center alpha scales with brightness: 230 when on air, and 230 * 0.12 truncates to 27 when
    // dark.
    dc.DrawEllipse( glow, null, c, r, r );

    // Colored rim so the glow reads as "inside the valve."
    var face = new RadialGradientBrush {
      GradientStops = {
        new GradientStop( Color.FromArgb( 0, color.R, color.G, color.B ), 0.55 ),
        new GradientStop( Color.FromArgb( (byte) ( 192 * brightness ), color.R, color.G, color.B ), 0.85 ),
        new GradientStop( Color.FromArgb( (byte) ( 40 * brightness ), color.R, color.G, color.B ), 1 )
      }
    };
    face.Freeze();
    // This layer is transparent inside 55% of the radius and strongest at 85%, tinting only a ring
    // near the edge.
    dc.DrawEllipse( face, null, c, r, r );

    // Glass specular flash, top-left.
    var spec = new RadialGradientBrush {
      GradientOrigin = new Point( 0.33, 0.28 ), Center = new Point( 0.33, 0.28 ),
      RadiusX = 0.4, RadiusY = 0.4,
      GradientStops = {
        new GradientStop( Color.FromArgb( (byte) (102 * ( 0.4 + 0.6 * brightness )), 255, 255, 255 ), 0 ),
        new GradientStop( Color.FromArgb( 0, 255, 255, 255 ), 1 )
      }
    };
    spec.Freeze();
    // The highlight never vanishes: its alpha is 102 * (0.4 + 0.6 * brightness), 48 when dark and
    // 102 when on air.
    dc.DrawEllipse( spec, null, c, r, r );
  }
}
