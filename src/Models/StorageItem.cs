using Avalonia.Controls;

namespace PriraRen.Models;

/// <summary>
/// One storage of the Settings tab: its name in the list and the view shown beside it.
/// </summary>
public class StorageItem
{
    public string Name { get; set; } = string.Empty;
    public Control? View { get; set; }
}
