namespace ElbeZo.Windows.Models;

/// <summary>
/// The backend may name the id "deviceId" or "id", and the name "name" or "deviceName"; the
/// Effective properties take the first non-blank of each.
/// </summary>
public sealed class RegisteredDevice
{
    public string DeviceId { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;

    public string EffectiveId => string.IsNullOrWhiteSpace(DeviceId) ? Id : DeviceId;
    public string EffectiveName => string.IsNullOrWhiteSpace(Name) ? DeviceName : Name;
}
