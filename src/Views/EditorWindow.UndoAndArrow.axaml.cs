/*
 * Undo and redo for drawn canvas elements, pointer capture helpers, arrow drawing, and the colour
 * picker handler for the editor window. Undo pops a control from the undo stack, removes it from
 * DrawingSurface and pushes it onto the redo stack; redo does the reverse. A Border entry also
 * moves the step counter, and a Rectangle whose Tag is an Image brings that image along. An arrow
 * is an overlay Canvas whose four children are built once by CreateArrowCanvas and then
 * repositioned, recoloured and reshaped by UpdateArrowCanvas whenever its end points change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using System;
using System.Net.Http;
using Path = Avalonia.Controls.Shapes.Path;

namespace PriraRen.Views;

public partial class EditorWindow : Window
{
    private static readonly HttpClient SharedHttpClient = new HttpClient();

    /// <summary>
    /// Does nothing when there is no surface or nothing to undo, so calling it on an empty history
    /// is harmless.
    /// </summary>
    public void PerformUndo()
    {
        if (DrawingSurface == null || _undoStack.Count == 0) return;

        // A TextBox entry is popped here but never pushed onto the redo stack, so it leaves the
        // history for good.
        var action = _undoStack.Pop();
        // If user pressed undo while text editing, skip removing the TextBox (text handled by TextBox)
        if (action is TextBox)
        {
            UpdateUndoRedoButtons();
            return;
        }
        // Border entries count as numbered steps, so undoing one gives its number back; the floor
        // of 1 means undoing from 1 stays at 1.
        if (action is Border)
        {
            _nextStepNumber = Math.Max(1, _nextStepNumber - 1);
        }

        // Ensure removed for undo
        if (DrawingSurface.Children.Contains(action))
            DrawingSurface.Children.Remove(action);

        // A rectangle may carry a companion image in its Tag; that image is removed with it so no
        // orphan stays on the surface.
        if (action is Rectangle rect)
        {
            if (rect.Tag is Image tagImage)
            {
                if (DrawingSurface.Children.Contains(tagImage))
                    DrawingSurface.Children.Remove(tagImage);
            }
        }

        // Only entries that reach this point can be redone; a new entry is pushed at the top, so
        // redo replays in reverse undo order.
        _redoStack.Push(action);
        UpdateUndoRedoButtons();
    }

    public void PerformRedo()
    {
        if (DrawingSurface == null || _redoStack.Count == 0) return;

        var childToRedo = _redoStack.Pop();
        // If redoing a TextBox entry, skip adding
        if (childToRedo is TextBox)
        {
            UpdateUndoRedoButtons();
            return;
        }
        if (childToRedo is Border)
        {
            // Mirrors the decrement in PerformUndo: redoing a step marker takes the step number it
            // had before the undo.
            _nextStepNumber = Math.Max(1, _nextStepNumber + 1);
        }

        // Ensure added for redo
        DrawingSurface.Children.Add(childToRedo);

        // The companion image is added only if it is absent, so redo never puts the same image on
        // the surface twice.
        if (childToRedo is Rectangle rect)
        {
            if (rect.Tag is Image tagImage)
            {
                if (!DrawingSurface.Children.Contains(tagImage))
                    DrawingSurface.Children.Add(tagImage);
            }
        }

        _undoStack.Push(childToRedo);
        UpdateUndoRedoButtons();
    }
    /// <summary>
    /// Both flags only read the stack counts, so they agree with what PerformUndo and PerformRedo
    /// would do next.
    /// </summary>
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;


    /// <summary>
    /// Capture failures are swallowed; _capturedPointer is set only when Capture returned without
    /// throwing, and left unchanged when there is no surface.
    /// </summary>
    private void TryCapturePointer(IPointer pointer)
    {
        try
        {
            if (DrawingSurface != null)
            {
                pointer.Capture(DrawingSurface);
                _capturedPointer = pointer;
            }
        }
        catch { }
    }

    /// <summary>
    /// The finally block clears _capturedPointer even if releasing throws, but only when it holds
    /// this same pointer, so releasing some other pointer keeps the recorded one.
    /// </summary>
    private void TryReleasePointer(IPointer pointer)
    {
        try { pointer.Capture(null); }
        catch { }
        finally
        {
            if (pointer == _capturedPointer)
                _capturedPointer = null;
        }
    }

    private Canvas CreateArrowCanvas(Point start, Point end, Color color, double thickness)
    {
        // The overlay spans the whole surface from (0,0) so that arrow points can be given in
        // surface coordinates; with no surface the size is NaN.
        var canvas = new Canvas
        {
            Width = DrawingSurface?.Bounds.Width ?? double.NaN,
            Height = DrawingSurface?.Bounds.Height ?? double.NaN,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(canvas, 0);
        Canvas.SetTop(canvas, 0);
        var arrowBody = new Path
        {
            Fill = new SolidColorBrush(color),
            Stroke = null,
            IsHitTestVisible = false
        };
        var startEllipse = new Ellipse
        {
            Fill = new SolidColorBrush(color),
            Width = Math.Max(1.0, thickness),
            Height = Math.Max(1.0, thickness),
            IsHitTestVisible = false,
            IsVisible = false
        };
        var endDot = new Ellipse
        {
            Fill = new SolidColorBrush(color),
            Width = Math.Max(1.0, thickness * 3),
            Height = Math.Max(1.0, thickness * 3),
            IsHitTestVisible = false,
            IsVisible = false
        };
        // Starts transparent and untransformed; UpdateArrowCanvas gives it colour and its place.
        var headTemplate = new Path
        {
            Data = Geometry.Parse("M362.039,0c2.97,3.843,4.98,7.845,6.876,12.286.32,.734,.64,1.469,.97,2.226,.7,1.612,1.398,3.225,2.094,4.839,1.955,4.533,3.929,9.057,5.901,13.583,.425,.979,.851,1.958,1.289,2.967,4.833,11.104,9.745,22.174,14.657,33.243,2.66,5.993,5.317,11.986,7.974,17.979,.524,1.184,1.049,2.368,1.59,3.587,5.087,11.478,10.154,22.963,15.217,34.451,7.569,17.17,15.158,34.331,22.76,51.486,.516,1.163,1.031,2.327,1.562,3.525,3.678,8.297,7.355,16.594,11.034,24.891,4.198,9.472,8.397,18.944,12.595,28.417,.516,1.164,1.032,2.328,1.563,3.527,7.514,16.957,15.009,33.923,22.491,50.894,7.138,16.192,14.297,32.374,21.466,48.551,.515,1.164,1.031,2.327,1.562,3.526,3.677,8.297,7.355,16.594,11.033,24.891,44.21,99.73,44.21,99.73,60.104,136.472-25.723-8.783-50.025-18.998-74.29-29.301-6.802-2.888-14.51-6.162-22.459-9.538-17.337-7.344-39.465-16.688-69.452-29.243-21.283-9.041-25.425-11.821-25.425-11.821-8.132-61.401-26.251-199.848-31.112-234.76-3.696,26.528-9.635,72.921-16.794,127.81-5.492,41.804-11.613,88.697-13.029,101.196-8.053,10.991-17.541,13.775-25.409,17.016-44.957,18.834-84.378,35.539-111.974,47.215-18.032,7.632-36.069,15.251-54.119,22.84,10.253-28.173,33.844-81.577,76.5-178.058,25.191-56.834,72.273-163.332,118.02-266.661,14.47-32.873,20.801-47.367,26.805-58.035Z")
        }; 
        headTemplate.Fill = new SolidColorBrush(Colors.Transparent);
        headTemplate.Stroke = new SolidColorBrush(Colors.Transparent);
        // A (0,0) origin makes the render transform act in the path's own data units, which the
        // translate, scale, rotate, translate chain in UpdateArrowCanvas expects.
        headTemplate.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
        headTemplate.StrokeThickness = 1;
        headTemplate.IsHitTestVisible = false;
        // The order of adding is fixed: body at 0, start dot at 1, end dot at 2, head at 3.
        // UpdateArrowCanvas finds each part by index only.
        canvas.Children.Add(arrowBody);
        canvas.Children.Add(startEllipse);
        canvas.Children.Add(endDot);
        canvas.Children.Add(headTemplate);
        UpdateArrowCanvas(canvas, start, end, color, thickness);
        return canvas;
    }

    private void UpdateArrowCanvas(Canvas canvas, Point start, Point end, Color color, double thickness)
    {
        // A canvas that lacks the four parts is left untouched, as is one whose parts have the
        // wrong types.
        if (canvas.Children.Count < 4) return;

        // Obtain named references with flexible typing (migration safety)
        Path? body = null;
        if (canvas.Children[0] is Path bodyPath) body = bodyPath;
        else if (canvas.Children[0] is Line)
        {
            // Replace a legacy Line (index 0) with a new body Path
            var newBody = new Path { Fill = new SolidColorBrush(color), Stroke = null, IsHitTestVisible = false };
            body = newBody;
            canvas.Children[0] = newBody;
        }

        if (body is null) return;

        if (canvas.Children[1] is not Ellipse startEllipse) return;
        if (canvas.Children[2] is not Ellipse endDot) return;
        if (canvas.Children[3] is not Path headTemplate) return;

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        // Turns the drag direction into degrees plus 90. For example, a rightward drag with dx =
        // 10 and dy = 0 gives atan2 = 0 and an angle of 90.
        double angle = (Math.Atan2(dy, dx) + Math.PI / 2.0) * 180.0 / Math.PI;

        // Template geometry tip lies at (362.039, 0) in data units; move it to the origin,
        // scale relative to a 512-unit template width, rotate along the direction and place at the end point.
        const double templateOriginX = 362.039;
        const double templateOriginY = 0.0;
        // Head width grows with thickness, eight units per unit of line and never below 1. For
        // example, thickness 4 gives w = 32 and scale = 32/512 = 0.0625.
        double w = Math.Max(1.0, thickness * 8.0);
        double scale = w / 512.0; // base widthUnit divisor

        var transform = new TransformGroup();
        transform.Children.Add(new TranslateTransform(-templateOriginX, -templateOriginY));
        transform.Children.Add(new ScaleTransform(scale, scale));
        transform.Children.Add(new RotateTransform(angle));
        transform.Children.Add(new TranslateTransform(end.X, end.Y));
        headTemplate.RenderTransform = transform;
        headTemplate.Fill = new SolidColorBrush(color);
        headTemplate.Stroke = new SolidColorBrush(color);

        double distance = Math.Sqrt(dx * dx + dy * dy);

        // Dot dimensions:
        const double dotW = 3.0; // small rectangle width (square)
        double targetHeight = Math.Max(dotW, thickness + 2.0);
        // The body stops this far short of the end, at 43% of the head width, so that it meets the
        // head instead of running to its tip. With w = 32 that is 13.76.
        double bodyLong = Math.Max(1.0, w * 0.43); // ~43% of drawn width

        // Body ends where the arrowhead begins
        Point bodyEnd = end;
        // A zero-length arrow has no direction, so bodyEnd stays at end and the division below is
        // skipped.
        if (distance > 1e-6)
        {
            double dirX = dx / distance;
            double dirY = dy / distance;
            bodyEnd = new Point(end.X - dirX * bodyLong, end.Y - dirY * bodyLong);
        }

        double bx = bodyEnd.X - start.X;
        double by = bodyEnd.Y - start.Y;
        double dashLen = Math.Sqrt(bx * bx + by * by);
        // Very short bodies hide the two round dots. Start (0,0), end (100,0), thickness 4 give
        // bodyEnd (86.24,0), dashLen 86.24 and visible dots.
        bool showDots = dashLen >= 6.0;

        // If body is degenerate, fall back to dot-only rect
        if (dashLen < 1e-6)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(start.X - dotW / 2.0, start.Y - dotW / 2.0), true);
                ctx.LineTo(new Point(start.X + dotW / 2.0, start.Y - dotW / 2.0));
                ctx.LineTo(new Point(start.X + dotW / 2.0, start.Y + dotW / 2.0));
                ctx.LineTo(new Point(start.X - dotW / 2.0, start.Y + dotW / 2.0));
                ctx.EndFigure(true);
            }
            body.Data = geo;
            startEllipse.Width = startEllipse.Height = dotW;
            Canvas.SetLeft(startEllipse, start.X - dotW / 2.0);
            Canvas.SetTop(startEllipse, start.Y - dotW / 2.0);
            endDot.Width = endDot.Height = dotW;
            Canvas.SetLeft(endDot, start.X - dotW / 2.0);
            Canvas.SetTop(endDot, start.Y - dotW / 2.0);
            startEllipse.IsVisible = false;
            endDot.IsVisible = false;
        }
        else
        {
            // Tapered body: dot width at the start, target height at the body end
            double ux = bx / dashLen;
            double uy = by / dashLen;
            double perpX = -uy;
            double perpY = ux;

            var p1 = new Point(start.X + perpX * (dotW / 2.0), start.Y + perpY * (dotW / 2.0));
            var p2 = new Point(start.X - perpX * (dotW / 2.0), start.Y - perpY * (dotW / 2.0));
            var p3 = new Point(bodyEnd.X - perpX * (targetHeight / 2.0), bodyEnd.Y - perpY * (targetHeight / 2.0));
            var p4 = new Point(bodyEnd.X + perpX * (targetHeight / 2.0), bodyEnd.Y + perpY * (targetHeight / 2.0));

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // The points are joined in the order p1, p4, p3, p2 so the outline goes round the
                // quad without crossing itself.
                ctx.BeginFigure(p1, true);
                ctx.LineTo(p4);
                ctx.LineTo(p3);
                ctx.LineTo(p2);
                ctx.EndFigure(true);
            }

            body.Data = geo;

            startEllipse.Width = startEllipse.Height = dotW;
            Canvas.SetLeft(startEllipse, start.X - dotW / 2.0);
            Canvas.SetTop(startEllipse, start.Y - dotW / 2.0);

            // The end dot matches the body's far width and sits centred on bodyEnd, rounding the
            // joint where the body meets the head.
            endDot.Width = endDot.Height = targetHeight;
            Canvas.SetLeft(endDot, bodyEnd.X - targetHeight / 2.0);
            Canvas.SetTop(endDot, bodyEnd.Y - targetHeight / 2.0);

            startEllipse.IsVisible = showDots;
            endDot.IsVisible = showDots;
        }


        // Fresh brushes are given to every part on each update, so a colour change shows even on
        // an arrow built with an older colour.
        body.Fill = new SolidColorBrush(color);
        body.IsHitTestVisible = false;
        // Ensure child visuals also use the selected color (safety)
        headTemplate.Fill = new SolidColorBrush(color);
        headTemplate.Stroke = new SolidColorBrush(color);

        startEllipse.Fill = new SolidColorBrush(color);
        endDot.Fill = new SolidColorBrush(color);
        startEllipse.IsHitTestVisible = false;
        endDot.IsHitTestVisible = false;
    }

    private async void OnColorChecked(object? sender, RoutedEventArgs e)
    {
        // Reacts only to a RadioButton becoming checked; unchecking the previous choice fires this
        // handler too and is ignored here.
        if (sender is not RadioButton rb || rb.IsChecked != true)
            return;

        if (DataContext is ViewModels.EditorViewModel vm && rb.Tag is string hex)
        {
            // The hex string in the button's Tag is parsed, then stored both in the view model and
            // in the window's own lineColor field.
            vm.LineColor = Color.Parse(hex);
            lineColor = vm.LineColor;
            // Small delay to let the click event propagate
            await System.Threading.Tasks.Task.Delay(50);
            // Find the Popup control and close it
            if (rb.FindLogicalAncestorOfType<FlyoutPresenter>()?.Parent is Popup popup)
            {
                popup.IsOpen = false;
            }
        }
    }

}
