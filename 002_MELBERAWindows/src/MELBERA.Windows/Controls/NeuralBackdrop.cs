/*
 * Paints a fixed decorative backdrop in OnRender: a faint radial-glow circle cut off by the right
 * edge, two offset Bezier ribbons, a shaded wedge in the top-left corner, a wide faint arc along
 * the bottom and six small dots. Every position scales with the element's actual size. It is
 * excluded from hit testing, so controls beneath it still receive mouse input.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Melbera.Windows.Controls;

public sealed class NeuralBackdrop : FrameworkElement
{
    public NeuralBackdrop()
    {
        IsHitTestVisible = false;
        Opacity = 0.78;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth;
        var height = ActualHeight;
        // Below 120 px in either dimension nothing is drawn, so a small or collapsed element stays
        // blank.
        if (width < 120 || height < 120)
        {
            return;
        }

        var glow = new RadialGradientBrush
        {
            Center = new Point(0.48, 0.42),
            GradientOrigin = new Point(0.42, 0.36),
            RadiusX = 0.64,
            RadiusY = 0.64
        };
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(35, 24, 82, 133), 0.0));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(18, 6, 25, 42), 0.58));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 1, 4, 8), 1.0));
        glow.Freeze();
        // The centre sits 34 px past the right edge at 28% of the height, so only the circle's
        // left part shows. The radius is 37% of the width capped at 410: width 1000 gives 370,
        // width 1200 gives 410.
        dc.DrawEllipse(glow, new Pen(new SolidColorBrush(Color.FromArgb(40, 44, 132, 255)), 1), new Point(width + 34, height * 0.28), Math.Min(410, width * 0.37), Math.Min(410, width * 0.37));

        DrawRibbon(dc, width, height, Color.FromArgb(105, 39, 124, 255), 0);
        // Inset 24 shifts only the start and control points right, so both ribbons still meet at
        // the same end point.
        DrawRibbon(dc, width, height, Color.FromArgb(82, 132, 255, 76), 24);

        var shield = new StreamGeometry();
        using (var ctx = shield.Open())
        {
            ctx.BeginFigure(new Point(0, 0), true, true);
            // The wedge runs along the top for up to 23% of the width (capped at 235), slants to y
            // 48, then back to the left edge at y 86. The closed figure returns to the origin.
            ctx.LineTo(new Point(Math.Min(width * 0.23, 235), 0), true, false);
            ctx.LineTo(new Point(Math.Min(width * 0.17, 170), 48), true, false);
            ctx.LineTo(new Point(0, 86), true, false);
        }
        shield.Freeze();
        var shieldBrush = new LinearGradientBrush(
            Color.FromArgb(105, 20, 34, 47),
            Color.FromArgb(0, 5, 9, 13),
            new Point(0, 0),
            new Point(1, 1));
        shieldBrush.Freeze();
        dc.DrawGeometry(shieldBrush, new Pen(new SolidColorBrush(Color.FromArgb(70, 77, 112, 143)), 1), shield);

        // The centre y is height - 128 + 130 = height + 2, so only the upper half of this ellipse
        // is visible, rising 128 px into view.
        var arcRect = new Rect(-width * 0.2, height - 128, width * 0.7, 260);
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(56, 31, 117, 255)), 1.2), new Point(arcRect.X + (arcRect.Width / 2), arcRect.Y + (arcRect.Height / 2)), arcRect.Width / 2, arcRect.Height / 2);

        var dot = new SolidColorBrush(Color.FromArgb(115, 116, 191, 255));
        dot.Freeze();
        var dots = new[]
        {
            new Point(width * 0.72, height * 0.13),
            new Point(width * 0.81, height * 0.29),
            new Point(width * 0.91, height * 0.48),
            new Point(width * 0.66, height * 0.71),
            new Point(width * 0.39, height * 0.88),
            new Point(width * 0.55, height * 0.19)
        };
        foreach (var point in dots)
        {
            dc.DrawEllipse(dot, null, point, 1.25, 1.25);
        }
    }

    private static void DrawRibbon(DrawingContext dc, double width, double height, Color color, double inset)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Starting 24 px below the bottom and ending 18 px past the right edge makes the curve
            // run off-view at both ends.
            ctx.BeginFigure(new Point(width * 0.60 + inset, height + 24), isFilled: false, isClosed: false);
            ctx.BezierTo(
                new Point(width * 0.77 + inset, height * 0.66),
                new Point(width * 0.78 + inset, height * 0.30),
                new Point(width + 18, height * 0.12),
                isStroked: true,
                isSmoothJoin: true);
        }

        geometry.Freeze();

        // The wide halo caps alpha at 52, so the first ribbon's 105 becomes 52. Drawing it first
        // keeps the thin line on top.
        var glow = new Pen(new SolidColorBrush(Color.FromArgb(Math.Min((byte)52, color.A), color.R, color.G, color.B)), 10);
        var line = new Pen(new SolidColorBrush(color), 1.25);
        glow.Freeze();
        line.Freeze();
        dc.DrawGeometry(null, glow, geometry);
        dc.DrawGeometry(null, line, geometry);
    }
}
