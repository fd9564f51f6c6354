using System.IO;
using System.IO.Compression;

namespace Soldetix.EndUserInstaller;

/// <summary>
/// The installed application ships node.exe, connect.mjs, workspace-pty.mjs and terminal/index.html
/// as current/workspace-runtime.zip; the live terminal and the PC bridge run them from a folder
/// extracted once per application version under the install root.
/// </summary>
internal static class WorkspaceRuntime
{
    static readonly object extraction = new();

    internal static string Ensure()
    {
        var root = InstallerWindow.InstalledRoot;
        var folder = Path.Combine(root, "workspace-runtime", ReleaseStatus.ApplicationVersion(root));
        // The terminal and the PC bridge may ask at once; one of them extracts, the other reuses.
        lock (extraction)
        {
            if (Directory.Exists(folder)) return folder;
            var archive = Path.Combine(root, "current", "workspace-runtime.zip");
            if (!File.Exists(archive))
                throw new FileNotFoundException("The workspace runtime is missing from this installation. Use Fix installation to repair it.", archive);
            // Extracted beside the folder and moved in whole, so a broken extraction is never reused.
            var staging = folder + "." + Guid.NewGuid().ToString("N");
            try
            {
                ZipFile.ExtractToDirectory(archive, staging);
                Directory.Move(staging, folder);
            }
            finally
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
            return folder;
        }
    }
}
