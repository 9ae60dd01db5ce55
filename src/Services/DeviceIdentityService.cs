using System.IO;

namespace ElbeZo.Windows.Services;

public sealed class DeviceIdentityService
{
    private readonly string _path;

    public DeviceIdentityService(string? directory = null)
    {
        _path = directory is null ? AppPaths.DeviceIdPath : Path.Combine(directory, "device-id.txt");
    }

    /// <summary>
    /// The id is made once and kept, so the backend sees this installation as one device.
    /// </summary>
    public string GetOrCreateDeviceId()
    {
        if (File.Exists(_path) && Guid.TryParse(File.ReadAllText(_path).Trim(), out var saved))
        {
            return saved.ToString("D");
        }

        var id = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, id);
        return id;
    }
}
