using System.IO.Compression;

namespace Soldetix.EndUserInstaller.Tests;

/// <summary>
/// This class sets CODY_COMPILED_INSTALL_ROOT, which InstalledRoot reads, so it runs apart from the
/// other tests.
/// </summary>
[Collection("environment")]
public class WorkspaceRuntimeTests
{
    static void Ship(TempDir dir, string version, string terminal)
    {
        dir.File(".soldetix-install-marker", $$"""{ "compiledInstall": { "version": "{{version}}" } }""");
        var archive = Path.Combine(dir.Path, "current", "workspace-runtime.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        // Opening in Create mode does not overwrite an existing archive, so the old one is deleted
        // first; File.Delete ignores a file that is missing.
        File.Delete(archive);
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        // Only the terminal text changes between calls, so each extraction can be told apart.
        foreach (var (name, text) in new[] { ("node.exe", "node"), ("connect.mjs", "connect"), ("workspace-pty.mjs", "pty"), ("terminal/index.html", terminal) })
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
    }

    [Fact]
    public async Task Ensure_extracts_once_per_version_and_reuses_it()
    {
        using var dir = new TempDir();
        using var _ = new EnvScope(("CODY_COMPILED_INSTALL_ROOT", dir.Path));
        Ship(dir, "1.0.0", "first");
        var first = WorkspaceRuntime.Ensure();
        // The runtime folder lies under the install root.
        Assert.StartsWith(dir.Path, first);
        Assert.True(File.Exists(Path.Combine(first, "node.exe")));
        Assert.Equal("first", File.ReadAllText(Path.Combine(first, "terminal", "index.html")));

        // The same version is not extracted again, even when the archive changed.
        Ship(dir, "1.0.0", "changed");
        Assert.Equal(first, WorkspaceRuntime.Ensure());
        Assert.Equal("first", File.ReadAllText(Path.Combine(first, "terminal", "index.html")));

        Ship(dir, "1.1.0", "second");
        var second = WorkspaceRuntime.Ensure();
        Assert.NotEqual(first, second);
        Assert.Equal("second", File.ReadAllText(Path.Combine(second, "terminal", "index.html")));

        // Both callers at once get the same folder.
        Ship(dir, "1.2.0", "third");
        var both = await Task.WhenAll(Task.Run(WorkspaceRuntime.Ensure), Task.Run(WorkspaceRuntime.Ensure));
        Assert.Equal(both[0], both[1]);
    }

    [Fact]
    public void Ensure_sends_the_user_to_Fix_installation_when_the_archive_is_missing()
    {
        using var dir = new TempDir();
        using var _ = new EnvScope(("CODY_COMPILED_INSTALL_ROOT", dir.Path));
        // The marker is present but the archive is not, so the version resolves and the missing
        // archive is the only fault.
        dir.File(".soldetix-install-marker", """{ "compiledInstall": { "version": "1.0.0" } }""");
        var error = Assert.Throws<FileNotFoundException>(WorkspaceRuntime.Ensure);
        Assert.Contains("Fix installation", error.Message);
    }
}
