using System.IO;

namespace ElbeZo.Windows.Services;

/// <summary>
/// Every file of the app lives under LocalApplicationData\DorleNo. The paths are computed on each
/// call, so they follow the environment the process runs in.
/// </summary>
public static class AppPaths
{
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DorleNo");
    public static string ClientLogPath => Path.Combine(DataDirectory, "client.log");
    public static string UiSettingsPath => Path.Combine(DataDirectory, "ui-settings-v2.json");
    public static string UiSettingsFallbackPath => Path.Combine(DataDirectory, "ui-settings-recovery.json");
    public static string LegacyUiSettingsPath => Path.Combine(DataDirectory, "ui-settings.json");
    public static string SessionPath => Path.Combine(DataDirectory, "session.token");
    public static string DeviceIdPath => Path.Combine(DataDirectory, "device-id.txt");
    public static string BypassPath => Path.Combine(DataDirectory, "bypass-apps.json");
    public static string VpnDirectory => Path.Combine(DataDirectory, "vpn");
    public static string VpnRuntimeLogPath => Path.Combine(VpnDirectory, "vpn-runtime.log");
    public static string SingBoxConfigPath => Path.Combine(VpnDirectory, "sing-box-config.json");
    public static string SingBoxPidPath => Path.Combine(VpnDirectory, "sing-box.pid");
    public static string SingBoxDirectory => Path.Combine(VpnDirectory, "sing-box");
    public static string SingBoxExePath => Path.Combine(SingBoxDirectory, "sing-box.exe");
}
