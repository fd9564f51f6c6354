using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Soldetix.EndUserInstaller;

/// <summary>
/// The installer's release logic, which uses no WPF: where the application is installed, which
/// channel and manifest an installation takes.
/// </summary>
public sealed partial class InstallerWindow
{
    internal const string MarkerName = ".soldetix-install-marker";

    internal static string LocalDataRoot() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// A non-empty environment override wins and is made absolute. Otherwise use the per-user
    /// Programs folder.
    /// </summary>
    internal static string InstalledRoot => Environment.GetEnvironmentVariable("CODY_COMPILED_INSTALL_ROOT") is { Length: > 0 } value ? Path.GetFullPath(value) : Path.Combine(LocalDataRoot(), "Programs", "Soldetix-Orchestrator");

    /// <summary>
    /// The saved channel preference, "beta" or "prod", or null when none is saved.
    /// </summary>
    internal static string? SavedChannel
    {
        get
        {
            try { return ReleaseChannel.Preference(File.ReadAllText(Launcher.ChannelPreferencePath)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
        }
        set => Launcher.WriteChannelPreference(value!);
    }

    /// <summary>
    /// The --update-manifest value that AppEntry hands over.
    /// </summary>
    internal static string? CommandLineManifest { get; set; }

    static string? Packaged(string key) => Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(item => item.Key == key)?.Value;

    internal static string? ManifestSource(string channel) => ReleaseManifest.Resolve(
        channel,
        CommandLineManifest,
        Environment.GetEnvironmentVariable("SOLDETIX_RELEASE_MANIFEST"),
        Packaged("SoldetixReleaseManifest"),
        Packaged("SoldetixReleaseChannel"));

    internal static bool IsInstallationReady => File.Exists(Path.Combine(InstalledRoot, "current", "soldetix.exe"))
        && ReleaseStatus.ApplicationVersion(InstalledRoot) is not ("not installed" or "unknown");

    /// <summary>
    /// The channel the marker says the installed release came from, or null.
    /// </summary>
    static string? InstalledChannel()
    {
        try
        {
            using var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(InstalledRoot, MarkerName)));
            return marker.RootElement.GetProperty("compiledInstall").GetProperty("channel").GetString();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    internal static async Task<string> ResolveInitialReleaseChannelAsync(HttpClient? http = null)
    {
        string? discovered = null;
        using var own = http is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(10) } : null;
        try { discovered = await ReleaseChannel.FetchLatestPublishedAsync(http ?? own!); }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or JsonException or InvalidOperationException or TaskCanceledException) { }
        return ReleaseChannel.Initial(SavedChannel, Environment.GetEnvironmentVariable("SOLDETIX_CHANNEL"), InstalledChannel(), discovered, Packaged("SoldetixReleaseChannel"));
    }
}
