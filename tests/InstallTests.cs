using System.IO.Compression;
using System.Security.Cryptography;

namespace Soldetix.EndUserInstaller.Tests;

/// <summary>A release of the test's own: a manifest with its assets beside it.</summary>
sealed class Release : IDisposable
{
    public TempDir Dir { get; } = new();
    public string Root => Path.Combine(Dir.Path, "root");
    public List<string> Output { get; } = new();

    /// <summary>
    /// The archive holds only soldetix.exe with the given text, so Current can tell one installed
    /// release from another.
    /// </summary>
    public string Zip(string name, string app)
    {
        var path = Path.Combine(Dir.Path, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("soldetix.exe").Open())) writer.Write(app);
        return path;
    }

    /// <summary>
    /// This is uppercase hex, as Convert.ToHexString produces, and it is written into the test
    /// manifests as is.
    /// </summary>
    public static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// extra is spliced raw in front of "assets", so when it is not empty it must end with a comma.
    /// </summary>
    public string Manifest(string version, string channel, string id, string url, string sha256, string extra = "")
        => Dir.File("manifest.json", $$"""{ "version": "{{version}}", "channel": "{{channel}}", {{extra}} "assets": [ { "id": "{{id}}", "url": "{{url}}", "sha256": "{{sha256}}" } ] }""");

    /// <summary>
    /// Output collects every progress line in order, and the tests compare that list whole.
    /// </summary>
    public Task<string> Install(string manifest, string channel = "prod", bool repair = false, CancellationToken cancellation = default)
        => InstallerWindow.InstallReleaseAsync(Root, channel, manifest, repair, Output.Add, cancellation);

    public string Current => File.ReadAllText(Path.Combine(Root, "current", "soldetix.exe"));

    public void Dispose() => Dir.Dispose();
}

public class InstallReleaseTests
{
    [Fact]
    public async Task Installs_a_release_from_a_local_manifest_with_its_zip_beside_it()
    {
        using var release = new Release();
        var zip = release.Zip("app.zip", "app 1.2.0");
        // The url is relative to the manifest, and the manifest says "stable" while the install
        // asks for "prod".
        var manifest = release.Manifest("1.2.0", "stable", "application.windows-x64", "app.zip", Release.Hash(zip));
        Assert.Equal("1.2.0", await release.Install(manifest));
        Assert.Equal("app 1.2.0", release.Current);
        Assert.Equal("1.2.0", ReleaseStatus.ApplicationVersion(release.Root));
        // The marker records the channel that was requested, in its canonical form.
        Assert.Contains("\"channel\":\"prod\"", File.ReadAllText(Path.Combine(release.Root, ".soldetix-install-marker")));
        Assert.Equal(["Downloading application 1.2.0", "Verifying SHA256", "Extracting application", "Installing application"], release.Output);
        // Only current and updater remain, so no download or staging folder is left behind.
        Assert.Equal(["current", "updater"], Directory.GetDirectories(release.Root).Select(Path.GetFileName).Order());

        // The same version again is skipped, unless it is a repair.
        File.WriteAllText(Path.Combine(release.Root, "current", "soldetix.exe"), "damaged");
        await release.Install(manifest);
        Assert.Equal("damaged", release.Current);
        await release.Install(manifest, repair: true);
        Assert.Equal("app 1.2.0", release.Current);
    }

    [Fact]
    public async Task A_failed_or_cancelled_installation_leaves_the_previous_release()
    {
        using var release = new Release();
        var first = release.Zip("first.zip", "first");
        await release.Install(release.Manifest("1.0.0", "prod", "application.windows-x64", "first.zip", Release.Hash(first)));
        var second = release.Zip("second.zip", "second");

        // The manifest carries the first archive's hash for the second archive's bytes, so
        // verification fails.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => release.Install(release.Manifest("2.0.0", "prod", "application.windows-x64", "second.zip", Release.Hash(first))));
        Assert.Contains("SHA-256", error.Message);
        // A prerelease version in a beta manifest is refused on the prod channel.
        await Assert.ThrowsAsync<InvalidDataException>(() => release.Install(release.Manifest("2.0.0-rc1", "beta", "application.windows-x64", "second.zip", Release.Hash(second))));
        // A manifest whose only asset is the installer, with no application asset, is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => release.Install(release.Manifest("2.0.0", "prod", "installer.windows-x64", "second.zip", Release.Hash(second))));
        // An asset address over plain HTTP is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => release.Install(release.Manifest("2.0.0", "prod", "application.windows-x64", "http://example.test/second.zip", Release.Hash(second))));

        using var cancellation = new CancellationTokenSource();
        // An absolute local path is also accepted as the asset url.
        var manifest = release.Manifest("2.0.0", "prod", "application.windows-x64", second, Release.Hash(second));
        // Cancelling from the progress callback at "Extracting application" stops the install
        // after verification has passed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => InstallerWindow.InstallReleaseAsync(release.Root, "prod", manifest, false,
            line => { if (line == "Extracting application") cancellation.Cancel(); }, cancellation.Token));

        Assert.Equal("first", release.Current);
        Assert.Equal("1.0.0", ReleaseStatus.ApplicationVersion(release.Root));
        Assert.Equal(["current", "updater"], Directory.GetDirectories(release.Root).Select(Path.GetFileName).Order());
        // None of the failed attempts leaves a zip in the install root.
        Assert.Empty(Directory.GetFiles(release.Root, "*.zip"));
    }
}

