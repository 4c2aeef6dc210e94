/*
 * Turns pointer input on the editor's drawing surface into annotation shapes. On a press, the code
 * snapshots the view model's colour and thickness. It then adds a placeholder for the checked
 * tool: a line, rectangle, ellipse, blur preview rectangle, freehand path, numbered step marker,
 * or an editable text box. An arrow is only marked as pending at this point. Pointer moves from
 * the pointer held in `_capturedPointer` reshape the element stored in `_drawingTool`. The release
 * fixes its final geometry, makes it hit-testable and pushes it onto the undo stack.
 * `_drawingTool`, `_startPoint`, `_arrowPending` and `_hasMoved` carry state across the three
 * handlers, so a press must come before the move and release events that use them.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using System.IO;

namespace PriraRen.Views
{
    public partial class EditorWindow : Window
    {
        /// <summary>
        /// Handles the pointer pressed event on the drawing surface.
        /// </summary>
        private void Surface_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (Vm == null) return;
            // Thickness and colour are copied once per gesture, and the move and release handlers
            // reuse these copies. Changing them in the view model mid-drag therefore leaves the
            // shape being drawn unchanged.
            thickness = Vm.Thickness;
            lineColor = Vm.LineColor;
            try
            {
                if (DrawingSurface == null) return;

                // If a TextBox is being edited, do not start a new tool.
                if (_drawingTool is TextBox)
                {
                    // While a text box is the active tool, the press is swallowed so a click
                    // inside the box cannot start another shape.
                    e.Handled = true;
                    return;
                }

                // Only proceed if a tool is active.
                if ((ToolLine == null || ToolLine.IsChecked != true) &&
                    (ToolArrow == null || ToolArrow.IsChecked != true) &&
                    (ToolRect == null || ToolRect.IsChecked != true) &&
                    (ToolCircle == null || ToolCircle.IsChecked != true) &&
                    (ToolBlur == null || ToolBlur.IsChecked != true) &&
                    (ToolText == null || ToolText.IsChecked != true) &&
                    (ToolPen == null || ToolPen.IsChecked != true) &&
                    (ToolStep == null || ToolStep.IsChecked != true))
                    return;

                // Record start point.
                _startPoint = e.GetPosition(DrawingSurface);

                // If text tool is active, create a TextBox for editing (with shadow)
                if (ToolText != null && ToolText.IsChecked == true)
                {
                    // The text box is 300 wide and at least 36 high. It uses the gesture colour
                    // for both text and caret, and Enter inserts new lines, so finishing needs
                    // Ctrl+Enter, Escape or focus loss.
                    var tb = new TextBox
                    {
                        Text = string.Empty,
                        Background = Brushes.Transparent,
                        Foreground = new SolidColorBrush(lineColor),
                        AcceptsReturn = true,
                        FontWeight = FontWeight.Bold,
                        TextWrapping = TextWrapping.Wrap,
                        MinHeight = 36,
                        BorderThickness = new Thickness(0),
                        BorderBrush = Brushes.Transparent,
                        FontSize = 16,
                        CaretBrush = new SolidColorBrush(lineColor),
                        Width = 300,
                        IsHitTestVisible = true,
                        Padding = new Thickness(15, 5, 15, 5),
                    };

                    // Create a shadow TextBlock behind the TextBox.
                    var shadow = new TextBlock
                    {
                        Text = string.Empty,
                        Background = Brushes.Transparent,
                        IsHitTestVisible = false,
                        FontSize = tb.FontSize,
                        Foreground = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                        FontWeight = FontWeight.Bold,
                        TextWrapping = tb.TextWrapping,
                        Padding = tb.Padding,
                        Width = tb.Width
                    };

                    // Wrap the TextBlock and TextBox in a Grid.
                    var container = new Grid { Width = tb.Width, Height = tb.MinHeight };
                    // The shadow is added before the text box, so it is drawn underneath. Its
                    // black at alpha 160 of 255 gives a semi-transparent shadow behind the typed
                    // text.
                    container.Children.Add(shadow);
                    container.Children.Add(tb);
                    // The container's top-left corner is placed at the press point, so text grows
                    // right and down from where the user clicked.
                    Canvas.SetLeft(container, _startPoint.X);
                    Canvas.SetTop(container, _startPoint.Y);

                    // When the user types, update the shadow's text and adjust container's height.
                    tb.TextChanged += (_, __) => Dispatcher.UIThread.Post(() =>
                    {
                        // This work is posted at Render priority instead of running inside
                        // TextChanged. The shadow text and container height are updated from the
                        // queued callback.
                        shadow.Text = tb.Text;
                        AdjustTextBoxHeight(tb);
                        // The Grid is resized to match the text box's adjusted height so the
                        // shadow and editor stay the same size. This only happens while the box is
                        // still parented to a Grid.
                        if (tb.Parent is Grid g)
                            g.Height = tb.Height;
                    }, DispatcherPriority.Render);
                    // Press Ctrl+Enter to finish editing, Escape to finish without keeping focus handling.
                    tb.KeyUp += (s, ke) =>
                    {
                        // Ctrl+Enter and Escape both call FinalizeTextEditing, with true and false
                        // respectively. Plain Enter falls through and is handled by the text box
                        // as a new line.
                        if (ke.Key == Key.Enter && (ke.KeyModifiers & KeyModifiers.Control) != 0)
                        {
                            FinalizeTextEditing(tb, true);
                            ke.Handled = true;
                        }
                        else if (ke.Key == Key.Escape)
                        {
                            FinalizeTextEditing(tb, false);
                            ke.Handled = true;
                        }
                    };

                    // Also finalize on LostFocus.
                    tb.LostFocus += (s, _) => FinalizeTextEditing(tb, true);

                    // The text box itself, not its container Grid, is stored as `_drawingTool`.
                    // Both the guard in this handler and the text check in the release handler
                    // test for a TextBox.
                    _drawingTool = tb;
                    DrawingSurface.Children.Add(container);
                    AdjustTextBoxHeight(tb);
                    // Focus goes to the new box immediately so typing starts without another
                    // click. Later, losing that focus finalizes the text.
                    tb.Focus();
                    e.Handled = true;
                    return; // Skip further processing for text drawing.
                }

                // Capture pointer so we continue receiving events even when leaving the canvas.
                TryCapturePointer(e.Pointer);

                // Capture the initial point for the drawn shape.
                _startPoint = e.GetPosition(DrawingSurface);

                // Create new drawing element based on active tool
                if (ToolLine != null && ToolLine.IsChecked == true)
                {
                    // The line starts with zero length, at the press point for both ends. Pointer
                    // moves then drag its end point.
                    var line = new Line
                    {
                        Stroke = new SolidColorBrush(lineColor),
                        StrokeThickness = thickness,
                        StartPoint = _startPoint,
                        EndPoint = _startPoint,
                        IsHitTestVisible = false,
                        StrokeLineCap = PenLineCap.Round
                    };
                    _drawingTool = line;
                    DrawingSurface.Children.Add(line);
                }
                else if (ToolArrow != null && ToolArrow.IsChecked == true)
                {
                    // No arrow element exists yet. The first move from the captured pointer builds
                    // it, so a press and release without movement leaves nothing on the canvas.
                    _arrowPending = true;
                    _drawingTool = null;
                }
                else if (ToolRect != null && ToolRect.IsChecked == true)
                {
                    // Rectangles and ellipses start at the press point with zero size. The move
                    // handler recomputes their position and size from `_startPoint` on every
                    // event.
                    var rect = new Rectangle
                    {
                        Stroke = new SolidColorBrush(lineColor),
                        StrokeThickness = thickness,
                        Fill = new SolidColorBrush(Colors.Transparent),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(rect, _startPoint.X);
                    Canvas.SetTop(rect, _startPoint.Y);
                    rect.Width = 0;
                    rect.Height = 0;
                    _drawingTool = rect;
                    DrawingSurface.Children.Add(rect);
                }
                else if (ToolCircle != null && ToolCircle.IsChecked == true)
                {
                    // Create ellipse for circle tool
                    var ell = new Ellipse
                    {
                        Stroke = new SolidColorBrush(lineColor),
                        StrokeThickness = thickness,
                        Fill = new SolidColorBrush(Colors.Transparent),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ell, _startPoint.X);
                    Canvas.SetTop(ell, _startPoint.Y);
                    ell.Width = 0;
                    ell.Height = 0;
                    _drawingTool = ell;
                    DrawingSurface.Children.Add(ell);
                }
                else if (ToolBlur != null && ToolBlur.IsChecked == true)
                {
                    // For blur, the background is captured only when no bitmap is cached yet. The
                    // call is not awaited, so the drag can start before the capture finishes.
                    if (_backgroundBitmap == null)
                        CaptureBackgroundAsync();
                    // The blur area is previewed with a thin grey outline in place of the user's
                    // colour and thickness.
                    var previewRect = new Rectangle
                    {
                        Stroke = new SolidColorBrush(Colors.Gray),
                        StrokeThickness = 1,
                        Fill = new SolidColorBrush(Colors.Transparent),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(previewRect, _startPoint.X);
                    Canvas.SetTop(previewRect, _startPoint.Y);
                    previewRect.Width = 0;
                    previewRect.Height = 0;
                    _drawingTool = previewRect;
                    DrawingSurface.Children.Add(previewRect);
                }
                else if (ToolPen != null && ToolPen.IsChecked == true)
                {
                    // Create a PathGeometry and assign it to a Path
                    var pathGeometry = new PathGeometry();
                    // The freehand stroke is one open figure beginning at the press point. Each
                    // pointer move appends a straight segment to it.
                    var figure = new PathFigure
                    {
                        StartPoint = _startPoint,
                        IsClosed = false
                    };
                    pathGeometry.Figures.Add(figure);
                    var path = new Avalonia.Controls.Shapes.Path
                    {
                        Stroke = new SolidColorBrush(lineColor),
                        StrokeThickness = thickness,
                        IsHitTestVisible = false,
                        StrokeLineCap = PenLineCap.Round,
                       
                        Data = pathGeometry
                    };
                    _drawingTool = path;
                    DrawingSurface.Children.Add(path);
                    // This flag is reset on every pen press. The release handler uses it to
                    // discard a stroke that never moved.
                    _hasMoved = false;
                }
                else if (ToolStep != null && ToolStep.IsChecked == true)
                {
                    // A 25×25 border with corner radius 40 is drawn as a filled circle, and it
                    // carries the tag "step".
                    var stepMarker = new Border()
                    {
                        Width = 25, Height = 25, 

                        CornerRadius = new CornerRadius(40),
                        Background = new SolidColorBrush(lineColor),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = true,
                        Tag = "step"
                    };
                    var stepNumber = new TextBlock()
                    {
                        Text = _nextStepNumber.ToString(),
                        Foreground = (lineColor == Colors.White) ? Brushes.Black : Brushes.White,
                        Background = Brushes.Transparent,
                        IsHitTestVisible = true,
                        FontSize = 14,
                        FontWeight = FontWeight.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        Padding = new Thickness(0)
                    };  
                    
                    stepMarker.Child = stepNumber;
                    
                    // The marker is offset by half its size so it is centred on the click. For
                    // example, a click at (100, 80) puts its top-left corner at (87.5, 67.5).
                    Canvas.SetLeft(stepMarker, _startPoint.X - stepMarker.Width / 2);  
                    Canvas.SetTop(stepMarker, _startPoint.Y - stepMarker.Height / 2);  
                    
                    DrawingSurface.Children.Add(stepMarker);
                    _drawingTool = stepMarker;
                    // The number is advanced as soon as the marker is placed. The next step press
                    // shows the following number even though this marker is not pushed to undo
                    // until release.
                    _nextStepNumber++;
                }
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles the pointer moved event on the drawing surface.
        /// </summary>
        private void Surface_PointerMoved(object sender, PointerEventArgs e)
        {
            // A pending arrow is created on the first move from the captured pointer. That first
            // event builds the canvas, adds it to the surface and draws it, then returns.
            if (_arrowPending && e.Pointer == _capturedPointer)
            {
                if (DrawingSurface == null) return;
                var currentPoint = e.GetPosition(DrawingSurface);
                var arrowCanvas = CreateArrowCanvas(_startPoint, currentPoint, lineColor, thickness);
                _drawingTool = arrowCanvas;
                DrawingSurface.Children.Add(arrowCanvas);
                _arrowPending = false;
                UpdateArrowCanvas(arrowCanvas, _startPoint, currentPoint, lineColor, thickness);
                e.Handled = true;
                return;
            }

            if (_drawingTool == null) return;
            // Moves from any pointer other than the captured one are ignored, so a second finger
            // or mouse cannot reshape the current element.
            if (e.Pointer != _capturedPointer) return;

            var point = e.GetPosition(DrawingSurface);
            if (_drawingTool is Line line)
            {
                line.EndPoint = point;
            }
            else if (_drawingTool is Canvas arrowCanvas)
            {
                // Later moves take this branch because the arrow is a Canvas. Each move redraws
                // the arrow from the fixed start point to the current pointer.
                _arrowPending = false;
                UpdateArrowCanvas(arrowCanvas, _startPoint, point, lineColor, thickness);
            }
            else if (_drawingTool is Rectangle rect)
            {
                // The rectangle's free corner is clamped to the background image bounds, or to the
                // surface bounds when there is no image. For example, with bounds 200×200, a start
                // of (50, 50) and a pointer at (−20, 300), the corner becomes (0, 200). That gives
                // left 0, top 50, width 50 and height 150.
                var bounds = BackgroundImage?.Bounds ?? DrawingSurface.Bounds;
                var clampedPoint = new Point(
                    Math.Clamp(point.X, 0, bounds.Width),
                    Math.Clamp(point.Y, 0, bounds.Height)
                );
                // Min and Abs let the rectangle be dragged in any direction while keeping a
                // non-negative width and height.
                double x = Math.Min(_startPoint.X, clampedPoint.X);
                double y = Math.Min(_startPoint.Y, clampedPoint.Y);
                double width = Math.Abs(clampedPoint.X - _startPoint.X);
                double height = Math.Abs(clampedPoint.Y - _startPoint.Y);
                Canvas.SetLeft(rect, x);
                Canvas.SetTop(rect, y);
                rect.Width = width;
                rect.Height = height;
                // The same rectangle type serves both tools. The blur branch additionally
                // refreshes the pixelated preview on every move, using `_pixelSize`.
                if (ToolBlur?.IsChecked == true)
                    UpdatePixelatedRect(rect, _pixelSize);
            }
            else if (_drawingTool is Ellipse ell)
            {
                // Update the ellipse dimensions for circle tool
                double moveX = point.X - _startPoint.X;
                double moveY = point.Y - _startPoint.Y;
                // Unlike the rectangle, the ellipse is not clamped to the image bounds. The Shift
                // square constraint is applied only on release.
                double left = Math.Min(_startPoint.X, point.X);
                double top = Math.Min(_startPoint.Y, point.Y);
                double width = Math.Abs(moveX);
                double height = Math.Abs(moveY);
                Canvas.SetLeft(ell, left);
                Canvas.SetTop(ell, top);
                ell.Width = width;
                ell.Height = height;
            }
            else if (_drawingTool is Avalonia.Controls.Shapes.Path pathShape)
            {
                 {
                    if (!_hasMoved)
                        _hasMoved = true;

                    // Each move adds a segment to the first figure. The stroke is therefore a
                    // polyline through every sampled pointer position, and its smoothness depends
                    // on how often move events arrive.
                    if (pathShape.Data is PathGeometry pathGeom && pathGeom.Figures.Count > 0)
                    {
                        var figure = pathGeom.Figures[0];
                        var segment = new LineSegment { Point = point, IsStroked = true };
                        figure.Segments.Add(segment);
                    }
                }

            }
            e.Handled = true;
        }

        /// <summary>
        /// Handles the pointer released event on the drawing surface.
        /// </summary>
        private void Surface_PointerReleased(object sender, PointerEventArgs e)
        {
            // A release with no element covers an arrow press that never moved. It also covers a
            // release after a press that did nothing. Any pending arrow is cancelled here.
            if (_drawingTool == null)
            {
                if (_arrowPending)
                    _arrowPending = false;
                TryReleasePointer(e.Pointer);
                return;
            }
            // For TextBox drawing, simply finish drawing without pushing to undo.
            if (_drawingTool is TextBox)
            {
                // Text is not pushed to undo at release. Clearing `_drawingTool` here means the
                // text box no longer blocks later presses on the surface.
                _drawingTool = null;
                TryReleasePointer(e.Pointer);
                UpdateUndoRedoButtons();
                e.Handled = true;
                return;
            }

            var endPoint = e.GetPosition(DrawingSurface);

            if (_drawingTool is Line line)
            {
                line.EndPoint = endPoint;
                // Elements are kept non-hit-testable while being drawn so they do not take pointer
                // events from the surface. Enabling hit-testing here lets finished shapes receive
                // pointer input.
                line.IsHitTestVisible = true;
            }
            else if (_drawingTool is Canvas arrowCanvas)
            {
                UpdateArrowCanvas(arrowCanvas, _startPoint, endPoint, lineColor, thickness);
                arrowCanvas.IsHitTestVisible = true;
                // The arrow's child shapes are also made hit-testable, because the Canvas alone
                // does not cover the stroked parts.
                foreach (var child in arrowCanvas.Children)
                {
                    if (child is Shape shape)
                    {
                        shape.IsHitTestVisible = true;
                    }
                }
            }
            else if (_drawingTool is Rectangle rect)
            {
                // This repeats the move handler's clamping, so the final rectangle and blur
                // preview match where the button was released.
                var bounds = BackgroundImage?.Bounds ?? DrawingSurface.Bounds;
                var clampedPoint = new Point(
                    Math.Clamp(endPoint.X, 0, bounds.Width),
                    Math.Clamp(endPoint.Y, 0, bounds.Height)
                );
                double x = Math.Min(_startPoint.X, clampedPoint.X);
                double y = Math.Min(_startPoint.Y, clampedPoint.Y);
                double width = Math.Abs(clampedPoint.X - _startPoint.X);
                double height = Math.Abs(clampedPoint.Y - _startPoint.Y);
                Canvas.SetLeft(rect, x);
                Canvas.SetTop(rect, y);
                rect.Width = width;
                rect.Height = height;
                if (ToolBlur?.IsChecked == true)
                    UpdatePixelatedRect(rect, _pixelSize);
                rect.IsHitTestVisible = true;
            }
            else if (_drawingTool is Ellipse ell)
            {
                double moveX = endPoint.X - _startPoint.X;
                double moveY = endPoint.Y - _startPoint.Y;
                // With Shift held, the ellipse becomes a circle whose diameter is the larger drag
                // distance, anchored at the start point. For example, a start of (100, 100) and an
                // end of (60, 130) give moveX −40 and moveY 30. That makes d 40 with a leftward,
                // downward drag, so the circle sits at (60, 100) with size 40×40.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0)
                {
                    double d = Math.Max(Math.Abs(moveX), Math.Abs(moveY));
                    bool isRight = moveX >= 0;
                    bool isDown = moveY >= 0;
                    double x = isRight ? _startPoint.X : _startPoint.X - d;
                    double y = isDown ? _startPoint.Y : _startPoint.Y - d;
                    Canvas.SetLeft(ell, x);
                    Canvas.SetTop(ell, y);
                    ell.Width = d;
                    ell.Height = d;
                }
                else
                {
                    double left = Math.Min(_startPoint.X, endPoint.X);
                    double top = Math.Min(_startPoint.Y, endPoint.Y);
                    double width = Math.Abs(moveX);
                    double height = Math.Abs(moveY);
                    Canvas.SetLeft(ell, left);
                    Canvas.SetTop(ell, top);
                    ell.Width = width;
                    ell.Height = height;
                }

                ell.IsHitTestVisible = true;
            }
            else if (_drawingTool is Avalonia.Controls.Shapes.Path pathShape)
            {
                // A pen press that never moved leaves a path with no segments. Here it is removed
                // from the surface and not pushed to undo, so a simple click draws nothing.
                if (_hasMoved)
                {
                    pathShape.IsHitTestVisible = true;
                }
                else
                {
                    DrawingSurface.Children.Remove(pathShape);
                    _drawingTool = null;
                    TryReleasePointer(e.Pointer);
                    UpdateUndoRedoButtons();
                    e.Handled = true;
                    return;
                }
            }
            
            // Every other finished element is pushed here, including step markers, which match
            // none of the branches above. Redo history is cleared because a new drawing
            // invalidates it.
            _undoStack.Push(_drawingTool);
            _redoStack.Clear();
            _drawingTool = null;
            // The pointer is released only after the element is recorded. The undo and redo
            // buttons are then refreshed to reflect the new stack contents.
            TryReleasePointer(e.Pointer);
            UpdateUndoRedoButtons();
            e.Handled = true;
        }

        public void DrawingArea(Point startPoint, Point endPoint)
        {
        }
    }
    
    
}
