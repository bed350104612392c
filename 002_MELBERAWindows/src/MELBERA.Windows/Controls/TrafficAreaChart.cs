/*
 * Draws two filled area curves, download first and upload second, so upload lies over download
 * where they overlap. SetSeries stores both series and asks WPF to redraw. OnRender takes the
 * largest value across both arrays and passes it to DrawArea for each series, so both curves share
 * one vertical scale. Each curve becomes a closed figure that runs along the bottom edge, filled
 * with a fading gradient and outlined with a 1.5-wide pen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Melbera.Windows.Controls;

/// <summary>
/// Download and upload histories as filled area curves, scaled to their common maximum.
/// </summary>
public sealed class TrafficAreaChart : FrameworkElement
{
    private static readonly Color DownloadColor = Color.FromArgb(255, 39, 124, 255);
    private static readonly Color UploadColor = Color.FromArgb(255, 132, 255, 76);
    private double[] _download = [];
    private double[] _upload = [];

    public TrafficAreaChart()
    {
        // With hit testing off, mouse input passes through the chart to the elements beneath it.
        IsHitTestVisible = false;
    }

    public void SetSeries(IEnumerable<double> download, IEnumerable<double> upload)
    {
        // ToArray takes a snapshot, so later changes to the caller's sequences don't reach the
        // drawing until SetSeries is called again.
        _download = download.ToArray();
        _upload = upload.ToArray();
        InvalidateVisual();
    }

    public void Clear() => SetSeries([], []);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth;
        var height = ActualHeight;
        if (width < 2 || height < 2)
        {
            return;
        }

        // DefaultIfEmpty(0) keeps Max from throwing when both arrays are empty. A maximum of zero
        // or less becomes 1 so the division never divides by zero, and all-zero series lie flat on
        // the bottom edge.
        var maximum = _download.Concat(_upload).DefaultIfEmpty(0).Max();
        if (maximum <= 0)
        {
            maximum = 1;
        }
        DrawArea(dc, _download, maximum, width, height, DownloadColor);
        DrawArea(dc, _upload, maximum, width, height, UploadColor);
    }

    private static void DrawArea(DrawingContext dc, double[] values, double maximum, double width, double height, Color color)
    {
        if (values.Length < 2)
        {
            return;
        }

        // Points are spread evenly over the full width: 5 values on 200 px give a step of 50, so x
        // runs 0, 50, 100, 150, 200.
        var step = width / (values.Length - 1);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure starts at the bottom-left corner. The first LineTo and the closing line
            // back from the bottom-right corner are unstroked, so only the curve itself gets an
            // outline.
            ctx.BeginFigure(new Point(0, height), isFilled: true, isClosed: true);
            for (var index = 0; index < values.Length; index++)
            {
                // Each value is scaled as a fraction of the maximum and clamped to 0..1, so
                // negative values sit on the bottom edge. Y grows downward: a value of 30 with a
                // maximum of 60 at height 100 gives y = 50.
                var y = height - (Math.Clamp(values[index] / maximum, 0, 1) * height);
                ctx.LineTo(new Point(index * step, y), isStroked: index > 0, isSmoothJoin: true);
            }
            ctx.LineTo(new Point(width, height), isStroked: false, isSmoothJoin: false);
        }
        geometry.Freeze();

        // The brush's relative coordinates (0,0) to (0,1) fade vertically, from alpha 110 at the
        // top of the shape to alpha 10 at its bottom.
        var fill = new LinearGradientBrush(
            Color.FromArgb(110, color.R, color.G, color.B),
            Color.FromArgb(10, color.R, color.G, color.B),
            new Point(0, 0),
            new Point(0, 1));
        fill.Freeze();
        var line = new Pen(new SolidColorBrush(color), 1.5);
        line.Freeze();
        dc.DrawGeometry(fill, line, geometry);
    }
}
