/*
 * Shows a read-only window listing the account's registered devices, with every label in Russian
 * or English chosen by one flag. The constructor fills the static text and turns each device into
 * a display record through CreateDisplayItem and FormatPlatform. It then binds that list to the
 * items control. The device marked as current is moved to the top, and an empty list swaps the
 * scroll area for a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ElbeZo.Windows.Models;

namespace ElbeZo.Windows;

public partial class DevicesWindow : Window
{
    public DevicesWindow(IReadOnlyList<RegisteredDevice> devices, string currentDeviceId, int maxDevices, bool isRussian)
    {
        InitializeComponent();
        Title = isRussian ? "Устройства" : "Devices";
        TitleText.Text = Title;
        SubtitleText.Text = isRussian
            ? "Устройства, привязанные к аккаунту"
            : "Devices linked to the account";
        UsageLabel.Text = isRussian ? "Использовано устройств" : "Devices used";
        RegisteredDevicesLabel.Text = isRussian
            ? "Зарегистрированные устройства"
            : "Registered devices";
        EmptyStateText.Text = isRussian
            ? "Зарегистрированные устройства не найдены."
            : "No registered devices were found.";
        CloseButton.Content = isRussian ? "Закрыть" : "Close";
        UsageValue.Text = $"{devices.Count} / {maxDevices}";

        // The index is captured before sorting, so fallback names like "Device 2" follow the
        // incoming order. OrderByDescending puts true first and, being stable, keeps the other
        // devices in their original order.
        var items = devices
            .Select((device, index) => CreateDisplayItem(device, index, currentDeviceId, isRussian))
            .OrderByDescending(item => item.IsCurrent)
            .ToList();

        DevicesItemsControl.ItemsSource = items;
        DevicesScrollViewer.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        EmptyStateText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static DeviceDisplayItem CreateDisplayItem(
        RegisteredDevice device,
        int index,
        string currentDeviceId,
        bool isRussian)
    {
        // Blank IDs never count as current, and the match ignores case.
        var isCurrent = !string.IsNullOrWhiteSpace(device.EffectiveId) &&
                        string.Equals(device.EffectiveId, currentDeviceId, StringComparison.OrdinalIgnoreCase);
        var displayName = !string.IsNullOrWhiteSpace(device.EffectiveName)
            ? device.EffectiveName.Trim()
            : isRussian ? $"Устройство {index + 1}" : $"Device {index + 1}";
        var platform = FormatPlatform(device.Platform, isRussian);
        var currentLabel = isCurrent ? (isRussian ? "Это устройство" : "This device") : string.Empty;
        // Blank parts are dropped, so a current Android device gives "Android · This device" while
        // a non-current one gives just "Android".
        var details = string.Join(" · ", new[] { platform, currentLabel }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var identifier = !string.IsNullOrWhiteSpace(device.EffectiveId)
            ? "ID: " + device.EffectiveId
            : isRussian ? "ID не указан" : "ID not provided";

        return new DeviceDisplayItem(displayName, details, identifier, isCurrent);
    }

    /// <summary>
    /// Known platform names are matched case-insensitively after trimming and given a fixed
    /// spelling. Null or blank becomes a localized "not provided" text, and anything else is shown
    /// trimmed but keeps its own casing.
    /// </summary>
    private static string FormatPlatform(string platform, bool isRussian) =>
        (platform ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "windows" => "Windows",
            "android" => "Android",
            "ios" => "iOS",
            "mac" or "macos" => "macOS",
            "linux" => "Linux",
            "" => isRussian ? "Платформа не указана" : "Platform not provided",
            _ => (platform ?? string.Empty).Trim()
        };

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private sealed record DeviceDisplayItem(
        string DisplayName,
        string Details,
        string Identifier,
        bool IsCurrent);
}
