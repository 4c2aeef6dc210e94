/*
 * Keeps the settings in a settings.json file under the user's application data folder, with a
 * cached copy in memory. Getters read only the cache. Every setter first reloads the file, changes
 * one value, then writes the whole object back. Because of that reload, values changed on disk
 * since the last read are kept rather than overwritten by the cache.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriraRen.ViewModels.Storages
{
    public class SettingsStorage
    {
        private readonly string _settingsPath;
        /// <summary>
        /// Can be stale between setter calls, since getters never re-read the file.
        /// </summary>
        private Settings _settings;

        public SettingsStorage()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PriraRen");

            // Does nothing if the folder already exists. Without it, the first Save would fail on
            // a missing directory.
            Directory.CreateDirectory(folder);
            _settingsPath = Path.Combine(folder, "settings.json");
            _settings = Load();
        }

        public Settings Load()
        {
            // A missing file gives defaults, and nothing is written until some setter calls Save.
            if (File.Exists(_settingsPath))
            {
                var json = File.ReadAllText(_settingsPath);
                // Keys absent from the file keep their initializer defaults. A file holding the
                // JSON literal null deserializes to null and falls back to defaults. Malformed
                // JSON throws, which also escapes the constructor.
                return JsonSerializer.Deserialize<Settings>(json) ?? new Settings();
            }
            else
            {
                return new Settings();
            }
        }

        /// <summary>
        /// Writes the cached object, not an argument, replacing the file's whole contents.
        /// </summary>
        public void Save()
        {
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(_settingsPath, json);
        }

        // -- Hotkeys --
        public string GetPrimaryHotkey() => _settings.PrimaryHotkey;
        public string GetSecondaryHotkey() => _settings.SecondaryHotkey;
        /// <summary>
        /// The reload comes before the change because mutating the stale cache and saving would
        /// revert any fields another writer changed in the file.
        /// </summary>
        public void SetPrimaryHotkey(string hotkey) { _settings = Load(); _settings.PrimaryHotkey = hotkey; Save(); }
        public void SetSecondaryHotkey(string hotkey) { _settings = Load(); _settings.SecondaryHotkey = hotkey; Save(); }

        // -- Appearance --
        public string GetLineColor() => _settings.LineColor;
        public double GetThickness() => _settings.Thickness;

        public int GetSnapAutoRemove() => _settings.SnapAutoRemove;
        public void SetSnapAutoRemove(int value) { _settings = Load(); _settings.SnapAutoRemove = value; Save(); }

        public void SetLineColor(string color) { _settings = Load(); _settings.LineColor = color; Save(); }
        public void SetThickness(double thickness) { _settings = Load(); _settings.Thickness = thickness; Save(); }

        // -- Launch history --
        public bool GetHasLaunchedBefore() => _settings.HasLaunchedBefore;
        public void SetHasLaunchedBefore(bool value) { _settings = Load(); _settings.HasLaunchedBefore = value; Save(); }

        // -- S3 provider state --
        public void SetS3(S3Config s3) { _settings = Load(); _settings.S3 = s3; Save(); }
        public bool GetS3IsEnabled() => _settings.S3.IsEnabled;
        public void SetS3IsEnabled(bool value) { _settings = Load(); _settings.S3.IsEnabled = value; Save(); }

        // -- R2 provider state --
        public bool GetR2IsEnabled() => _settings.R2.IsEnabled;
        public void SetR2IsEnabled(bool value) { _settings = Load(); _settings.R2.IsEnabled = value; Save(); }
    }
}
