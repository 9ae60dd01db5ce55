using System.IO;

namespace ElbeZo.Windows.Services;

public static class ClientLog
{
    private static readonly object Sync = new();

    /// <summary>
    /// Appends a timestamped line, with the exception when there is one. Logging never throws.
    /// </summary>
    public static void Write(string message, Exception? exception = null)
    {
        try
        {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}";
            if (exception is not null) line += Environment.NewLine + exception;
            lock (Sync)
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.AppendAllText(AppPaths.ClientLogPath, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
