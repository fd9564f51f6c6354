/*
 * Chooses a release channel, finds and validates a release manifest for it, downloads and
 * hash-checks the assets it lists, and later confirms that an installation matches the manifest it
 * recorded. ReleaseChannel folds many spellings into "beta" or "prod" and can derive the channel
 * of the newest published release. ReleaseManifest turns that channel and the explicit, local,
 * packaged or saved sources into one normalized HTTPS URL or full file path, then reads the
 * manifest and rejects it if it belongs to another channel. Assets go through DownloadAssetAsync
 * and then CheckAssetAsync, and Applied builds the manifest text kept under updater/.
 * ReleaseStatus.VerifyAsync reads that recorded manifest back and checks the installed marker, the
 * launcher hash and the application's own --version output against it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Soldetix.EndUserInstaller;

internal static class ReleaseChannel
{
    /// <summary>
    /// Aliases are matched after trimming and lowercasing, so " Preview " gives "beta" and "stable"
    /// gives "prod". Null or any unknown word gives null, which lets callers fall through to the
    /// next candidate.
    /// </summary>
    internal static string? Preference(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "beta" or "prerelease" or "end-user-x" or "pre-release" or "preview" or "dev" => "beta",
        "prod" or "stable" or "latest" or "soldetix/end-user" => "prod",
        _ => null
    };

    /// <summary>
    /// The first argument that names a known channel wins, in the order saved, configured,
    /// installed, discovered, packaged. For example, Initial(null, "nightly", "stable", null, null)
    /// skips the unknown "nightly" and returns "prod", and "prod" is also the result when nothing
    /// is recognized.
    /// </summary>
    internal static string Initial(string? saved, string? configured, string? installed, string? discovered, string? packaged)
        => Preference(saved) ?? Preference(configured) ?? Preference(installed) ?? Preference(discovered) ?? Preference(packaged) ?? "prod";

    internal static string LatestPublished(string json)
    {
        using var document = JsonDocument.Parse(json);
        // An entry is kept only if draft is false, the tag is not blank, prerelease is a boolean
        // and published_at parses; the newest of these by publish time decides the channel. An
        // entry with no draft property is dropped, not treated as a non-draft.
        var release = document.RootElement.EnumerateArray()
            .Where(release => release.TryGetProperty("draft", out var draft) && draft.ValueKind == JsonValueKind.False)
            .Where(release => release.TryGetProperty("tag_name", out var tag) && !string.IsNullOrWhiteSpace(tag.GetString()))
            .Where(release => release.TryGetProperty("prerelease", out var prerelease)
                && prerelease.ValueKind is JsonValueKind.True or JsonValueKind.False)
            .Select(release => (release, published: release.TryGetProperty("published_at", out var value)
                && DateTimeOffset.TryParse(value.GetString(), out var time) ? (DateTimeOffset?)time : null))
            .Where(release => release.published is not null)
            .OrderByDescending(release => release.published)
            .FirstOrDefault();
        // When no entry survives, FirstOrDefault yields a default tuple whose published value is
        // null, and that is how an empty result is detected.
        if (release.published is null)
        {
            throw new InvalidDataException("No published release channel was found.");
        }
        // GetBoolean cannot fail here because the filter above already required prerelease to be
        // true or false.
        return release.release.GetProperty("prerelease").GetBoolean() ? "beta" : "prod";
    }

    internal static async Task<string> FetchLatestPublishedAsync(HttpClient http, CancellationToken cancellation = default)
    {
        // Only the first page of up to 100 releases is requested, so a release beyond that page
        // never decides the channel.
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.github.com/repos/example-owner/soldetix-orchestrator/releases?per_page=100");
        request.Headers.UserAgent.ParseAdd("Soldetix-Release-Channel");
        using var response = await http.SendAsync(request, cancellation);
        // A non-success status throws HttpRequestException before any JSON is parsed.
        response.EnsureSuccessStatusCode();
        return LatestPublished(await response.Content.ReadAsStringAsync(cancellation));
    }
}

internal static class ReleaseManifest
{
    /// <summary>
    /// Blank input gives null, a rooted path or any non-URL text gives a full path, and an HTTPS
    /// URL gives its absolute form. For example, "manifests/beta.json" becomes a full path under
    /// the current directory, while an http URL, or an HTTPS URL with user info or a #fragment,
    /// throws.
    /// </summary>
    internal static string? Normalize(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        source = source.Trim();
        if (Path.IsPathRooted(source)) return Path.GetFullPath(source);
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return Path.GetFullPath(source);
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
        {
            throw new InvalidDataException("Release manifest must be an HTTPS URL or a local file path.");
        }
        return uri.AbsoluteUri;
    }


    internal static string? Resolve(
        string? channel,
        string? explicitSource,
        string? localSource,
        string? packagedSource,
        string? packagedChannel,
        string? savedSource = null,
        string? savedChannel = null)
    {
        // An explicit or local source wins whatever the channel and may be a file path; the
        // packaged and saved sources below must be HTTPS.
        if (!string.IsNullOrWhiteSpace(explicitSource)) return Normalize(explicitSource);
        if (!string.IsNullOrWhiteSpace(localSource)) return Normalize(localSource);

        var selected = ReleaseChannel.Preference(channel);
        // The packaged source is used only when the requested channel equals the channel it was
        // packaged for. If Https rejects it, the exception propagates, unlike the saved source.
        if (selected is not null && selected == ReleaseChannel.Preference(packagedChannel) && !string.IsNullOrWhiteSpace(packagedSource))
        {
            return Https(packagedSource);
        }
        // The persisted source is an offline fallback for an explicitly selected
        // channel; it must not override a deliberate channel change.
        if (selected is null || selected != ReleaseChannel.Preference(savedChannel) || string.IsNullOrWhiteSpace(savedSource))
        {
            // Null means no alternate feed: the channel is unrecognized, it differs from the saved
            // channel, or no source was saved.
            return null;
        }
        try
        {
            return Https(savedSource);
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException or NotSupportedException)
        {
            // A saved source that fails validation is treated as absent, so this returns null
            // instead of throwing.
            return null;
        }
    }

    private static string? Https(string source)
    {
        // Normalize runs first, so a relative path becomes a full file path and then fails the
        // HTTPS check.
        var normalized = Normalize(source);
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? normalized : throw new InvalidDataException("A saved or packaged release source must use HTTPS.");
    }

    internal static async Task<JsonDocument> ReadAsync(HttpClient http, string source, string channel, CancellationToken cancellation = default)
    {
        // The method throws before any request if the client has a default Authorization header,
        // so no credentials set on the client go out with a manifest fetch from here.
        if (http.DefaultRequestHeaders.Authorization is not null)
        {
            throw new InvalidOperationException("Alternate release feeds require an unauthenticated HTTP client.");
        }
        var normalized = Normalize(source)!;
        // An HTTPS URL is downloaded; anything else Normalize returned is a full path and is read
        // from disk.
        var json = Uri.TryCreate(normalized, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? await http.GetStringAsync(uri, cancellation)
            : await File.ReadAllTextAsync(normalized, cancellation);
        // The caller owns the returned document and must dispose it; if any check fails, the catch
        // disposes it before rethrowing.
        var document = JsonDocument.Parse(json);
        try
        {
            var root = document.RootElement;
            var version = root.GetProperty("version").GetString();
            // The version must be 1 to 64 characters of letters, digits, '.', '+' or '-';
            // "1.4.0-rc.2" passes and "1.4 beta" does not.
            if (string.IsNullOrWhiteSpace(version) || version.Length > 64
                || !System.Text.RegularExpressions.Regex.IsMatch(version, "^[0-9A-Za-z.+-]+$"))
            {
                throw new InvalidDataException("The release manifest has an invalid version.");
            }
            // Without a channel property, a '-' in the version means beta, so "1.4.0-rc.2" is beta
            // and "1.4.0" is prod. A channel property with an unknown value maps to null and is
            // rejected below.
            var manifestChannel = root.TryGetProperty("channel", out var value)
                ? ReleaseChannel.Preference(value.GetString()) : version.Contains('-') ? "beta" : "prod";
            // The check also fails when the requested channel is itself unrecognized, because a
            // non-null manifest channel never equals null.
            if (manifestChannel is null || manifestChannel != ReleaseChannel.Preference(channel))
            {
                throw new InvalidDataException("The selected release manifest belongs to another channel.");
            }
            return document;
        }
        catch { document.Dispose(); throw; }
    }

    internal static JsonElement Asset(JsonDocument manifest, string id)
    {
        // The first asset whose id matches exactly is returned, and later duplicates are ignored.
        foreach (var asset in manifest.RootElement.GetProperty("assets").EnumerateArray())
            if (asset.TryGetProperty("id", out var value) && value.GetString() == id) return asset;
        throw new InvalidDataException($"The release manifest has no {id} asset.");
    }

    /// <summary>
    /// Fetches an asset's "url" to destination: an HTTPS URL, or a path beside a local manifest.
    /// </summary>
    internal static async Task DownloadAssetAsync(HttpClient http, string manifestSource, JsonElement asset, string destination, CancellationToken cancellation = default)
    {
        // A null url becomes an empty string, which is not an absolute URI and so takes the
        // relative-path branch.
        var url = asset.GetProperty("url").GetString() ?? "";
        var manifest = Normalize(manifestSource)!;
        var localManifest = LocalManifest(manifest);
        var remote = Remote(url, out var uri);
        // Two cases are allowed: an absolute, non-file HTTPS URL, or a path when the manifest
        // itself is local. An http URL, or any path under an HTTPS manifest, throws.
        if (remote && uri!.Scheme != Uri.UriSchemeHttps || !remote && !localManifest)
            throw new InvalidDataException("A release asset must be an HTTPS URL or a path beside a local manifest.");
        await using var source = remote
            ? await http.GetStreamAsync(uri, cancellation)
            : File.OpenRead(Path.GetFullPath(url, Path.GetDirectoryName(manifest)!));
        // File.Create truncates any existing destination, and no hash is checked here, which is
        // why callers follow with CheckAssetAsync.
        await using var target = File.Create(destination);
        await source.CopyToAsync(target, cancellation);
    }

    /// <summary>
    /// Returns true for anything that is not an HTTPS URL, which after Normalize means a full file
    /// path.
    /// </summary>
    static bool LocalManifest(string manifest) => !(Uri.TryCreate(manifest, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// file: URIs do not count as remote, so they take the local-path branch.
    /// </summary>
    static bool Remote(string url, out Uri? uri) => Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile;

    /// <summary>
    /// The manifest as an installation records it in updater/: each path beside a local manifest
    /// made full, so that DownloadAssetAsync finds the same file from the copy.
    /// </summary>
    internal static string Applied(JsonDocument manifest, string manifestSource)
    {
        // The rewrite works on a mutable copy and leaves the caller's JsonDocument unchanged.
        var applied = JsonNode.Parse(manifest.RootElement.GetRawText())!;
        var source = Normalize(manifestSource)!;
        // Under an HTTPS manifest every url is recorded unchanged; paths are rewritten only for
        // local manifests.
        if (LocalManifest(source))
            foreach (var item in applied["assets"]!.AsArray())
                if (item?["url"] is JsonValue value && value.TryGetValue<string>(out var url) && !Remote(url, out _))
                    item["url"] = Path.GetFullPath(url, Path.GetDirectoryName(source)!);
        return applied.ToJsonString();
    }

    /// <summary>
    /// Throws unless the file's SHA-256 is the asset's "sha256".
    /// </summary>
    internal static async Task CheckAssetAsync(string path, JsonElement asset, CancellationToken cancellation = default)
    {
        // A null sha256 value never matches, so it throws as well.
        if (!await MatchesAsync(path, asset.GetProperty("sha256").GetString(), cancellation))
            throw new InvalidDataException("The downloaded file does not match its SHA-256. Nothing was replaced.");
    }

    internal static async Task<bool> MatchesAsync(string path, string? sha256, CancellationToken cancellation = default)
    {
        await using var stream = File.OpenRead(path);
        // ToHexString produces uppercase hex, and the case-insensitive comparison means a
        // lowercase hash in the manifest also matches.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}

internal static class ReleaseStatus
{
    /// <summary>
    /// Reads the SoldetixVersion metadata attribute of the executing assembly and falls back to
    /// "development" when it is absent.
    /// </summary>
    internal static string LauncherVersion => Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(item => item.Key == "SoldetixVersion")?.Value ?? "development";

    internal static string ApplicationVersion(string root)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, InstallerWindow.MarkerName)));
            var version = document.RootElement.GetProperty("compiledInstall").GetProperty("version").GetString() ?? "unknown";
            // A marker that is missing, unreadable or malformed ends in "not installed", while a
            // readable marker with a null or badly formed version gives "unknown".
            return System.Text.RegularExpressions.Regex.IsMatch(version, "^[0-9A-Za-z.+-]{1,64}$") ? version : "unknown";
        }
        catch
        {
            return "not installed";
        }
    }

    internal static async Task VerifyAsync(string root, string launcher)
    {
        // Only the recorded version and the hash of the installer.windows-x64 asset are used from
        // this manifest.
        var contract = await File.ReadAllTextAsync(Path.Combine(root, "updater", "applied-release-manifest.json"));
        using var manifest = JsonDocument.Parse(contract);
        var version = manifest.RootElement.GetProperty("version").GetString()!;
        // A leading 'v' is ignored on both sides, so "v1.4.0" matches "1.4.0".
        var installed = ApplicationVersion(root).TrimStart('v');
        if (installed != version.TrimStart('v'))
            throw new InvalidOperationException("Application version does not match the selected update. Retry installation.");

        var asset = manifest.RootElement.GetProperty("assets").EnumerateArray()
            .First(item => item.GetProperty("id").GetString() == "installer.windows-x64");
        // The launcher file must have the same SHA-256 as the release's installer asset; First
        // above throws if that asset is missing.
        if (!await ReleaseManifest.MatchesAsync(launcher, asset.GetProperty("sha256").GetString()))
            throw new InvalidOperationException("Launcher and application updates do not match yet. Retry installation.");

        var info = new ProcessStartInfo(Path.Combine(root, "current", "soldetix.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("--version");
        info.Environment["SOLDETIX_SKIP_UPDATE"] = "1";
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Application could not start.");
        // Both pipes are drained concurrently before the wait, so the child cannot stall on a full
        // stream that nobody is reading.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // After 30 seconds the wait is cancelled, the child and its process tree are killed, and
        // the cancellation exception propagates.
        try { await process.WaitForExitAsync(timeout.Token); }
        catch
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            throw;
        }
        // Stdout and stderr are joined and trimmed, so the check passes only when the whole
        // combined output is the bare version; for example, "v1.4.0\n" matches manifest version
        // "1.4.0".
        var reported = ((await output) + (await errors)).Trim().TrimStart('v');
        if (process.ExitCode != 0 || reported != version.TrimStart('v'))
            throw new InvalidOperationException("The installed application did not pass its version check. Use Fix installation to retry.");
    }
}
