using System.IO;
using System.Text.Json;

namespace ElbeZo.Windows.Services;

public sealed class BypassApplication
{
    public string DisplayName { get; set; } = string.Empty;
    public string ProcessPath { get; set; } = string.Empty;
}

/// <summary>
/// The applications that connect outside the tunnel.
/// </summary>
public sealed class BypassStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public BypassStore(string? directory = null)
    {
        _path = directory is null ? AppPaths.BypassPath : Path.Combine(directory, "bypass-apps.json");
    }

    public List<BypassApplication> Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<BypassApplication>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (Exception ex)
        {
            ClientLog.Write("Could not read the app exclusions; none are applied.", ex);
            return [];
        }
    }

    public void Save(IEnumerable<BypassApplication> applications)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(applications.ToList(), JsonOptions));
    }

    public IReadOnlyList<string> LoadProcessPaths() =>
        Load()
            .Select(item => item.ProcessPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
