/*
 * Downloads and installs the sing-box Windows executable on first use. EnsureInstalledAsync
 * returns the existing path when the file is present. Otherwise it picks the release asset for the
 * OS architecture, streams the zip into the VPN directory and extracts it into a uniquely named
 * folder. It then copies sing-box.exe into place and removes the zip and folder whether or not
 * these steps succeed. Progress text goes to the optional reporter.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace ElbeZo.Windows.Services;

public sealed class SingBoxInstaller
{
    private const string Version = "1.13.16";
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Only the file's existence counts; the installed version is not checked.
    /// </summary>
    public bool IsInstalled => File.Exists(AppPaths.SingBoxExePath);

    public async Task<string> EnsureInstalledAsync(IProgress<string>? progress = null)
    {
        if (IsInstalled)
        {
            return AppPaths.SingBoxExePath;
        }

        Directory.CreateDirectory(AppPaths.VpnDirectory);
        Directory.CreateDirectory(AppPaths.SingBoxDirectory);

        // Only x64 and Arm64 are mapped; any other architecture, including 32-bit x86, throws
        // before anything is downloaded.
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "amd64",
            Architecture.Arm64 => "arm64",
            _ => throw new PlatformNotSupportedException($"Windows architecture {RuntimeInformation.OSArchitecture} is not supported by this build.")
        };

        var assetName = $"sing-box-{Version}-windows-{arch}.zip";
        var url = $"https://github.com/SagerNet/sing-box/releases/download/v{Version}/{assetName}";
        var zipPath = Path.Combine(AppPaths.VpnDirectory, assetName);
        // A fresh GUID per run keeps the extraction folder from colliding with leftovers of an
        // earlier failed run.
        var extractPath = Path.Combine(AppPaths.VpnDirectory, $"extract-{Guid.NewGuid():N}");

        try
        {
            progress?.Report("Загрузка движка подключения…");
            // ResponseHeadersRead streams the body to disk instead of buffering it. The block
            // closes the zip file before extraction opens it.
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var destination = File.Create(zipPath);
                await source.CopyToAsync(destination);
            }

            progress?.Report("Подготовка движка подключения…");
            ZipFile.ExtractToDirectory(zipPath, extractPath, true);

            // The search is recursive because the executable may sit in a subfolder of the
            // archive. The first match wins.
            var foundExe = Directory.EnumerateFiles(extractPath, "sing-box.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidDataException("sing-box.exe was not found in the downloaded archive.");
            File.Copy(foundExe, AppPaths.SingBoxExePath, true);
            return AppPaths.SingBoxExePath;
        }
        finally
        {
            // Cleanup runs on success and failure alike, and its helpers swallow errors so they
            // cannot replace the original exception.
            TryDeleteFile(zipPath);
            TryDeleteDirectory(extractPath);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }
}
