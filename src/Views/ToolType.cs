namespace PriraRen.Views;

/// <summary>
/// The drawing tools PaintCanvas knows.
/// </summary>
public enum ToolType
{
    Pen,
    Line,
    Arrow,
    Rectangle,
    Ellipse,
    Pixelate
}
