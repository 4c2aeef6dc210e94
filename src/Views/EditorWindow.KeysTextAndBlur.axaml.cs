/*
 * Partial EditorWindow code that maps keyboard shortcuts to editor actions, commits in-place text
 * edits as shadowed text groups, and provides bitmap helpers for cropping, pixelating, blurring
 * and saving the edited image. CaptureBackgroundAsync records the displayed background bitmap and
 * its pixel-per-unit scale in _backgroundBitmap, _bitmapScaleX and _bitmapScaleY, and
 * UpdatePixelatedRect reads those fields, so it does nothing until the capture has run.
 * FinalizeTextEditing shares _undoStack, _redoStack and _drawingTool with the rest of the window
 * and refreshes the undo and redo buttons after each commit or cancel. SaveImage captures the
 * editor, asks for a destination, writes PNG data, shows a notification and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PriraRen.ViewModels;
using Path = System.IO.Path;
using Size = Avalonia.Size;
using SKBitmap = SkiaSharp.SKBitmap;
using SKCanvas = SkiaSharp.SKCanvas;
using SKEncodedImageFormat = SkiaSharp.SKEncodedImageFormat;
using SKImage = SkiaSharp.SKImage;
using SKImageFilter = SkiaSharp.SKImageFilter;
using SKImageInfo = SkiaSharp.SKImageInfo;
using SKPaint = SkiaSharp.SKPaint;
using SKSurface = SkiaSharp.SKSurface;
using Avalonia.Interactivity;

namespace PriraRen.Views;

public partial class EditorWindow : Window
{
    public async void SaveImage(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The screen is resolved before the picker opens, and its scaling falls back to 2 when no
        // screen can be found.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        var screenScaling = screen?.Scaling ?? 2;
        // The editor is captured before the picker dialog is shown.
        using var bitmap = await CaptureEditorAsync();
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = " Save Screenshot",
                SuggestedFileName = GenerateImageName(),
                DefaultExtension = ".png",
                FileTypeChoices = new[]
                {
                    FilePickerFileTypes.ImagePng
                }
            });

        // A cancelled picker returns null, so nothing is written and the window stays open.
        if (file is not null)
        {
            byte[] pngData = CompressBitmapToPng(bitmap, false, screenScaling);

            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(pngData);
            var resultWindow = new Notification();
            resultWindow.SetValues("Saved Image", "Save to Destination.");
            // After a successful write, the notification is placed on the same screen as the
            // editor, and then the editor closes itself.
            PlaceAtBottomRight(resultWindow, screen);
            resultWindow.Show();
            Close();
        }
    }

    /// <summary>
    /// Command shortcuts use Meta on macOS and Control elsewhere.
    /// </summary>
    private static KeyModifiers PlatformCommandKey =>
        OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While a TextBox has focus, letters are left to the text being typed, so they do not
        // switch tools.
        if (FocusManager?.GetFocusedElement() is TextBox)
            return;
        base.OnKeyDown(e);
        // Branch order matters: the modifier combinations are tested first. Ctrl+C copies, and
        // only a C that fails the exact-modifier test falls through to the circle tool; S works
        // the same way for save and step. The single-letter tool branches ignore modifiers, so
        // Ctrl+D or Shift+D also selects the pen. Ctrl+Shift+U uses HasFlag, so extra modifiers
        // still trigger upload.
        if (e.Key == Key.U && e.KeyModifiers.HasFlag(PlatformCommandKey) && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            UploadImage(null, new Avalonia.Interactivity.RoutedEventArgs());
        }
        else if (e.Key == Key.C && e.KeyModifiers == PlatformCommandKey)
        {
            CopyImage(null, new Avalonia.Interactivity.RoutedEventArgs());
        }
        else if (e.Key == Key.S && e.KeyModifiers == PlatformCommandKey)
        {
            SaveImage(null, new Avalonia.Interactivity.RoutedEventArgs());
        }
        else if (e.Key == Key.Z && e.KeyModifiers == PlatformCommandKey)
        {
            PerformUndo();
        }
        else if (e.Key == Key.Y && e.KeyModifiers == PlatformCommandKey)
        {
            PerformRedo();
        }
        else if (e.Key == Key.D)
        {
            ToolPen.IsChecked = true;
            ToolPen.Focus();
        }
        else if (e.Key == Key.A)
        {
            ToolArrow.IsChecked = true;
            ToolArrow.Focus();
        }
        else if (e.Key == Key.C)
        {
            ToolCircle.IsChecked = true;
            ToolCircle.Focus();
        }
        else if (e.Key == Key.E)
        {
            ToolLine.IsChecked = true;
            ToolLine.Focus();
        }
        else if (e.Key == Key.R)
        {
            ToolRect.IsChecked = true;
            ToolRect.Focus();
        }
        else if (e.Key == Key.T)
        {
            ToolText.IsChecked = true;
            ToolText.Focus();
        }
        // Blur and step are Pro-only: their keys work only while the tool is enabled.
        else if (e.Key == Key.B && ToolBlur.IsEnabled)
        {
            ToolBlur.IsChecked = true;
            ToolBlur.Focus();
        }
        else if (e.Key == Key.S && ToolStep.IsEnabled)
        {
            ToolStep.IsChecked = true;
            ToolStep.Focus();
        }
        else if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    public LoginViewModel? LoginVm => (Application.Current as App)?.SharedAppViewModel?.LoginVm;
    public EditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This assumes DataContext has been set to an EditorViewModel; the cast throws for any other
    /// type.
    /// </summary>
    private EditorViewModel Vm => (EditorViewModel)DataContext!;

    /// <summary>
    /// Commits or discards an in-place TextBox. When accept is true and the text is not blank, a
    /// static shadowed copy is placed at the same canvas position and recorded for undo; otherwise
    /// the box is simply removed.
    /// </summary>
    private void FinalizeTextEditing(TextBox tb, bool accept)
    {
        try
        {
            if (DrawingSurface == null)
                return;

            // If the TextBox is wrapped in a Grid, remove the Grid instead
            var parentGrid = tb.Parent as Control;
            // The element to remove is the TextBox's wrapping parent when that parent sits on the
            // surface, else the TextBox itself. When neither is on the surface, the edit was
            // already finalized, and the method returns without adding anything.
            if (parentGrid != null && DrawingSurface.Children.Contains(parentGrid))
            {
                DrawingSurface.Children.Remove(parentGrid);
            }
            else if (DrawingSurface.Children.Contains(tb))
            {
                DrawingSurface.Children.Remove(tb);
            }
            else
            {
                return;
            }

            if (accept && !string.IsNullOrWhiteSpace(tb.Text))
            {
                var strokeBrush = new SolidColorBrush(lineColor);
                // The shadow is black at alpha 160, offset by one unit right and down. It is added
                // to the Grid before the visible text so that it renders beneath it.
                var shadowBrush = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));

                var finalText = new TextBlock
                {
                    Text = tb.Text,
                    Foreground = strokeBrush,
                    Background = Brushes.Transparent,
                    IsHitTestVisible = true,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    MinHeight = 36,
                    FontSize = tb.FontSize,
                    Width = tb.Width,
                    FontWeight = FontWeight.Bold,
                    Padding = tb.Padding
                };

                var shadowText = new TextBlock
                {
                    Text = tb.Text,
                    Foreground = shadowBrush,
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false,
                    TextWrapping = finalText.TextWrapping,
                    MinHeight = finalText.MinHeight,
                    FontSize = finalText.FontSize,
                    FontWeight = finalText.FontWeight,
                    Padding = finalText.Padding,
                    Margin = new Thickness(1, 1, 0, 0)
                };

                var group = new Grid
                {
                    Width = finalText.Width,
                    Height = Math.Max(finalText.MinHeight, finalText.DesiredSize.Height)
                };
                group.Children.Add(shadowText);
                group.Children.Add(finalText);

                // Recover geometry
                double left, top;
                // When the TextBox sits directly on the surface, its parent is the surface itself,
                // so the position is read from the TextBox instead.
                if (parentGrid != null && parentGrid != DrawingSurface)
                {
                    left = Canvas.GetLeft(parentGrid);
                    top = Canvas.GetTop(parentGrid);
                }
                else
                {
                    left = Canvas.GetLeft(tb);
                    top = Canvas.GetTop(tb);
                }

                // Canvas.GetLeft and Canvas.GetTop return NaN when no position was set, and such
                // coordinates fall back to 0.
                Canvas.SetLeft(group, double.IsNaN(left) ? 0 : left);
                Canvas.SetTop(group, double.IsNaN(top) ? 0 : top);

                DrawingSurface.Children.Add(group);
                _undoStack.Push(group);
                // A new committed action makes the redo history stale, so it is cleared.
                _redoStack.Clear();
                UpdateUndoRedoButtons();
            }
            else
            {
                if (_drawingTool == tb)
                    _drawingTool = null;

                UpdateUndoRedoButtons();
            }
        }
        catch
        {
        }
        finally
        {
            // This clears the active-tool reference on every path, including the early returns and
            // any exception.
            if (_drawingTool == tb)
                _drawingTool = null;
        }
    }


    private void UpdateUndoRedoButtons()
    {
        if (BtnUndo != null)
            BtnUndo.IsEnabled = CanUndo;
        if (BtnRedo != null)
            BtnRedo.IsEnabled = CanRedo;
    }

    private Bitmap CropBitmap(Bitmap source, int pixelX, int pixelY, int pixelWidth, int pixelHeight)
    {
        // Non-positive sizes return the source instance itself, so the caller may receive the same
        // object it passed in.
        if (pixelWidth <= 0 || pixelHeight <= 0) return source;

        // Bounds check
        pixelX = Math.Max(0, Math.Min(pixelX, source.PixelSize.Width - 1));
        // The origin is clamped into the bitmap, and then the size is cut to fit. For example, a
        // 100-pixel-wide source with x=90 and width=30 yields width=10.
        pixelY = Math.Max(0, Math.Min(pixelY, source.PixelSize.Height - 1));
        pixelWidth = Math.Min(pixelWidth, source.PixelSize.Width - pixelX);
        pixelHeight = Math.Min(pixelHeight, source.PixelSize.Height - pixelY);

        if (pixelWidth <= 0 || pixelHeight <= 0) return source;

        var cropped = new WriteableBitmap(
            new PixelSize(pixelWidth, pixelHeight),
            source.Dpi,
            source.Format ?? PixelFormat.Bgra8888);

        using (var destLock = cropped.Lock())
        {
            // The buffer size passed is RowBytes times the cropped height, which matches the
            // locked destination exactly.
            source.CopyPixels(
                new PixelRect(pixelX, pixelY, pixelWidth, pixelHeight),
                destLock.Address,
                destLock.RowBytes * pixelHeight,
                destLock.RowBytes);
        }

        return cropped;
    }

    /// <summary>
    /// Pixelates by downscaling and then upscaling: a 100x50 source with blockSize 10 is drawn into
    /// 10x5 and stretched back to 100x50. The width/blockSize term is floored at 1 pixel. blockSize
    /// 1 or less returns the source unchanged.
    /// </summary>
    private Bitmap PixelateBitmap(Bitmap source, int blockSize)
    {
        var width = source.PixelSize.Width;
        var height = source.PixelSize.Height;
        if (width <= 0 || height <= 0 || blockSize <= 1) return source;
        using var small = new RenderTargetBitmap(
            new PixelSize(Math.Max(1, width / blockSize), Math.Max(1, height / blockSize)),
            new Vector(96, 96));
        using (var ctx = small.CreateDrawingContext(true))
            ctx.DrawImage(source, new Rect(0, 0, small.PixelSize.Width, small.PixelSize.Height));
        var result = new RenderTargetBitmap(
            new PixelSize(width, height),
            new Vector(96, 96));
        using (var ctx = result.CreateDrawingContext(true))
            ctx.DrawImage(small, new Rect(0, 0, width, height));
        return result;
    }


    public async Task CaptureBackgroundAsync()
    {
        // The empty Render-priority dispatch lets pending layout run first, so
        // BackgroundImage.Bounds reflects the displayed size.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
        }, DispatcherPriority.Render);
        if (BackgroundImage == null || BackgroundImage.Source is not Bitmap bmp)
            return;
        var bounds = BackgroundImage.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;
        _backgroundBitmap = bmp;
        // Each scale is source pixels per displayed unit. For example, a 2880-pixel-wide bitmap
        // shown 1440 units wide gives 2, which maps canvas coordinates to bitmap pixels.
        _bitmapScaleX = bmp.PixelSize.Width / bounds.Width;
        _bitmapScaleY = bmp.PixelSize.Height / bounds.Height;
    }

    private void AdjustTextBoxHeight(TextBox t)
    {
        if (double.IsNaN(t.Width) || t.Width <= 0) return;
        t.InvalidateMeasure();
        // Measuring with unbounded height at the fixed width lets wrapped text report its full
        // height. The height then becomes that height plus the vertical padding, but never less
        // than MinHeight.
        t.Measure(new Size(t.Width, double.PositiveInfinity));
        var textBlock = t.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        var textHeight = textBlock?.DesiredSize.Height ?? t.DesiredSize.Height;
        var paddingTotal = t.Padding.Top + t.Padding.Bottom;
        t.Height = Math.Max(t.MinHeight, textHeight + paddingTotal);
    }


    private Bitmap BlurBitmap(Bitmap source, float sigma)
    {
        if (source.PixelSize.Width <= 0 || source.PixelSize.Height <= 0 || sigma <= 0)
            return source;

        // The Avalonia bitmap is round-tripped through encoded bytes into a SkiaSharp bitmap. If
        // decoding fails, the source is returned unblurred.
        using var ms = new MemoryStream();
        source.Save(ms);
        ms.Position = 0;
        using var skBmp = SKBitmap.Decode(ms);
        if (skBmp is null)
            return source;
        using var img = SKImage.FromBitmap(skBmp);

        using var surface = SKSurface.Create(
            new SKImageInfo(skBmp.Width, skBmp.Height));
        SKCanvas canvas = surface.Canvas;
        canvas.Clear();
        using var paint = new SKPaint
        {
            ImageFilter = SKImageFilter.CreateBlur(sigma, sigma),
            IsAntialias = true
        };
        canvas.DrawImage(img, 0, 0, paint);
        canvas.Flush();
        using var snapshot = surface.Snapshot();
        using var blurred = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        using var outMs = new MemoryStream();
        blurred.SaveTo(outMs);
        outMs.Position = 0;
        return new Bitmap(outMs);
    }


    private void UpdatePixelatedRect(Rectangle rect, int requestedBlockSize)
    {
        // The block size is fixed at 12, and requestedBlockSize is not read.
        const int blockSize = 12;
        if (DrawingSurface == null || _backgroundBitmap is null) return;
        var displayedLeft = (int)Math.Round(Canvas.GetLeft(rect));
        var displayedTop = (int)Math.Round(Canvas.GetTop(rect));
        var displayedWidth = (int)Math.Round(rect.Width);
        var displayedHeight = (int)Math.Round(rect.Height);
        // Rectangles narrower or shorter than half a block (6 units) are shown transparent instead
        // of pixelated.
        if (displayedWidth < blockSize / 2 || displayedHeight < blockSize / 2)
        {
            rect.Fill = Brushes.Transparent;
            return;
        }

        // Edges are snapped outward to a 12-unit grid in canvas space, so the blocks stay put as
        // the rectangle moves or resizes. For example, left=30 and width=50 give alignedLeft=24,
        // alignedRight=((30+50+11)/12)*12=84, alignedWidth=60 and cols=5.
        var alignedLeft = (displayedLeft / blockSize) * blockSize;
        var alignedTop = (displayedTop / blockSize) * blockSize;
        var alignedRight = ((displayedLeft + displayedWidth + blockSize - 1) / blockSize) * blockSize;
        var alignedBottom = ((displayedTop + displayedHeight + blockSize - 1) / blockSize) * blockSize;
        var alignedWidth = alignedRight - alignedLeft;
        var alignedHeight = alignedBottom - alignedTop;
        var cols = alignedWidth / blockSize;
        var rows = alignedHeight / blockSize;
        if (cols <= 0 || rows <= 0)
        {
            rect.Fill = Brushes.Transparent;
            return;
        }

        using var pixelGrid = new RenderTargetBitmap(new PixelSize(alignedWidth, alignedHeight), new Vector(96, 96));
        using (var ctx = pixelGrid.CreateDrawingContext(true))
        {
            for (var row = 0; row < rows; row++)
            {
                for (var col = 0; col < cols; col++)
                {
                    // Each cell takes the colour of one source pixel at its centre. The first cell
                    // above has a centre X of 24+6=30, which is scaled by _bitmapScaleX and
                    // clamped inside the bitmap.
                    var cellCenterX = alignedLeft + (col * blockSize) + (blockSize / 2);
                    var cellCenterY = alignedTop + (row * blockSize) + (blockSize / 2);
                    var srcX = (int)(cellCenterX * _bitmapScaleX);
                    var srcY = (int)(cellCenterY * _bitmapScaleY);
                    srcX = Math.Clamp(srcX, 0, _backgroundBitmap.PixelSize.Width - 1);
                    srcY = Math.Clamp(srcY, 0, _backgroundBitmap.PixelSize.Height - 1);
                    ctx.DrawImage(
                        _backgroundBitmap,
                        new Rect(srcX, srcY, 1, 1),
                        new Rect(col * blockSize, row * blockSize, blockSize, blockSize)
                    );
                }
            }
        }

        // The aligned grid is cropped back to the rectangle's own extent; in the example,
        // offsetX=30-24=6.
        var offsetX = displayedLeft - alignedLeft;
        var offsetY = displayedTop - alignedTop;
        var finalPixelated = new RenderTargetBitmap(new PixelSize(displayedWidth, displayedHeight), new Vector(96, 96));
        using (var ctx = finalPixelated.CreateDrawingContext(true))
        {
            ctx.DrawImage(
                pixelGrid,
                new Rect(offsetX, offsetY, displayedWidth, displayedHeight),
                new Rect(0, 0, displayedWidth, displayedHeight)
            );
        }

        var brush = new ImageBrush(finalPixelated)
        {
            Stretch = Stretch.Fill
        };
        rect.Fill = brush;
        // Nearest-neighbour interpolation keeps the block edges sharp when the brush is drawn.
        RenderOptions.SetBitmapInterpolationMode(rect, Avalonia.Media.Imaging.BitmapInterpolationMode.None);
        rect.StrokeThickness = 0;
        rect.IsVisible = true;
    }
}
