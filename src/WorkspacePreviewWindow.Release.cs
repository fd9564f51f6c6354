using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    /// <summary>
    /// Index 1 is beta; any other index, including no selection at -1, gives prod.
    /// </summary>
    string SelectedChannel => channel.SelectedIndex == 1 ? "beta" : "prod";

    /// <summary>
    /// True only when the variable equals "danabot" ignoring case; an unset variable gives false.
    /// </summary>
    static bool IsDanabotModelProfile => string.Equals(Environment.GetEnvironmentVariable("SOLDETIX_MODEL_PROFILE"), "danabot", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// After a channel change: Install update waits for the check of the new channel.
    /// </summary>
    void UpdateRowActions()
    {
        installUpdate.Visibility = Visibility.Collapsed;
        tui.IsEnabled = web.IsEnabled = (!liveWorkspace || sourceWorkspace || InstallerWindow.IsInstallationReady) && setupInstaller?.IsBusy != true && !finishingUpgrade;
        RefreshExternalActions();
    }

    async Task CompletePendingUpdateAsync(string manifest, bool repair)
    {
        // ShowSetup runs first because it creates setupInstaller when none exists yet.
        ShowSetup(repair);
        if (setupInstaller is not { } installer) return;
        installer.UpdateManifest = manifest;
        Record("Launcher updated. Completing the application update...");
        try { await installer.StartInstallationAsync(); }
        // The manifest is cleared after one run so later installs resolve their own release.
        finally { installer.UpdateManifest = null; }
    }

    async Task RunStartupChecksAsync()
    {
        LauncherPage();
        launchButton.IsEnabled = repairButton.IsEnabled = false;
        try
        {
            if (!sourceWorkspace)
            {
                var root = InstalledRoot;
                await Task.Run(() =>
                {
                    // Without the marker file there is no installation yet, so nothing is checked.
                    // A failed check throws out of this method after the buttons are re-enabled.
                    if (!File.Exists(Path.Combine(root, InstallerWindow.MarkerName))) return;
                    if (!File.Exists(CompiledCLI))
                        throw new InvalidOperationException("The Soldetix application files are missing. Use Fix installation to repair them.");
                    if (ReleaseStatus.ApplicationVersion(root) is "unknown" or "not installed")
                        throw new InvalidOperationException("The installed Soldetix version can't be read. Use Fix installation to repair it.");
                });
            }
            SetStatus("Ready", Green);
            if (setupMode) ShowSetup();
        }
        finally
        {
            launchButton.IsEnabled = repairButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Refreshes the model status quietly, so modelSetupVerified is known before Terminal or Web
    /// is clicked.
    /// </summary>
    Task WarmModelCatalogueAsync() => Dispatcher.InvokeAsync(() => RunModelSetup("status", null, null, false, null)).Task.Unwrap();
}
