using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Soldetix.EndUserInstaller;

/// <summary>
/// The installer's release logic, which uses no WPF: where the application is installed, which
/// channel and manifest an installation takes, and the installation's steps.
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

    /// <summary>
    /// The tag of the newest release of a channel (selected 1 is beta) in the release listing.
    /// </summary>
    internal static async Task<string> ListedReleaseAsync(HttpClient http, int selected, CancellationToken cancellation)
    {
        using var response = await http.GetAsync("https://api.github.com/repos/velnerix/soldetix-orchestrator/releases?per_page=30", cancellation);
        response.EnsureSuccessStatusCode(); using var releases = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
        // Drafts are skipped. The first match is taken in the order the API returns the
        // list.
        var candidates = releases.RootElement.EnumerateArray().Where(r => !r.GetProperty("draft").GetBoolean()).ToArray();
        var match = candidates.FirstOrDefault(r => r.GetProperty("prerelease").GetBoolean() == (selected == 1));
        // Beta falls back to the first non-draft stable release when the listing has no
        // prerelease. Stable never falls back to a prerelease.
        if (match.ValueKind == JsonValueKind.Undefined && selected == 1) match = candidates.FirstOrDefault(r => !r.GetProperty("prerelease").GetBoolean());
        if (match.ValueKind == JsonValueKind.Undefined) throw new InvalidOperationException("No release on this channel.");
        return match.GetProperty("tag_name").GetString() ?? "unknown";
    }

    internal static string ListedManifest(string tag) => $"https://github.com/velnerix/soldetix-orchestrator/releases/download/{Uri.EscapeDataString(tag)}/soldetix-release-manifest.json";

    /// <summary>
    /// Installs the channel's release under root: the manifest (given, else ManifestSource, else
    /// the release listing's), its application asset downloaded, checked, extracted and swapped in
    /// as current, then the marker and the applied manifest. A failure or cancellation before the
    /// swap leaves the previous current in place. Returns the installed version.
    /// </summary>
    internal static async Task<string> InstallReleaseAsync(string root, string channel, string? manifest, bool repair, Action<string> output, CancellationToken cancellation)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Soldetix-Installer/1.0");
        var source = manifest ?? ManifestSource(channel) ?? ListedManifest(await ListedReleaseAsync(http, channel == "beta" ? 1 : 0, cancellation));
        using var document = await ReleaseManifest.ReadAsync(http, source, channel, cancellation);
        var version = document.RootElement.GetProperty("version").GetString()!;
        var asset = ReleaseManifest.Asset(document, "application.windows-x64");
        var current = Path.Combine(root, "current");
        var unique = Guid.NewGuid().ToString("N");
        string download = Path.Combine(root, $"application-{unique}.zip"), staging = current + "." + unique, previous = current + ".previous-" + unique;
        Directory.CreateDirectory(root);
        try
        {
            // Only a repair installs a release whose version is already in place.
            if (repair || !File.Exists(Path.Combine(current, "soldetix.exe")) || ReleaseStatus.ApplicationVersion(root).TrimStart('v') != version.TrimStart('v'))
            {
                output($"Downloading application {version}");
                await ReleaseManifest.DownloadAssetAsync(http, source, asset, download, cancellation);
                output("Verifying SHA256");
                await ReleaseManifest.CheckAssetAsync(download, asset, cancellation);
                output("Extracting application");
                await Task.Run(() => ZipFile.ExtractToDirectory(download, staging), cancellation);
                cancellation.ThrowIfCancellationRequested();
                output("Installing application");
                if (Directory.Exists(current)) Directory.Move(current, previous);
                try { Directory.Move(staging, current); }
                catch
                {
                    if (Directory.Exists(previous)) Directory.Move(previous, current);
                    throw;
                }
            }
            else output($"Application {version} is already installed");
            Directory.CreateDirectory(Path.Combine(root, "updater"));
            await File.WriteAllTextAsync(Path.Combine(root, "updater", "applied-release-manifest.json"), ReleaseManifest.Applied(document, source), CancellationToken.None);
            await File.WriteAllTextAsync(Path.Combine(root, MarkerName), JsonSerializer.Serialize(new { compiledInstall = new { version, channel } }), CancellationToken.None);
            return version;
        }
        finally
        {
            // What is left of the download, the extraction and the replaced release goes.
            try
            {
                File.Delete(download);
                foreach (var folder in new[] { staging, previous }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
