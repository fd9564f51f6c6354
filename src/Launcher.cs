using System.IO;

namespace Soldetix.EndUserInstaller;

/// <summary>
/// The launcher's own settings and folders, kept under the user's local application data and
/// outside the install folder, so that a repair keeps them.
/// </summary>
internal static class Launcher
{
    internal enum InstallMode { Tui, Web }

    internal static string ChannelPreferencePath => Path.Combine(InstallerWindow.LocalDataRoot(), "Soldetix-Launcher", "release-channel");

    internal static void WriteChannelPreference(string channel)
    {
        var value = ReleaseChannel.Preference(channel) ?? throw new ArgumentException("Unknown release channel: " + channel, nameof(channel));
        Directory.CreateDirectory(Path.GetDirectoryName(ChannelPreferencePath)!);
        File.WriteAllText(ChannelPreferencePath, value);
    }

    internal static string DefaultBrowserDirectory(string generationDirectory) => Path.Combine(generationDirectory, "WebView2");
}
