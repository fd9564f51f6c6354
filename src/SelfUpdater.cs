using System.IO;
using System.Net.Http;

namespace Soldetix.EndUserInstaller;

/// <summary>
/// Brings the installed launcher to the release the application was just installed from.
/// </summary>
internal static class SelfUpdater
{
    internal static async Task CheckAndPerformUpdateAsync(string assetId, string channel, Action<string> status, Action<string> log, string launcherPath)
    {
        // The installer writes the manifest it installed from into the launcher's folder, the
        // install root.
        var manifestPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(launcherPath))!, "updater", "applied-release-manifest.json");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Soldetix-Launcher-Update/1.0");
        using var manifest = await ReleaseManifest.ReadAsync(http, manifestPath, channel);
        var version = manifest.RootElement.GetProperty("version").GetString();
        var asset = ReleaseManifest.Asset(manifest, assetId);
        if (File.Exists(launcherPath) && await ReleaseManifest.MatchesAsync(launcherPath, asset.GetProperty("sha256").GetString()))
        {
            log($"Launcher matches release {version}.");
            return;
        }
        status("Downloading launcher update...");
        log($"Downloading launcher {version}");
        var download = launcherPath + ".download";
        try
        {
            await ReleaseManifest.DownloadAssetAsync(http, manifestPath, asset, download);
            await ReleaseManifest.CheckAssetAsync(download, asset);
        }
        catch
        {
            File.Delete(download);
            throw;
        }
        status("Installing launcher update...");
        // Windows lets a running executable be renamed, not replaced, so the old one moves aside.
        if (File.Exists(launcherPath)) File.Move(launcherPath, launcherPath + ".old", true);
        File.Move(download, launcherPath);
        log($"Launcher updated to {version}.");
    }
}
