/*
 * Wires the preview window's lifetime events and user actions into the installer workflow. On
 * load, a live non-source workspace first resolves its release channel while the channel and
 * install controls are disabled. Load then runs the update check, may install an available update,
 * verifies an applied release manifest, and finally shows Home unless setup took over. Closing
 * cancels model setup, calls DisposeEmbedded on the setup installer, detaches the animation
 * preference handler, stops the update timer and cancels the lifetime token that both the load
 * sequence and a doctor run observe. Other handlers run the CLI doctor with a timeout, save a JSON
 * diagnostic report and forward clicks to async operations.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Button = System.Windows.Controls.Button;
using Window = System.Windows.Window;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    /// <summary>
    /// The flags are captured by the lambdas, so they are fixed once attached;
    /// animationPreferenceChanged is only unsubscribed here, so the caller must pass the same
    /// delegate it added to SystemParameters.StaticPropertyChanged.
    /// </summary>
    private void AttachWorkspaceHandlers(bool liveWorkspace, bool sourceWorkspace, bool completeUpdate, PropertyChangedEventHandler animationPreferenceChanged)
    {
        Loaded += async (_, _) =>
        {
            AnimateBanner();
            if (liveWorkspace && !sourceWorkspace)
            {
                // Both controls stay disabled while the channel resolves, so a user choice cannot
                // interleave with the default selection below.
                installUpdate.IsEnabled = false;
                channel.IsEnabled = false;
                try
                {
                    var releaseChannel = await InstallerWindow.ResolveInitialReleaseChannelAsync();
                    // The window may have closed during the await; returning here leaves the
                    // controls untouched apart from the finally block.
                    if (lifetime.IsCancellationRequested)
                    {
                        return;
                    }
                    // The flag makes the SelectionChanged handler below return early, so setting
                    // the default neither applies after verification nor records a channel entry;
                    // "beta" gives index 1, any other value index 0.
                    settingDefaultChannel = true;
                    channel.SelectedIndex = releaseChannel == "beta" ? 1 : 0;
                    setupInstaller?.SelectChannel(releaseChannel, applyAfterVerification: false);
                }
                catch (Exception exception)
                {
                    // The channel selected at construction stays, and start-up goes on to the
                    // update check and Home.
                    Record("Release channel: " + exception.Message);
                }
                finally
                {
                    // Runs on success, failure and the early cancellation return, so the flag is
                    // never left set and the controls never stay disabled.
                    settingDefaultChannel = false;
                    installUpdate.IsEnabled = true;
                    channel.IsEnabled = true;
                }
            }

            // resumeSetup records that setup was shown for setup mode or an update, so Home() at
            // the end does not replace the setup view. The constructor's Loaded handler completes
            // a pending update.
            var resumeSetup = setupMode;
            updateTimer.Start();
            // A value of exactly "1" skips the update check, the automatic install and the
            // manifest verification; RunDoctorAsync sets the same variable for its child process.
            if (Environment.GetEnvironmentVariable("SOLDETIX_SKIP_UPDATE") != "1")
            {
                await CheckUpdatesAsync();
                // An update is installed automatically only outside update completion, in a live
                // non-source workspace with a ready installation; resumeSetup then stops Home from
                // replacing the setup view.
                if (!completeUpdate && liveWorkspace && !sourceWorkspace && applicationUpdateAvailable && InstallerWindow.IsInstallationReady)
                {
                    resumeSetup = true;
                    await InstallUpdateAsync();
                }

                // The applied manifest's presence triggers verification; a failure is shown in
                // status and appended to updateStages, which SaveReport exports.
                if (!completeUpdate && liveWorkspace && !sourceWorkspace &&
                    File.Exists(Path.Combine(InstalledRoot, "updater", "applied-release-manifest.json")))
                {
                    try
                    {
                        await ReleaseStatus.VerifyAsync(InstalledRoot, InstalledLauncher);
                        Record("Launcher and application release verified.");
                    }
                    catch
                    {
                        status.Text = "Update verification needs attention. Open Fix installation.";
                        updateStages.Add(DateTime.UtcNow.ToString("o") + " startup completion check failed");
                    }
                }
            }

            if (liveWorkspace && !sourceWorkspace && !resumeSetup)
            {
                Home();
            }
        };
        Closed += (_, _) =>
        {
            // The lifetime token is cancelled last, which ends a pending await in the Loaded
            // handler or a running doctor wait.
            CancelModelSetup();
            setupInstaller?.DisposeEmbedded();
            SystemParameters.StaticPropertyChanged -= animationPreferenceChanged;
            updateTimer.Stop();
            lifetime.Cancel();
        };
        channel.SelectionChanged += (_, _) =>
        {
            // Skips changes made while the default channel is being applied.
            if (settingDefaultChannel)
            {
                return;
            }
            // Index 1 is beta; every other index maps to prod. The constructor's handler saves the
            // choice and checks for updates.
            setupInstaller?.SelectChannel(SelectedChannel, applyAfterVerification: true);
            Record($"Channel: {channel.SelectedItem}");
        };
    }

    /// <summary>
    /// Navigation goes through OpenLink and is marked handled so the Hyperlink does not navigate by
    /// itself; hover fades the shared brush, instantly when motion is disabled.
    /// </summary>
    private void AttachLinkAnimation(Hyperlink link, string url, SolidColorBrush brush)
    {
        void Animate(Color color)
        {
            brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(color, TimeSpan.FromMilliseconds(MotionEnabled ? 160 : 0)));
        }

        link.RequestNavigate += (_, eventArguments) =>
        {
            OpenLink(url);
            eventArguments.Handled = true;
        };
        link.MouseLeave += (_, _) => Animate(Color.FromRgb(175, 182, 188));
        link.MouseEnter += (_, _) => Animate(Color.FromRgb(112, 184, 255));
    }

    private async Task RunDoctorAsync(Button diagnose, TextBlock result)
    {
        // runningDoctor plus the disabled button keep a second click from starting another doctor
        // process.
        if (runningDoctor)
        {
            return;
        }
        runningDoctor = true;
        diagnose.IsEnabled = false;
        result.Text = "Running soldetix doctor...";
        try
        {
            var root = InstalledRoot;
            var cli = CompiledCLI;
            if (!File.Exists(cli))
            {
                throw new FileNotFoundException("CLI is missing. Open the repair installer below.");
            }

            var startInfo = new ProcessStartInfo(cli)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = root
            };
            startInfo.ArgumentList.Add("doctor");
            startInfo.ArgumentList.Add("--verbose");
            // The child doctor run is told to skip its own update step.
            startInfo.Environment["SOLDETIX_SKIP_UPDATE"] = "1";
            var localConfig = Path.Combine(root, ".cody", "generated");
            if (Directory.Exists(localConfig))
            {
                // The generated local config directory is passed only when it exists, otherwise
                // the child uses its default.
                startInfo.Environment["CODY_CONFIG_DIR"] = localConfig;
            }
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start doctor.");
            // Both pipes are drained before waiting, so a child that fills one output buffer
            // cannot block its own exit.
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEndAsync();
            // The linked token fires when the window closes or after 60 seconds, whichever comes
            // first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch
            {
                // On cancellation the whole process tree is killed, then the exception is rethrown
                // so the outer catch reports it.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
                throw;
            }
            // Standard output comes first, then standard error; URLs are masked and each non-blank
            // line is trimmed and recorded in Activity.
            var output = await standardOutput + await standardError;
            foreach (var line in Regex.Replace(output, @"https?://\S+", "[URL hidden]").Split('\n').Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                Record(line.Trim());
            }
            result.Text = process.ExitCode == 0
                ? "Diagnostics passed. Full output is in Activity."
                : "Doctor reported issues. Review Activity before repairing.";
        }
        catch (Exception exception)
        {
            // Timeout and window close both surface as OperationCanceledException and share one
            // message.
            result.Text = exception is OperationCanceledException ? "Diagnostics cancelled or timed out." : exception.Message;
            Record(result.Text);
        }
        finally
        {
            runningDoctor = false;
            diagnose.IsEnabled = true;
        }
    }

    private void Repair(Window dialog)
    {
        dialog.Close();
        ShowSetup(true);
    }

    private void SaveReport(TextBlock result)
    {
        var save = new Microsoft.Win32.SaveFileDialog { FileName = "soldetix-diagnostics.json", Filter = "JSON report|*.json" };
        if (save.ShowDialog(this) != true)
        {
            return;
        }
        // Index 1 is reported as "beta" and any other index as "stable"; stages copies
        // updateStages at save time.
        var content = new
        {
            createdUtc = DateTime.UtcNow,
            launcherVersion = ReleaseStatus.LauncherVersion,
            applicationVersion = ReleaseStatus.ApplicationVersion(InstalledRoot),
            channel = channel.SelectedIndex == 1 ? "beta" : "stable",
            ready = InstallerWindow.IsInstallationReady,
            updateAvailable = applicationUpdateAvailable,
            modelSetupVerified,
            stages = updateStages.ToArray()
        };
        try
        {
            // A write failure is only reported in the result text, not recorded.
            File.WriteAllText(save.FileName, System.Text.Json.JsonSerializer.Serialize(content, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            result.Text = "Diagnostic report saved. No conversation or credentials included.";
        }
        catch
        {
            result.Text = "Could not save the report. Choose another location.";
        }
    }

    /// <summary>
    /// The defaulted parameters let these async void wrappers serve both as Click handlers and as
    /// plain calls.
    /// </summary>
    private async void CheckForUpdates(object? sender = null, RoutedEventArgs? ignored = null)
    {
        await CheckUpdatesAsync();
    }

    private async void InstallUpdate(object? sender = null, RoutedEventArgs? ignored = null)
    {
        await InstallUpdateAsync();
    }

    private async void OpenPCSettings(object? sender = null, RoutedEventArgs? ignored = null)
    {
        await OpenPCSettingsAsync();
    }

    private async void OpenWebInBrowser(object? sender = null, RoutedEventArgs? ignored = null)
    {
        await OpenWebInBrowserAsync();
    }

    private void GoBackInSite(object sender, RoutedEventArgs eventArguments)
    {
        // Steps back through browser history while possible, then falls back to Home.
        if (siteBrowser?.CanGoBack == true)
        {
            siteBrowser.GoBack();
            return;
        }
        Home();
    }

    private void ReloadSite(object sender, RoutedEventArgs eventArguments)
    {
        siteBrowser?.Reload();
    }

    private void OnSiteClosed(object? sender, EventArgs eventArguments)
    {
        // Disposes the site browser when its site reports it has closed.
        siteBrowser.Dispose();
    }

    private void OpenSiteExternally(string url)
    {
        OpenExternal(url);
    }
}