public class SelfUpdaterTests
{
    /// <summary>
    /// Runs the update for the installer asset on the stable channel, drops progress and returns
    /// only the log lines.
    /// </summary>
    static async Task<List<string>> Update(Release release, string launcher)
    {
        var log = new List<string>();
        await SelfUpdater.CheckAndPerformUpdateAsync("installer.windows-x64", "stable", _ => { }, log.Add, launcher);
        return log;
    }

    /// <summary>
    /// Writes the manifest of the last applied release, version 3.0.0, with a single asset.
    /// </summary>
    static string Applied(Release release, string id, string url, string sha256) => release.Dir.File("root/updater/applied-release-manifest.json",
        $$"""{ "version": "3.0.0", "assets": [ { "id": "{{id}}", "url": "{{url}}", "sha256": "{{sha256}}" } ] }""");

    [Fact]
    public async Task Leaves_a_matching_launcher_and_refuses_a_missing_asset()
    {
        using var release = new Release();
        var launcher = release.Dir.File("root/soldetix-installer-launcher.exe", "launcher 3");
        Applied(release, "installer.windows-x64", "https://example.test/unreachable.exe", Release.Hash(launcher));
        // The launcher's hash already matches, so it is left alone and the unreachable url is
        // never fetched.
        Assert.Equal(["Launcher matches release 3.0.0."], await Update(release, launcher));

        // A manifest without the installer asset is refused instead of being treated as up to
        // date.
        Applied(release, "application.windows-x64", "new.exe", Release.Hash(launcher));
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(release, launcher));
    }

    [Fact]
    public async Task Brings_the_launcher_to_a_release_installed_from_a_local_manifest()
    {
        using var release = new Release();
        // The application is a shell script that echoes its version, so the version check can run
        // it off Windows.
        var zip = release.Zip("app.zip", "#!/bin/sh\necho 1.0.0\n");
        var download = release.Dir.File("launcher.exe", "launcher 1.0.0");
        var manifest = release.Dir.File("manifest.json", $$"""
            { "version": "1.0.0", "channel": "stable", "assets": [
              { "id": "application.windows-x64", "url": "app.zip", "sha256": "{{Release.Hash(zip)}}" },
              { "id": "installer.windows-x64", "url": "launcher.exe", "sha256": "{{Release.Hash(download)}}" } ] }
            """);
        await release.Install(manifest);
        var launcher = release.Dir.File("root/soldetix-installer-launcher.exe", "launcher 0.9.0");
        await Update(release, launcher);
        Assert.Equal("launcher 1.0.0", File.ReadAllText(launcher));
        // The archive entry carries no execute permission, so without this the version check could
        // not start the application.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(release.Root, "current", "soldetix.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // After the update the launcher's hash matches the installed release, and VerifyAsync
        // requires that.
        await ReleaseStatus.VerifyAsync(release.Root, launcher);
    }

    [Fact]
    public async Task Replaces_the_launcher_only_with_a_download_that_matches()
    {
        using var release = new Release();
        var launcher = release.Dir.File("root/soldetix-installer-launcher.exe", "launcher 2");
        var download = release.Dir.File("launcher-3.exe", "launcher 3");

        // "00" can never equal a SHA-256, so this download must be refused.
        Applied(release, "installer.windows-x64", download, "00");
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(release, launcher));
        Assert.Equal("launcher 2", File.ReadAllText(launcher));
        // A refused download changes nothing and leaves no .download file.
        Assert.False(File.Exists(launcher + ".download"));

        Applied(release, "installer.windows-x64", download, Release.Hash(download));
        await Update(release, launcher);
        Assert.Equal("launcher 3", File.ReadAllText(launcher));
        // The replaced launcher is kept beside the new one as .old.
        Assert.Equal("launcher 2", File.ReadAllText(launcher + ".old"));
    }
}

public class PendingUpdateTests
{
    [Fact]
    public void RequiresCertificate_reads_the_manifest()
    {
        using var dir = new TempDir();
        Assert.True(PendingUpdate.RequiresCertificate(dir.File("a.json", """{ "version": "1.0.0", "certificate": "MIIB" }""")));
        // A certificate that is only whitespace counts as none, and a missing file answers false
        // rather than throwing.
        Assert.False(PendingUpdate.RequiresCertificate(dir.File("b.json", """{ "version": "1.0.0", "certificate": " " }""")));
        Assert.False(PendingUpdate.RequiresCertificate(dir.File("c.json", """{ "version": "1.0.0" }""")));
        Assert.False(PendingUpdate.RequiresCertificate(Path.Combine(dir.Path, "missing.json")));
    }

    [Fact]
    public void SafeMessage_shows_only_the_project_s_own_messages()
    {
        Assert.Equal("Use Fix installation.", InstallerUi.SafeMessage(new InvalidOperationException("Use Fix installation."), "fallback"));
        Assert.Equal("Bad manifest.", InstallerUi.SafeMessage(new InvalidDataException("Bad manifest."), "fallback"));
        // The text of an IOException can hold local paths, so the fallback is shown instead; only
        // InvalidOperationException and InvalidDataException texts pass through.
        Assert.Equal("fallback", InstallerUi.SafeMessage(new IOException(@"C:\Users\me\secret"), "fallback"));
    }
}
