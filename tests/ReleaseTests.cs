using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Soldetix.EndUserInstaller.Tests;

public class ReleaseChannelTests
{
    [Fact]
    public void Preference_maps_aliases_and_refuses_the_rest()
    {
        // Input is trimmed and compared without regard to case.
        Assert.Equal("beta", ReleaseChannel.Preference(" Prerelease "));
        Assert.Equal("prod", ReleaseChannel.Preference("stable"));
        // Unknown or null input gives null, not a default channel.
        Assert.Null(ReleaseChannel.Preference("nightly"));
        Assert.Null(ReleaseChannel.Preference(null));
    }

    [Fact]
    public void Initial_takes_the_first_known_source_in_order()
    {
        // There are five sources, taken in order; the first one that maps to a known channel wins.
        Assert.Equal("beta", ReleaseChannel.Initial("beta", "prod", "prod", "prod", "prod"));
        Assert.Equal("prod", ReleaseChannel.Initial("junk", "stable", "beta", "beta", "beta"));
        // Blank and unknown values are skipped, and "preview" maps to beta.
        Assert.Equal("beta", ReleaseChannel.Initial(null, " ", "junk", "preview", "prod"));
        Assert.Equal("beta", ReleaseChannel.Initial(null, null, null, null, "dev"));
        // When no source is known, the result is prod.
        Assert.Equal("prod", ReleaseChannel.Initial(null, null, null, null, null));
    }

    /// <summary>
    /// Each of the first five entries breaks one rule: draft, empty tag, non-boolean prerelease,
    /// bad date, missing draft. The last entry is the newest valid one by date, even though it
    /// comes last.
    /// </summary>
    const string Listing = """
    [
      { "draft": true,  "tag_name": "v9.0.0", "prerelease": false, "published_at": "2026-12-01T00:00:00Z" },
      { "draft": false, "tag_name": "",       "prerelease": false, "published_at": "2026-11-30T00:00:00Z" },
      { "draft": false, "tag_name": "v8.0.0", "prerelease": "yes", "published_at": "2026-11-29T00:00:00Z" },
      { "draft": false, "tag_name": "v7.0.0", "prerelease": false, "published_at": "not a date" },
      { "tag_name": "v6.5.0", "prerelease": false, "published_at": "2026-11-28T00:00:00Z" },
      { "draft": false, "tag_name": "v6.0.0", "prerelease": false, "published_at": "2026-11-01T00:00:00Z" },
      { "draft": false, "tag_name": "v6.1.0-rc1", "prerelease": true, "published_at": "2026-11-20T00:00:00Z" }
    ]
    """;

    [Fact]
    public void LatestPublished_skips_drafts_and_bad_fields_and_takes_the_newest()
    {
        // The result is beta only if v6.5.0, v7.0.0 and v8.0.0 are skipped, since each of them is
        // newer than the rc.
        Assert.Equal("beta", ReleaseChannel.LatestPublished(Listing));
        // When the newest valid entry is not a prerelease, the result is prod.
        Assert.Equal("prod", ReleaseChannel.LatestPublished(Listing.Replace("\"prerelease\": true", "\"prerelease\": false")));
        // A listing with no usable entry throws instead of guessing a channel.
        Assert.Throws<InvalidDataException>(() => ReleaseChannel.LatestPublished("""[{ "draft": true, "tag_name": "v1", "prerelease": false, "published_at": "2026-01-01" }]"""));
    }

    [Fact]
    public async Task FetchLatestPublished_reads_the_release_listing()
    {
        var handler = new Handler(_ => Handler.Text(Listing));
        Assert.Equal("beta", await ReleaseChannel.FetchLatestPublishedAsync(new HttpClient(handler)));
        // Each request carries a User-Agent that names the release channel client.
        Assert.Contains("Soldetix-Release-Channel", handler.Requests[0].Headers.UserAgent.ToString());

        var failing = new HttpClient(new Handler(_ => Handler.Text("", HttpStatusCode.Forbidden)));
        // A non-success status throws instead of falling back.
        await Assert.ThrowsAsync<HttpRequestException>(() => ReleaseChannel.FetchLatestPublishedAsync(failing));
    }
}

public class ReleaseManifestTests
{
    [Fact]
    public void Normalize_makes_paths_full_and_refuses_other_addresses()
    {
        // A blank source means none, so the result is null.
        Assert.Null(ReleaseManifest.Normalize("  "));
        Assert.Equal(Path.GetFullPath("manifest.json"), ReleaseManifest.Normalize(" manifest.json "));
        Assert.Equal("https://example.test/m.json", ReleaseManifest.Normalize("https://example.test/m.json"));
        // Only plain HTTPS is accepted, with no user info and no fragment.
        foreach (var refused in new[] { "http://example.test/m.json", "https://user@example.test/m.json", "https://example.test/m.json#x", "ftp://example.test/m" })
            Assert.Throws<InvalidDataException>(() => ReleaseManifest.Normalize(refused));
    }

