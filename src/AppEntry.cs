using System;
using System.Linq;
using System.Windows;

namespace Soldetix.EndUserInstaller;

public sealed class AppEntry : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Checked before any Application is created, so the helper host runs without opening a WPF
        // window.
        if (args.Contains("--computer-use-host", StringComparer.OrdinalIgnoreCase))
        {
            ComputerUseHost.Run();
            return;
        }

        var app = new AppEntry();
        var previewWorkspace = args.Contains("--workspace-preview", StringComparer.OrdinalIgnoreCase);
        var workspaceLive = args.Contains("--workspace-live", StringComparer.OrdinalIgnoreCase);
        var workspaceSetup = args.Contains("--workspace-setup", StringComparer.OrdinalIgnoreCase);
        var completeUpdate = args.Contains("--complete-update", StringComparer.OrdinalIgnoreCase);
        // Unlike the other switches, this lookup is case-sensitive and exact, so
        // "--Update-Manifest" is ignored. The manifest value must be the next argument; a trailing
        // switch with nothing after it yields null.
        var manifestIndex = Array.IndexOf(args, "--update-manifest");
        var commandLineManifest = manifestIndex >= 0 && manifestIndex + 1 < args.Length
            ? ReleaseManifest.Normalize(args[manifestIndex + 1])
            : null;
        InstallerWindow.CommandLineManifest = commandLineManifest;
        // --legacy-installer overrides every workspace switch.
        Window window = args.Contains("--legacy-installer", StringComparer.OrdinalIgnoreCase)
            ? new InstallerWindow(null, false, false)
            : new WorkspacePreviewWindow(!previewWorkspace, workspaceSetup || completeUpdate, workspaceLive, completeUpdate, commandLineManifest);
        app.Run(window);
    }
}
