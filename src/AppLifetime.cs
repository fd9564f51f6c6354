using System.IO;

namespace Soldetix.EndUserInstaller;

internal static class AppLifetimeController
{
    /// <summary>
    /// The folder of the launcher's per-start data, such as the embedded site browser's profile.
    /// </summary>
    internal static string GenerationDirectory => Path.Combine(InstallerWindow.LocalDataRoot(), "Soldetix-WorkspacePreview");
}

internal static class BrowserLifetime
{
    /// <summary>
    /// Empties and recreates a browser data folder. A browser process that is still exiting may
    /// hold its files for a moment, so a failed delete is retried briefly before it is reported.
    /// </summary>
    internal static async Task ResetDirectoryAsync(string directory)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
                break;
            }
            catch (Exception exception) when (attempt < 10 && exception is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(200);
            }
        }
        Directory.CreateDirectory(directory);
    }
}
