using System.Net;

namespace Soldetix.EndUserInstaller.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("soldetix-test-").FullName;

    public string File(string relative, string text)
    {
        var path = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>An in-test HTTP handler: each request is answered by the given function.</summary>
sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Text(string body, HttpStatusCode code = HttpStatusCode.OK) => new(code) { Content = new StringContent(body) };
}

/// <summary>Tests that set environment variables run one at a time, apart from all others.</summary>
[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection { }

/// <summary>Sets environment variables for one test and puts the old values back afterwards.</summary>
sealed class EnvScope : IDisposable
{
    readonly Dictionary<string, string?> previous = new();

    public EnvScope(params (string name, string? value)[] values)
    {
        foreach (var (name, value) in values)
        {
            previous[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    public void Dispose()
    {
        foreach (var (name, value) in previous) Environment.SetEnvironmentVariable(name, value);
    }
}
