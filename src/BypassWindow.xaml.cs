/*
 * Builds a list of executables from registry uninstall entries, running processes and the
 * previously stored exclusions, then lets the user check which ones connect directly.
 * ReloadCatalog merges the three sources into _catalog and marks stored paths as selected.
 * ApplyFilter copies the matching part of _catalog into _visibleItems, which the list is bound to.
 * Every change (reload, checkbox, manual add, clear, done) ends in Save, which rewrites the store
 * with the checked catalog entries. _catalog is the single source of truth for counts and saving,
 * and the filtered view only mirrors it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ElbeZo.Windows.Services;

namespace ElbeZo.Windows;

public partial class BypassWindow
{
    private readonly BypassStore _store;
    private readonly UiSettingsStore _uiSettingsStore = new();
    /// <summary>
    /// Bound to AppsList once in the constructor and refilled in place by ApplyFilter, so the
    /// binding never has to be reassigned.
    /// </summary>
    private readonly ObservableCollection<DiscoverableApp> _visibleItems = [];
    /// <summary>
    /// Replaced as a whole on reload and on manual add, and read by Save and UpdateSelectedCount
    /// instead of the filtered view.
    /// </summary>
    private List<DiscoverableApp> _catalog = [];
    /// <summary>
    /// Overwritten from settings in the constructor; any value other than "ru" makes Localize
    /// return English.
    /// </summary>
    private string _language = "ru";
    private bool IsRussian => _language == "ru";

    public BypassWindow(BypassStore store)
    {
        InitializeComponent();
        _store = store;
        // Loaded before ApplyLanguage and ReloadCatalog because both call Localize, including the
        // source labels stored on catalog entries.
        _language = _uiSettingsStore.LoadLanguage();
        AppsList.ItemsSource = _visibleItems;
        SearchBox.Text = string.Empty;
        ApplyLanguage();
        // ReloadCatalog ends with Save, so opening the window already rewrites the store.
        ReloadCatalog();
    }

    private string Localize(string ru, string en) => IsRussian ? ru : en;
    private void ApplyLanguage()
    {
        Title = Localize("Исключения приложений", "App exclusions");
        TitleText.Text = Title;
        InfoText.Text = Localize("Выбранные программы идут напрямую, мимо защищённого соединения. Изменения применяются при следующем подключении.", "Selected applications connect directly, outside the secure connection. Changes apply on the next connection.");
        SearchBox.ToolTip = Localize("Поиск по списку приложений", "Search the applications list");
        ReloadButton.Content = Localize("Обновить список", "Reload list");
        AddButton.Content = Localize("Добавить вручную…", "Add manually…");
        ClearSelectedButton.Content = Localize("Снять отмеченные", "Clear selected");
        DoneButton.Content = Localize("Готово", "Done");
        // At construction _catalog is still empty, so this shows a count of 0 of 0 until
        // ReloadCatalog refreshes it.
        UpdateSelectedCount();
    }

    private void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        ReloadCatalog();
    }

    private void ReloadCatalog()
    {
        // The registry and process scans run synchronously on the UI thread; the finally block
        // resets the cursor even when Load or a scan throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var stored = _store.Load();
            // Case-insensitive, so a stored "C:\App\a.exe" still marks a discovered "c:\app\A.EXE"
            // as selected.
            var selected = stored
                .Select(static item => item.ProcessPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var discovered = DiscoverApplications();
            // Stored paths that discovery did not find, such as an executable that is neither
            // registered nor running, are appended so they stay listed and checked.
            foreach (var item in stored.Where(item => !string.IsNullOrWhiteSpace(item.ProcessPath) &&
                !discovered.Any(app => string.Equals(app.ProcessPath, item.ProcessPath, StringComparison.OrdinalIgnoreCase))))
            {
                discovered.Add(new DiscoverableApp
                {
                    DisplayName = string.IsNullOrWhiteSpace(item.DisplayName) ? System.IO.Path.GetFileNameWithoutExtension(item.ProcessPath) : item.DisplayName,
                    ProcessPath = item.ProcessPath,
                    SourceLabel = Localize("Добавлено вручную", "Added manually")
                });
            }

            // The Select sets IsSelected as a side effect on each entry; sorting by path after
            // name keeps entries with equal names in a fixed order.
            _catalog = discovered
                .Select(app =>
                {
                    app.IsSelected = selected.Contains(app.ProcessPath);
                    return app;
                })
                .OrderBy(app => app.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(app => app.ProcessPath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            ApplyFilter();
            // Saving right after a reload rewrites the store with the selected catalog entries
            // only. A stored path that is blank is skipped by the loop above, so it is dropped
            // from the store here.
            Save();
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private List<DiscoverableApp> DiscoverApplications()
    {
        // Keyed by full path ignoring case, and registry entries are added first, so an app that
        // is both installed and running keeps the registry name and the Installed label.
        var map = new Dictionary<string, DiscoverableApp>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in EnumerateRegistryApps())
        {
            Add(app.DisplayName, app.ProcessPath, Localize("Установлено", "Installed"));
        }
        foreach (var app in EnumerateRunningApps())
        {
            Add(app.DisplayName, app.ProcessPath, Localize("Запущено сейчас", "Running now"));
        }
        return map.Values.ToList();

        void Add(string displayName, string processPath, string source)
        {
            if (string.IsNullOrWhiteSpace(processPath)) return;
            string full;
            // GetFullPath throws on malformed input, which drops the entry; surrounding quotes are
            // removed first so a quoted registry path still resolves.
            try { full = System.IO.Path.GetFullPath(processPath.Trim().Trim('"')); }
            catch { return; }
            if (!System.IO.File.Exists(full) || !full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
            var fileName = System.IO.Path.GetFileName(full);
            // Uninstaller, setup and updater executables are dropped by file name so they never
            // appear as choices.
            if (fileName.StartsWith("unins", StringComparison.OrdinalIgnoreCase) ||
                fileName.StartsWith("uninstall", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("setup.exe", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("updater.exe", StringComparison.OrdinalIgnoreCase)) return;
            if (map.ContainsKey(full)) return;
            map[full] = new DiscoverableApp
            {
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? System.IO.Path.GetFileNameWithoutExtension(full) : displayName.Trim(),
                ProcessPath = full,
                SourceLabel = source
            };
        }
    }

    private IReadOnlyList<(string DisplayName, string ProcessPath)> EnumerateRegistryApps()
    {
        var result = new List<(string, string)>();
        // Both hives are read through both registry views, giving four passes over the same
        // uninstall key path.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                RegistryKey? baseKey = null;
                RegistryKey? uninstallKey = null;
                try
                {
                    baseKey = RegistryKey.OpenBaseKey(hive, view);
                    uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // This continue still runs the finally block, so the base key is disposed.
                    if (uninstallKey is null) continue;
                    foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        using var subKey = uninstallKey.OpenSubKey(subKeyName);
                        if (subKey is null) continue;
                        var displayName = subKey.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(displayName)) continue;
                        // The DisplayIcon path is preferred; the install folder is scanned only
                        // when it does not name an existing file.
                        var displayIcon = NormalizeExePath(subKey.GetValue("DisplayIcon") as string);
                        if (!string.IsNullOrWhiteSpace(displayIcon))
                        {
                            result.Add((displayName, displayIcon));
                            continue;
                        }
                        var installLocation = FindExecutableInDirectory(subKey.GetValue("InstallLocation") as string, displayName);
                        if (!string.IsNullOrWhiteSpace(installLocation))
                        {
                            result.Add((displayName, installLocation));
                        }
                    }
                }
                catch
                {
                    // Skip unreadable hives/views.
                }
                finally
                {
                    uninstallKey?.Dispose();
                    baseKey?.Dispose();
                }
            }
        }
        return result;
    }

    private IReadOnlyList<(string DisplayName, string ProcessPath)> EnumerateRunningApps()
    {
        var result = new List<(string, string)>();
        // Reading MainModule can throw for protected processes; the catch is per process, so one
        // failure skips only that process, and each Process is disposed.
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var path = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(path)) continue;
                // The main window title is used as the name when present, otherwise the file name,
                // e.g. "notepad" for C:\Windows\notepad.exe.
                var displayName = string.IsNullOrWhiteSpace(process.MainWindowTitle)
                    ? System.IO.Path.GetFileNameWithoutExtension(path)
                    : process.MainWindowTitle.Trim();
                result.Add((displayName, path));
            }
            catch
            {
                // Access denied for protected processes.
            }
            finally
            {
                process.Dispose();
            }
        }
        return result;
    }

    private static string? NormalizeExePath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim().Trim('"');
        var comma = value.IndexOf(',');
        // DisplayIcon values may carry an icon index, so "C:\App\app.exe,0" becomes
        // "C:\App\app.exe"; the result can still be a non-executable file, which Add then rejects.
        if (comma > 0) value = value[..comma];
        return System.IO.File.Exists(value) ? value : null;
    }

    /// <summary>
    /// Returns the first top-level executable whose name contains the display name, e.g. "Foo"
    /// picks "FooApp.exe" over "bar.exe"; otherwise the first file listed, or null on any I/O
    /// error.
    /// </summary>
    private static string? FindExecutableInDirectory(string? directory, string? displayName)
    {
        if (string.IsNullOrWhiteSpace(directory) || !System.IO.Directory.Exists(directory)) return null;
        try
        {
            var exeFiles = System.IO.Directory.GetFiles(directory, "*.exe", System.IO.SearchOption.TopDirectoryOnly);
            if (exeFiles.Length == 0) return null;
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                var normalized = displayName.Trim();
                var preferred = exeFiles.FirstOrDefault(path =>
                    System.IO.Path.GetFileNameWithoutExtension(path).Contains(normalized, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(preferred)) return preferred;
            }
            return exeFiles.FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var search = SearchBox.Text.Trim();
        // An empty search shows the whole catalog; names match culture-aware and paths match
        // ordinally, both ignoring case.
        var filtered = string.IsNullOrWhiteSpace(search)
            ? _catalog
            : _catalog.Where(discoverableApp =>
                discoverableApp.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                discoverableApp.ProcessPath.Contains(search, StringComparison.OrdinalIgnoreCase))
                .ToList();

        // Clearing and re-adding keeps the same collection instance the list is bound to.
        _visibleItems.Clear();
        foreach (var item in filtered)
        {
            _visibleItems.Add(item);
        }

        // The count always covers the full catalog, so hidden checked entries still count.
        UpdateSelectedCount();
    }

    private void AppCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Each checkbox change rewrites the whole store from the catalog's checked entries.
        Save();
        UpdateSelectedCount();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Localize("Выберите приложение для прямого подключения", "Choose an application for direct access"),
            Filter = Localize("Приложения Windows (*.exe)|*.exe", "Windows applications (*.exe)|*.exe"),
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        foreach (var selectedPath in dialog.FileNames)
        {
            // A file already in the catalog is only checked; new files skip the discovery filters,
            // so any chosen executable is accepted.
            var fullPath = System.IO.Path.GetFullPath(selectedPath);
            var existing = _catalog.FirstOrDefault(item => string.Equals(item.ProcessPath, fullPath, StringComparison.OrdinalIgnoreCase));

            if (existing is not null)
            {
                existing.IsSelected = true;
                continue;
            }

            _catalog.Add(new DiscoverableApp
            {
                DisplayName = System.IO.Path.GetFileNameWithoutExtension(fullPath),
                ProcessPath = fullPath,
                SourceLabel = Localize("Добавлено вручную", "Added manually"),
                IsSelected = true
            });
        }

        // Sorted by name only, unlike ReloadCatalog, which also orders by path.
        _catalog = _catalog
            .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The list and count are refreshed before the store is written.
        ApplyFilter();
        Save();
    }

    private void ClearSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _catalog.Where(item => item.IsSelected))
        {
            // Setting IsSelected raises PropertyChanged, so checkboxes of visible items update
            // without rebuilding them.
            item.IsSelected = false;
        }

        ApplyFilter();
        Save();
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Saved once more before closing so the store matches the final state even if no earlier
        // save ran after the last change.
        Save();
        DialogResult = true;
        Close();
    }

    private void Save()
    {
        // Passed to the store as a deferred query; the selection is evaluated when the store
        // enumerates it.
        var selectedItems = _catalog
            .Where(item => item.IsSelected)
            .Select(item => new BypassApplication
            {
                DisplayName = item.DisplayName,
                ProcessPath = item.ProcessPath
            });

        _store.Save(selectedItems);
    }

    private void UpdateSelectedCount()
    {
        var selectedCount = _catalog.Count(item => item.IsSelected);
        var total = _catalog.Count;
        SelectedCountText.Text = Localize($"Отмечено: {selectedCount} из {total}", $"Selected: {selectedCount} of {total}");
    }

    /// <summary>
    /// Only IsSelected raises change notifications; the other properties are set once when the
    /// entry is created.
    /// </summary>
    private sealed class DiscoverableApp : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string DisplayName { get; set; } = string.Empty;

        public string ProcessPath { get; set; } = string.Empty;

        public string SourceLabel { get; set; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the same value raises no event, so clearing already-unchecked items
                // notifies nothing.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        private void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
