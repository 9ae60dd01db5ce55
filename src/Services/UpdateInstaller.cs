using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace ElbeZo.Windows.Services;

public static class UpdateInstaller
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Downloads the installer into a new temp folder, reporting percent, and returns its path.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateCheckResult result, IProgress<int>? progress = null)
    {
        var uri = result.DownloadUri ?? throw new InvalidOperationException("The release has no download address.");
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = $"DorleNo-Setup-{result.LatestVersion}.exe";
        var directory = Path.Combine(Path.GetTempPath(), $"DorleNo-update-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);

        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var destination = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        var lastPercent = -1;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            var percent = total > 0 ? (int)(received * 100 / total.Value) : 0;
            if (percent == lastPercent) continue;
            lastPercent = percent;
            progress?.Report(percent);
        }
        progress?.Report(100);
        return path;
    }

    /// <summary>
    /// Throws unless the file's SHA-256 equals the expected hex digest.
    /// </summary>
    public static async Task VerifyAsync(string path, string sha256)
    {
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        if (string.IsNullOrWhiteSpace(sha256) || !string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"The installer's SHA-256 {actual} does not match the published one.");
        }
    }

    public static async Task StartInstallerAsync(string path, string sha256)
    {
        await VerifyAsync(path, sha256);
        ClientLog.Write("Starting the update installer " + path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
