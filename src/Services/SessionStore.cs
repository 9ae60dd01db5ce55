using System.IO;

namespace ElbeZo.Windows.Services;

public sealed class SessionStore
{
    private readonly string _path;

    public SessionStore(string? directory = null)
    {
        _path = directory is null ? AppPaths.SessionPath : Path.Combine(directory, "session.token");
    }

    public string? LoadToken()
    {
        try
        {
            var token = File.Exists(_path) ? File.ReadAllText(_path).Trim() : string.Empty;
            return token.Length == 0 ? null : token;
        }
        catch (Exception ex)
        {
            ClientLog.Write("Could not read the saved session.", ex);
            return null;
        }
    }

    public void SaveToken(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, token);
    }

    public void Clear()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception ex)
        {
            ClientLog.Write("Could not delete the saved session.", ex);
        }
    }
}
