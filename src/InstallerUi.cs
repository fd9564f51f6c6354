using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Soldetix.EndUserInstaller;

internal static class InstallerUi
{
    /// <summary>
    /// The exception's own message where the project wrote it for the user, else the fallback.
    /// </summary>
    internal static string SafeMessage(Exception exception, string fallback)
        => exception is InvalidOperationException or InvalidDataException ? exception.Message : fallback;
}

internal static class PendingUpdate
{
    /// <summary>
    /// True when the manifest, a local path or an HTTPS address, declares a non-empty
    /// "certificate"; a manifest that can't be read declares none.
    /// </summary>
    internal static bool RequiresCertificate(string manifest)
    {
        try
        {
            var source = ReleaseManifest.Normalize(manifest)!;
            string json;
            if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                using var response = http.Send(request).EnsureSuccessStatusCode();
                using var reader = new StreamReader(response.Content.ReadAsStream());
                json = reader.ReadToEnd();
            }
            else json = File.ReadAllText(source);
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("certificate", out var certificate)
                && certificate.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(certificate.GetString());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException or JsonException or InvalidDataException or TaskCanceledException)
        {
            return false;
        }
    }
}
