/*
 * Records left-button drags as annotation strokes and redraws them all on each render. A press
 * snapshots the current tool, color and thickness into a new stroke, moves extend it, and release
 * ends it. Render replays every stroke in list order through a per-tool routine, so later strokes
 * paint over earlier ones. Clear and Undo edit the same stroke list that the pointer handlers
 * append to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace PriraRen.Views;

/// <summary>
/// Holds one stroke's settings and points. For Pen, Points is the whole freehand path; for every
/// other tool, only the first and last points are used, as the two drag corners.
/// </summary>
public class PaintStroke
{
    public ToolType Tool { get; set; }
    public List<Point> Points { get; } = new();
    public Color Color { get; set; } = Avalonia.Media.Colors.Red;
    public double Thickness { get; set; } = 4;
}

public class PaintCanvas : Control
{
    private readonly List<PaintStroke> _strokes = new();
    /// <summary>
    /// Points at the stroke being dragged, which is already in _strokes so it renders while it
    /// grows; it is null when no drag is in progress.
    /// </summary>
    private PaintStroke? _current;

    /// <summary>
    /// These values are copied into each stroke at press time, so changing them never alters
    /// strokes that were already started.
    /// </summary>
    public Color StrokeColor { get; set; } = Avalonia.Media.Colors.Red;
    public double StrokeThickness { get; set; } = 4;
    public ToolType Tool { get; set; } = ToolType.Pen;
    public IReadOnlyList<PaintStroke> Strokes => _strokes;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        Console.WriteLine("Hello from PaintCanvas!");
        base.OnPointerPressed(e);
        var position = e.GetPosition(this);
        var point = e.GetCurrentPoint(this);
        // Only the left button starts a stroke; presses with other buttons are ignored.
        if (point.Properties.IsLeftButtonPressed)
        {
            _current = new PaintStroke
            {
                Tool = Tool,
                Color = StrokeColor,
                Thickness = StrokeThickness
            };
            _current.Points.Add(position);
            _strokes.Add(_current);

            // Capture keeps move and release events coming to this control even after the pointer
            // leaves its bounds.
            e.Pointer.Capture(this);
            InvalidateVisual();
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves made with the left button up are ignored, but _current stays set until release.
        if (_current == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        
        var position = e.GetPosition(this);
        if (_current.Tool == ToolType.Pen)
        {
            // Freehand
            if (!_current.Points.Last().Equals(position))
            {
                _current.Points.Add(position);
                InvalidateVisual();
            }
        }
        else
        {
            // update end point
            if (_current.Points.Count == 1) _current.Points.Add(position);
            else _current.Points[^1] = position;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_current != null)
        {
            // A click with no movement on a shape tool duplicates the start point, giving a
            // zero-size shape. A Pen stroke keeps its single point and is drawn as a dot.
            if (_current.Points.Count == 1 && _current.Tool != ToolType.Pen)
                _current.Points.Add(_current.Points[0]);
            _current = null;
            if (e.Pointer.Captured == this) e.Pointer.Capture(null);
            InvalidateVisual();
        }
    }

    public void Clear()
    {
        _strokes.Clear();
        InvalidateVisual();
    }

    public void Undo()
    {
        // Undo removes only the most recent stroke and does nothing when the list is empty.
        if (_strokes.Count == 0) return;
        _strokes.RemoveAt(_strokes.Count - 1);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A transparent fill makes the whole control hit-testable, so a stroke can start anywhere.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        foreach (var stroke in _strokes)
        {
            if (stroke.Points.Count == 0) continue;
            // A brush and pen are built per stroke on each render. Round caps and joins smooth the
            // ends of lines and the corners of freehand paths.
            var brush = new SolidColorBrush(stroke.Color);
            var pen = new Pen(brush, stroke.Thickness)
            {
                LineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };

            // Tool values not listed here draw nothing.
            switch (stroke.Tool)
            {
                case ToolType.Pen:
                    RenderPen(context, stroke, pen);
                    break;
                case ToolType.Line:
                    RenderLine(context, stroke, pen);
                    break;
                case ToolType.Arrow:
                    RenderArrow(context, stroke, pen, brush);
                    break;
                case ToolType.Rectangle:
                    RenderRectangle(context, stroke, pen);
                    break;
                case ToolType.Ellipse:
                    RenderEllipse(context, stroke, pen);
                    break;
                case ToolType.Pixelate:
                    RenderPixelate(context, stroke);
                    break;
            }
        }
    }

    private void RenderPen(DrawingContext context, PaintStroke stroke, Pen pen)
    {
        if (stroke.Points.Count == 1)
        {
            var p0 = stroke.Points[0];
            // A single-point pen stroke becomes a filled dot whose diameter is the thickness;
            // thickness 4 gives radius 2.
            context.DrawEllipse(new SolidColorBrush(stroke.Color), null, p0, stroke.Thickness/2, stroke.Thickness/2);
            return;
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure is left open and unfilled, so only the polyline is stroked.
            ctx.BeginFigure(stroke.Points[0], false);
            foreach (var pt in stroke.Points.Skip(1))
                ctx.LineTo(pt, true);
        }
        context.DrawGeometry(null, pen, geometry);
    }

    private void RenderLine(DrawingContext context, PaintStroke stroke, Pen pen)
    {
        if (stroke.Points.Count < 2) return;
        var start = stroke.Points[0];
        var end = stroke.Points[^1];
        context.DrawLine(pen, start, end);
    }

    private void RenderArrow(DrawingContext context, PaintStroke stroke, Pen pen, IBrush? brush)
    {
        if (stroke.Points.Count < 2) return;
        var start = stroke.Points[0];
        var end = stroke.Points[^1];

        // main line
        context.DrawLine(pen, start, end);

        // Arrowhead geometry
        var vx = end - start;
        // The floor avoids dividing by zero when start equals end; u is then (0,0) and the head
        // collapses onto the tip.
        var len = Math.Max(0.000001, Math.Sqrt(vx.X * vx.X + vx.Y * vx.Y));
        var u = new Point(vx.X / len, vx.Y / len);          // unit vector
        var n = new Point(-u.Y,  u.X);                      // perpendicular

        // At thickness 4, the head is min(24,24)=24 long and max(6,8)=8 wide on each side. At
        // thickness 2, it is 12 long and 6 wide.
        double headLength = Math.Min(24, stroke.Thickness * 6);
        double headWidth  = Math.Max(6,  stroke.Thickness * 2);

        // The base centre steps back headLength from the tip, and the corners sit headWidth along
        // the perpendicular on either side. With start (0,0), end (100,0) and thickness 4, the
        // base is (76,0), left is (76,8) and right is (76,-8).
        var baseCenter = new Point(end.X - u.X * headLength, end.Y - u.Y * headLength);
        var left  = new Point(baseCenter.X + n.X * headWidth, baseCenter.Y + n.Y * headWidth);
        var right = new Point(baseCenter.X - n.X * headWidth, baseCenter.Y - n.Y * headWidth);

        var headGeom = new StreamGeometry();
        using (var ctx = headGeom.Open())
        {
            // The triangle is closed and filled with the stroke's brush, with no outline pen.
            ctx.BeginFigure(end, true);
            ctx.LineTo(left,  true);
            ctx.LineTo(right, true);
            ctx.LineTo(end,   true);
        }

        // draw with passed-in brush so it matches stroke color
        context.DrawGeometry(brush, null, headGeom);
    }

    private void RenderRectangle(DrawingContext context, PaintStroke stroke, Pen pen)
    {
        if (stroke.Points.Count < 2) return;
        var p0 = stroke.Points[0];
        var p1 = stroke.Points[^1];
        var rect = CreateRect(p0, p1);
        context.DrawRectangle(null, pen, rect);
    }

    private void RenderEllipse(DrawingContext context, PaintStroke stroke, Pen pen)
    {
        if (stroke.Points.Count < 2) return;
        var p0 = stroke.Points[0];
        var p1 = stroke.Points[^1];
        var rect = CreateRect(p0, p1);
        // The ellipse is inscribed in the rectangle spanned by the two drag corners.
        var center = new Point(rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0);
        var radiusX = rect.Width / 2.0;
        var radiusY = rect.Height / 2.0;
        context.DrawEllipse(null, pen, center, radiusX, radiusY);
    }

    private void RenderPixelate(DrawingContext context, PaintStroke stroke)
    {
        // Simple mosaic approximation by filling cells with a brush.
        if (stroke.Points.Count < 2) return;
        var p0 = stroke.Points[0];
        var p1 = stroke.Points[^1];
        var rect = CreateRect(p0, p1);
        // The cell size is the rounded thickness, at least 1. Bounds are cut to integers and cells
        // step from the top-left corner, so the last cell can pass the edge. For x from 10 to 25
        // with block 4, cells start at 10, 14, 18 and 22, and the last one reaches 26.
        var block = Math.Max(1, (int)Math.Round(stroke.Thickness));
        var brush = new SolidColorBrush(stroke.Color);
        for (int y = (int)rect.Y; y < (int)(rect.Y + rect.Height); y += block)
        {
            for (int x = (int)rect.X; x < (int)(rect.X + rect.Width); x += block)
            {
                var cell = new Rect(x, y, block, block);
                context.FillRectangle(brush, cell);
            }
        }
    }

    /// <summary>
    /// Normalises any drag direction into a positive-size rectangle. For example, a=(50,40) and
    /// b=(10,10) give left 10, top 10, width 40 and height 30.
    /// </summary>
    private static Rect CreateRect(Point a, Point b)
    {
        var left = Math.Min(a.X, b.X);
        var top = Math.Min(a.Y, b.Y);
        var width = Math.Abs(a.X - b.X);
        var height = Math.Abs(a.Y - b.Y);
        return new Rect(left, top, width, height);
    }
}
