/*
 * Draws short click effects on a transparent overlay window covering a screen region. The
 * constructor sizes the window to that region, and once loaded, the window lets mouse input pass
 * through to whatever is underneath. ShowEffect queues Draw on the window's dispatcher, so it can
 * be called from any thread. Draw picks a helper by style. Each helper adds a shape to
 * EffectCanvas, fades its opacity to zero, and removes the shape from the canvas when the fade
 * completes, so finished effects do not pile up.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Shapes;
using CaptureStudio.Models;
using CaptureStudio.Native;

namespace CaptureStudio.Views;

/// <summary>
/// Transparent, click-through WPF window that draws brief per-click effects while recording.
/// </summary>
public partial class ClickHighlightOverlayWindow : Window
{
    public ClickHighlightOverlayWindow(System.Drawing.Rectangle region)
    {
        InitializeComponent();
        Left = region.X;
        Top = region.Y;
        Width = region.Width;
        Height = region.Height;

        // The native handle only exists after the window has been created, which is why the style
        // change waits for Loaded. The current extended style is read and OR-ed with the new bit
        // so that the other style bits are kept.
        Loaded += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // -20 = GWL_EXSTYLE, 0x20 = WS_EX_TRANSPARENT
            var exStyle = NativeMethods.GetWindowLongPtr(hwnd, -20).ToInt64();
            NativeMethods.SetWindowLongPtr(
                hwnd,
                -20,
                new IntPtr(exStyle | 0x20L));
        };
    }

    public void ShowEffect(System.Windows.Point position, ClickHighlightStyle style)
    {
        // BeginInvoke returns at once and the operation is discarded. The drawing runs later on
        // the UI thread, in the order the calls were queued.
        _ = Dispatcher.BeginInvoke(() => Draw(position, style));
    }

    private void Draw(System.Windows.Point position, ClickHighlightStyle style)
    {
        switch (style)
        {
            case ClickHighlightStyle.FilledCircle:
                DrawCircle(position, filled: true);
                break;
            case ClickHighlightStyle.Ripple:
                DrawRipple(position);
                break;
            case ClickHighlightStyle.Dot:
                DrawDot(position);
                break;
            case ClickHighlightStyle.Crosshair:
                DrawCrosshair(position);
                break;
            // Any style value not listed above falls back to an outlined circle.
            default:
                DrawCircle(position, filled: false);
                break;
        }
    }

    private void DrawCircle(System.Windows.Point position, bool filled)
    {
        // FindResource throws if no "Accent" resource is reachable from this window.
        var accent = (Brush)FindResource("Accent");
        // Only one of Stroke and Fill is set; the other stays null, so the circle is either a ring
        // or a solid disc.
        var ellipse = new Ellipse
        {
            Width = 16,
            Height = 16,
            Stroke = filled ? null : accent,
            StrokeThickness = 3,
            Fill = filled ? accent : null
        };

        // Centred on the click, the circle grows from 16 to 56 while it fades. For a click at
        // (100,100), its left edge moves from 92 to 72 over 450 ms.
        AnimateGrowAndFade(ellipse, position, startSize: 16, endSize: 56, duration: TimeSpan.FromMilliseconds(450));
    }

    private void DrawRipple(System.Windows.Point position)
    {
        DrawCircle(position, filled: false);

        // A second ring starts 120 ms after the first, so two expanding rings follow each other.
        // The timer stops itself on its first tick and so fires only once.
        var delayTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        delayTimer.Tick += (_, _) =>
        {
            delayTimer.Stop();
            DrawCircle(position, filled: false);
        };
        delayTimer.Start();
    }

    private void DrawDot(System.Windows.Point position)
    {
        var ellipse = new Ellipse { Width = 14, Height = 14, Fill = (Brush)FindResource("Accent") };
        // The offset of 7 is half the 14-px size, which centres the dot on the click.
        System.Windows.Controls.Canvas.SetLeft(ellipse, position.X - 7);
        System.Windows.Controls.Canvas.SetTop(ellipse, position.Y - 7);
        EffectCanvas.Children.Add(ellipse);

        // With BeginTime, the dot stays fully visible for 150 ms and then fades over 350 ms. It is
        // removed about 500 ms after being drawn.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350))
        {
            BeginTime = TimeSpan.FromMilliseconds(150)
        };
        fade.Completed += (_, _) => EffectCanvas.Children.Remove(ellipse);
        ellipse.BeginAnimation(OpacityProperty, fade);
    }

    private void DrawCrosshair(System.Windows.Point position)
    {
        // Invariant culture keeps the decimal separator as '.', so a value such as 100.5 cannot be
        // written as "100,5" and clash with the ',' between X and Y in the path markup. The path
        // draws two 40-px lines crossing at the click.
        var path = new System.Windows.Shapes.Path
        {
            Stroke = (Brush)FindResource("Accent"),
            StrokeThickness = 3,
            Data = System.Windows.Media.Geometry.Parse(string.Create(CultureInfo.InvariantCulture,
                $"M {position.X - 20},{position.Y} L {position.X + 20},{position.Y} " +
                $"M {position.X},{position.Y - 20} L {position.X},{position.Y + 20}"))
        };
        EffectCanvas.Children.Add(path);

        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
        fade.Completed += (_, _) => EffectCanvas.Children.Remove(path);
        path.BeginAnimation(OpacityProperty, fade);
    }

    private void AnimateGrowAndFade(Ellipse ellipse, System.Windows.Point position, double startSize, double endSize, TimeSpan duration)
    {
        // Left and Top are set before the shape is added, so its first frame is already centred on
        // the click.
        System.Windows.Controls.Canvas.SetLeft(ellipse, position.X - startSize / 2);
        System.Windows.Controls.Canvas.SetTop(ellipse, position.Y - startSize / 2);
        EffectCanvas.Children.Add(ellipse);

        var sizeAnimation = new DoubleAnimation(startSize, endSize, duration);
        var fadeAnimation = new DoubleAnimation(1, 0, duration);
        // Removal is tied to the fade alone, because every animation here shares the same
        // duration.
        fadeAnimation.Completed += (_, _) => EffectCanvas.Children.Remove(ellipse);

        ellipse.BeginAnimation(WidthProperty, sizeAnimation);
        ellipse.BeginAnimation(HeightProperty, sizeAnimation);
        // Left and Top move by half the size change, which keeps the centre fixed while the circle
        // grows.
        ellipse.BeginAnimation(System.Windows.Controls.Canvas.LeftProperty,
            new DoubleAnimation(position.X - startSize / 2, position.X - endSize / 2, duration));
        ellipse.BeginAnimation(System.Windows.Controls.Canvas.TopProperty,
            new DoubleAnimation(position.Y - startSize / 2, position.Y - endSize / 2, duration));
        ellipse.BeginAnimation(OpacityProperty, fadeAnimation);
    }
}
