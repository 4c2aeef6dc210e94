/*
 * Holds a fixed list of three storage entries, each pairing a display name with its own view
 * instance, and tracks which entry is selected, raising PropertyChanged on each change so bound UI
 * follows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PriraRen.Models;
using PriraRen.Views.Storages;


namespace PriraRen.ViewModels;

public class SettingsViewModel : INotifyPropertyChanged
{
    private StorageItem _selectedStorage;
    public StorageItem SelectedStorage
    {
        get => _selectedStorage;
        set
        {
            // Assigning the already selected item raises no notification.
            if (_selectedStorage != value)
            {
                _selectedStorage = value;
                OnPropertyChanged();
            }
        }
    }

    public ObservableCollection<StorageItem> Storages { get; } = new();

    public SettingsViewModel()
    {
        Storages.Add(new StorageItem { Name = "Priraren", View = new Priraren() });
        Storages.Add(new StorageItem { Name = "Amazon S3", View = new AmazonS3() });
        Storages.Add(new StorageItem { Name = "Cloudflare R2", View = new CloudflareR2() });
        // Three items were just added, so the first entry starts selected.
        if (Storages.Count > 0)
        {
            SelectedStorage = Storages[0];
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, such as "SelectedStorage".
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