    [Fact]
    public void Resolve_takes_explicit_then_local_then_packaged_then_saved()
    {
        const string packaged = "https://example.test/packaged.json", saved = "https://example.test/saved.json";
        // An explicit source wins, then a local one, and both become full paths.
        Assert.Equal(Path.GetFullPath("explicit.json"), ReleaseManifest.Resolve("beta", "explicit.json", "local.json", packaged, "beta"));
        Assert.Equal(Path.GetFullPath("local.json"), ReleaseManifest.Resolve("beta", null, "local.json", packaged, "beta"));
        // The packaged source applies because its channel "preview" maps to the requested beta.
        Assert.Equal(packaged, ReleaseManifest.Resolve("beta", null, null, packaged, "preview", saved, "beta"));
        // A packaged source of another channel gives way to the saved one of this channel.
        Assert.Equal(saved, ReleaseManifest.Resolve("prod", null, null, packaged, "beta", saved, "stable"));
        // A saved source belongs only to its own channel, and must be HTTPS.
        Assert.Null(ReleaseManifest.Resolve("beta", null, null, null, null, saved, "prod"));
        // A saved source that is not HTTPS is ignored and gives null.
        Assert.Null(ReleaseManifest.Resolve("prod", null, null, null, null, "saved.json", "prod"));
        // Without a requested channel, neither the packaged nor the saved source applies.
        Assert.Null(ReleaseManifest.Resolve(null, null, null, packaged, null, saved, null));
        // A packaged source that is not HTTPS throws rather than being skipped.
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.Resolve("prod", null, null, "packaged.json", "prod"));
    }

    [Fact]
    public async Task ReadAsync_checks_version_and_channel_of_a_local_manifest()
    {
        using var dir = new TempDir();
        using var http = new HttpClient();
        async Task<string> Read(string json, string channel)
        {
            // ReadAsync returns a JsonDocument, which the caller disposes.
            using var document = await ReleaseManifest.ReadAsync(http, dir.File("m.json", json), channel);
            return document.RootElement.GetProperty("version").GetString()!;
        }
        Assert.Equal("2.1.0", await Read("""{ "version": "2.1.0" }""", "stable"));
        // A prerelease version without a channel field is accepted on beta.
        Assert.Equal("2.1.0-rc1", await Read("""{ "version": "2.1.0-rc1" }""", "beta"));
        // A manifest that names "prod" may carry a prerelease version onto prod.
        Assert.Equal("2.1.0-rc1", await Read("""{ "version": "2.1.0-rc1", "channel": "prod" }""", "prod"));
        // Without a channel field, a prerelease version is refused on prod.
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("""{ "version": "2.1.0-rc1" }""", "prod"));
        // A channel named in the manifest must match the requested one.
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("""{ "version": "2.1.0", "channel": "beta" }""", "prod"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("""{ "version": "2.1.0", "channel": "nightly" }""", "prod"));
        // A version that is malformed or empty is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("""{ "version": "2.1 0" }""", "prod"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("""{ "version": "" }""", "prod"));

        using var authorized = new HttpClient();
        authorized.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "secret");
        // A client that carries an Authorization header is refused, even for a local manifest.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleaseManifest.ReadAsync(authorized, dir.File("m.json", """{ "version": "1.0.0" }"""), "prod"));
    }
}

public class ReleaseStatusTests
{
    [Fact]
    public void ApplicationVersion_reads_the_marker()
    {
        using var dir = new TempDir();
        // A marker that is missing or unreadable gives "not installed"; a version that is not well
        // formed gives "unknown".
        Assert.Equal("not installed", ReleaseStatus.ApplicationVersion(dir.Path));
        dir.File(".soldetix-install-marker", """{ "compiledInstall": { "version": "1.4.0" } }""");
        Assert.Equal("1.4.0", ReleaseStatus.ApplicationVersion(dir.Path));
        dir.File(".soldetix-install-marker", """{ "compiledInstall": { "version": "1.4.0; rm" } }""");
        Assert.Equal("unknown", ReleaseStatus.ApplicationVersion(dir.Path));
        dir.File(".soldetix-install-marker", "{");
        Assert.Equal("not installed", ReleaseStatus.ApplicationVersion(dir.Path));
    }

    /// <summary>An install whose application answers --version with the given text.</summary>
    static string Install(TempDir dir, string marked, string reported, string launcherHash = "")
    {
        var launcher = dir.File("soldetix-installer-launcher.exe", "launcher bytes");
        // An empty argument means the real hash is used, so only a value passed in explicitly
        // causes a mismatch.
        if (launcherHash == "") launcherHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(launcher)));
        dir.File(".soldetix-install-marker", $$"""{ "compiledInstall": { "version": "{{marked}}" } }""");
        // The applied version "v1.2.3" against the marked "1.2.3" shows that a leading v is
        // ignored when the two are compared.
        dir.File("updater/applied-release-manifest.json", $$"""{ "version": "v1.2.3", "assets": [ { "id": "installer.windows-x64", "sha256": "{{launcherHash}}" } ] }""");
        var app = dir.File("current/soldetix.exe", $"#!/bin/sh\necho {reported}\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return launcher;
    }

    [Fact]
    public async Task VerifyAsync_passes_a_matching_install()
    {
        using var dir = new TempDir();
        await ReleaseStatus.VerifyAsync(dir.Path, Install(dir, "1.2.3", "v1.2.3"));
    }

    [Theory]
    [InlineData("1.2.4", "1.2.3", "", "Application version does not match")]
    [InlineData("1.2.3", "1.2.3", "00", "Launcher and application updates do not match")]
    [InlineData("1.2.3", "9.9.9", "", "did not pass its version check")]
    public async Task VerifyAsync_refuses_a_mismatch(string marked, string reported, string launcherHash, string message)
    {
        using var dir = new TempDir();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ReleaseStatus.VerifyAsync(dir.Path, Install(dir, marked, reported, launcherHash)));
        Assert.Contains(message, error.Message);
    }
}
