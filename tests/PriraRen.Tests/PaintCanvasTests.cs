using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PriraRen.Views;
using SkiaSharp;
using Xunit;

namespace PriraRen.Tests;

public class PaintCanvasTests
{
    /// <summary>
    /// Press on the first point, move through every later one including the last, then release on
    /// the last.
    /// </summary>
    private static void Drag(Window window, params Point[] points)
    {
        window.MouseDown(points[0], MouseButton.Left);
        foreach (var p in points.Skip(1))
            window.MouseMove(p, RawInputModifiers.LeftMouseButton);
        window.MouseUp(points[^1], MouseButton.Left);
    }

    [AvaloniaFact]
    public void Draws_a_pen_stroke_and_a_rectangle_undo_removes_the_last_and_clear_all()
    {
        var canvas = new PaintCanvas { StrokeColor = Colors.Red };
        var window = new Window { Width = 300, Height = 200, Background = Brushes.White, Content = canvas };
        window.Show();

        Drag(window, new Point(20, 100), new Point(60, 110), new Point(100, 100));
        canvas.Tool = ToolType.Rectangle;
        Drag(window, new Point(150, 50), new Point(200, 80), new Point(250, 150));

        Assert.Equal(new[] { ToolType.Pen, ToolType.Rectangle }, canvas.Strokes.Select(s => s.Tool));
        // The pen keeps every point: one for the press and one for each move.
        Assert.Equal(3, canvas.Strokes[0].Points.Count);
        // The rectangle keeps only its corners; the middle point (200,80) is dropped.
        Assert.Equal(new[] { new Point(150, 50), new Point(250, 150) }, canvas.Strokes[1].Points);
        var frame = window.CaptureRenderedFrame()!;
        // (150,100) lies on the rectangle's left edge, and (200,100) inside it stays white.
        Assert.Equal(SKColors.Red, PixelAt(frame, 150, 100));
        Assert.Equal(SKColors.White, PixelAt(frame, 200, 100));

        canvas.Undo();
        Assert.Equal(ToolType.Pen, Assert.Single(canvas.Strokes).Tool);
        canvas.Clear();
        Assert.Empty(canvas.Strokes);
        // (60,110) was on the pen stroke, so white here shows the canvas was redrawn after Clear.
        Assert.Equal(SKColors.White, PixelAt(window.CaptureRenderedFrame()!, 60, 110));
    }

    private static SKColor PixelAt(Bitmap frame, int x, int y)
    {
        using var png = new MemoryStream();
        frame.Save(png);
        png.Position = 0;
        return SKBitmap.Decode(png).GetPixel(x, y);
    }
}
