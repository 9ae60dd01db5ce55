using ElbeZo.Windows.Api;

namespace ElbeZo.Windows.Services;

public sealed record UpdateCheckResult(
    bool IsUpdateAvailable,
    bool IsMandatory,
    string LatestVersion,
    string ReleaseNotes,
    string Sha256,
    Uri? DownloadUri);

public sealed class UpdateService
{
    private readonly ApiClient _apiClient = new();

    /// <summary>
    /// Asks the backend for the latest Windows release. An update is available only when its
    /// version is greater than the current one; a version that does not parse offers none.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, string language)
    {
        var release = await _apiClient.GetLatestWindowsReleaseAsync(currentVersion, language);
        var available = IsNewer(release.Version, currentVersion);
        return new UpdateCheckResult(
            available,
            available && release.Mandatory,
            release.Version.Trim(),
            release.ReleaseNotes.Trim(),
            release.Sha256.Trim(),
            Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var uri) ? uri : null);
    }

    internal static bool IsNewer(string latestVersion, string currentVersion) =>
        Version.TryParse(latestVersion.Trim().TrimStart('v', 'V'), out var latest) &&
        Version.TryParse(currentVersion.Trim().TrimStart('v', 'V'), out var current) &&
        latest > current;
}
