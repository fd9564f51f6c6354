using System.Net;

namespace Soldetix.EndUserInstaller.Tests;

public class BrowserLifetimeTests
{
    [Fact]
    public async Task ResetDirectory_empties_a_folder_with_files_and_creates_a_missing_one()
    {
        using var dir = new TempDir();
        var profile = Path.Combine(dir.Path, "WebView2");
        dir.File("WebView2/Default/Cookies", "stale");
        // The nested content is removed but the folder itself stays.
        await BrowserLifetime.ResetDirectoryAsync(profile);
        Assert.Empty(Directory.EnumerateFileSystemEntries(profile));

        var missing = Path.Combine(dir.Path, "missing", "WebView2");
        await BrowserLifetime.ResetDirectoryAsync(missing);
        Assert.True(Directory.Exists(missing));
    }
}

/// <summary>
/// This class sets environment variables, so it runs apart from the other tests.
/// </summary>
[Collection("environment")]
public class InstallerReleaseTests
{
    /// <summary>A user's local data folder and an install root of the test's own.</summary>
    static EnvScope Machine(TempDir dir, params (string, string?)[] more) => new(
        new[] { ("XDG_DATA_HOME", dir.Path), ("LOCALAPPDATA", dir.Path), ("CODY_COMPILED_INSTALL_ROOT", null), ("SOLDETIX_RELEASE_MANIFEST", null), ("SOLDETIX_CHANNEL", null) }
            .Concat(more).ToArray());

    /// <summary>
    /// A null listing makes every request fail as if the machine were offline; otherwise the given
    /// JSON is served.
    /// </summary>
    static HttpClient Listing(string? json) => new(new Handler(_ => json is null ? throw new HttpRequestException("offline") : Handler.Text(json)));

    [Fact]
    public void Install_root_and_saved_channel_live_under_local_data()
    {
        using var dir = new TempDir();
        using var _ = Machine(dir);
        // Both LOCALAPPDATA and XDG_DATA_HOME point at the test folder, so the local data root is
        // that folder.
        Assert.Equal(dir.Path, InstallerWindow.LocalDataRoot());
        Assert.Equal(Path.Combine(dir.Path, "Programs", "Soldetix-Orchestrator"), InstallerWindow.InstalledRoot);
        // A relative CODY_COMPILED_INSTALL_ROOT is made absolute against the current directory.
        using (new EnvScope(("CODY_COMPILED_INSTALL_ROOT", "relative-root")))
            Assert.Equal(Path.GetFullPath("relative-root"), InstallerWindow.InstalledRoot);

        Assert.Null(InstallerWindow.SavedChannel);
        // The alias "stable" is stored as "prod".
        InstallerWindow.SavedChannel = "stable";
        Assert.Equal("prod", InstallerWindow.SavedChannel);
        Assert.StartsWith(dir.Path, Launcher.ChannelPreferencePath);
        // The preference lies outside the install root, so removing the install root leaves it in
        // place.
        Assert.DoesNotContain(InstallerWindow.InstalledRoot, Launcher.ChannelPreferencePath);
        // An unknown channel throws and leaves the saved value unchanged.
        Assert.Throws<ArgumentException>(() => InstallerWindow.SavedChannel = "nightly");
        Assert.Equal("prod", InstallerWindow.SavedChannel);
    }

    [Fact]
    public void ManifestSource_takes_the_command_line_then_the_environment()
    {
        using var dir = new TempDir();
        using var _ = Machine(dir, ("SOLDETIX_RELEASE_MANIFEST", "env.json"));
        // CommandLineManifest is static, so the finally clears it and later tests see none.
        try
        {
            InstallerWindow.CommandLineManifest = "https://example.test/cli.json";
            // The command line wins over the environment, whatever the channel.
            Assert.Equal("https://example.test/cli.json", InstallerWindow.ManifestSource("beta"));
            InstallerWindow.CommandLineManifest = null;
            // A relative path taken from the environment is made full.
            Assert.Equal(Path.GetFullPath("env.json"), InstallerWindow.ManifestSource("prod"));
            using (new EnvScope(("SOLDETIX_RELEASE_MANIFEST", null)))
                Assert.Null(InstallerWindow.ManifestSource("prod"));
        }
        finally { InstallerWindow.CommandLineManifest = null; }
    }

    [Fact]
    public void Installation_is_ready_with_the_application_and_a_marked_version()
    {
        using var dir = new TempDir();
        using var _ = Machine(dir, ("CODY_COMPILED_INSTALL_ROOT", dir.Path));
        dir.File(".soldetix-install-marker", """{ "compiledInstall": { "version": "1.0.0" } }""");
        // A marked version alone is not enough; the application file must also exist.
        Assert.False(InstallerWindow.IsInstallationReady);
        dir.File("current/soldetix.exe", "app");
        Assert.True(InstallerWindow.IsInstallationReady);
        // A version containing a space is not valid, so the installation is no longer ready.
        dir.File(".soldetix-install-marker", """{ "compiledInstall": { "version": "1.0.0 beta" } }""");
        Assert.False(InstallerWindow.IsInstallationReady);
    }

    [Fact]
    public async Task Initial_channel_comes_from_saved_configured_installed_then_discovered()
    {
        using var dir = new TempDir();
        using var _ = Machine(dir, ("CODY_COMPILED_INSTALL_ROOT", Path.Combine(dir.Path, "root")));
        const string beta = """[{ "draft": false, "tag_name": "v2-rc", "prerelease": true, "published_at": "2026-12-01T00:00:00Z" }]""";
        // With nothing saved, configured or installed, the newest published release decides, and a
        // prerelease gives beta.
        Assert.Equal("beta", await InstallerWindow.ResolveInitialReleaseChannelAsync(Listing(beta)));
        // An offline listing or an empty one falls back to prod.
        Assert.Equal("prod", await InstallerWindow.ResolveInitialReleaseChannelAsync(Listing(null)));
        Assert.Equal("prod", await InstallerWindow.ResolveInitialReleaseChannelAsync(Listing("[]")));

        dir.File("root/.soldetix-install-marker", """{ "compiledInstall": { "version": "1.0.0", "channel": "beta" } }""");
        // The channel in the installed marker wins over the published listing.
        Assert.Equal("beta", await InstallerWindow.ResolveInitialReleaseChannelAsync(Listing(null)));
        using (new EnvScope(("SOLDETIX_CHANNEL", "stable")))
        {
            // SOLDETIX_CHANNEL wins over the installed marker and over the listing.
            Assert.Equal("prod", await InstallerWindow.ResolveInitialReleaseChannelAsync(Listing(beta)));
            Launcher.WriteChannelPreference("beta");
            // A saved preference wins over every other source.
            Assert.Equal("beta", await InstallerWindow.ResolveInitialReleaseChannelAsync(Listing(null)));
        }
    }
}
