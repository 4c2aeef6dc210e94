/*
 * Exposes the snap auto-remove period both as a number and as the selected entry of a fixed option
 * list, and keeps the two in step. Changing either one updates the other, writes the number
 * through SettingsStorage and raises change notifications for both. A single shared instance is
 * available through Current.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PriraRen.ViewModels.Storages;

public class PrirarenViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Kept in step with _snapAutoRemove. It is null when the stored number matches no option.
    /// </summary>
    private SnapAutoRemoveOption _selectedSnapAutoRemoveOption;
    private int _snapAutoRemove;

    private readonly SettingsStorage _settingsStorage = new SettingsStorage();

    /// <summary>
    /// Created once when the type initializes, and it reads the stored setting at that point.
    /// </summary>
    public static PrirarenViewModel Current { get; } = new PrirarenViewModel();

    /// <summary>
    /// Each option's Value is the number that gets stored, and 0 stands for never.
    /// </summary>
    public ObservableCollection<SnapAutoRemoveOption> SnapAutoRemoveOptions { get; } = new()
    {
        new SnapAutoRemoveOption("Never", 0),
        new SnapAutoRemoveOption("After 1 Month", 1),
        new SnapAutoRemoveOption("After 3 Months", 3),
        new SnapAutoRemoveOption("After 6 Months", 6),
        new SnapAutoRemoveOption("After 1 Year", 12),
    };

    public SnapAutoRemoveOption SelectedSnapAutoRemoveOption
    {
        get => _selectedSnapAutoRemoveOption;
        set
        {
            if (_selectedSnapAutoRemoveOption != value)
            {
                _selectedSnapAutoRemoveOption = value;
                // A null selection falls back to 1. If the previous value was 3, the
                // SnapAutoRemove setter then selects the one-month option. If the value was
                // already 1, nothing runs and the selection stays null.
                SnapAutoRemove = value?.Value ?? 1;
                OnPropertyChanged(nameof(SelectedSnapAutoRemoveOption));
                OnPropertyChanged(nameof(SnapAutoRemove));
            }
        }
    }

    public int SnapAutoRemove
    {
        get => _snapAutoRemove;
        set
        {
            if (_snapAutoRemove != value)
            {
                _snapAutoRemove = value;
                // Writes the field instead of the property, so the two setters never call each
                // other in a loop. A number with no matching option leaves the selection null.
                _selectedSnapAutoRemoveOption = SnapAutoRemoveOptions.FirstOrDefault(opt => opt.Value == value);
                // Every real change is stored right away, including the one the constructor makes.
                _settingsStorage.SetSnapAutoRemove(value);
                OnPropertyChanged(nameof(SnapAutoRemove));
                OnPropertyChanged(nameof(SelectedSnapAutoRemoveOption));
            }
        }
    }
    
    public PrirarenViewModel()
    {
        // Initialize SnapAutoRemove from the stored setting
        SnapAutoRemove = _settingsStorage.GetSnapAutoRemove();
        // Needed when the stored value is 0. The field already holds 0, so the SnapAutoRemove
        // setter did nothing and the selection would otherwise stay null.
        SelectedSnapAutoRemoveOption =
            SnapAutoRemoveOptions.FirstOrDefault(opt => opt.Value == SnapAutoRemove);
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>
/// An immutable pair of display name and stored number, used as the items of SnapAutoRemoveOptions.
/// </summary>
public class SnapAutoRemoveOption
{
    public string Name { get; }
    public int Value { get; }

    public SnapAutoRemoveOption(string name, int value)
    {
        Name = name;
        Value = value;
    }
}
