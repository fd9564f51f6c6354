/*
 * Runs the window's model-connection setup and its install and upgrade flow. Model setup starts
 * the CLI as a child process and reads its standard output line by line. Lines tagged with the
 * setup prefix carry JSON events that fill the model lists, set status text and decide the
 * modelSetupVerified flag. Installation embeds an installer view, asks the user to close running
 * launchers and CLI processes before files are replaced, then updates the launcher and verifies
 * the release. The fields modelSetupVerified, finishingUpgrade, setupInstaller and updateStages
 * tie these paths together, and the finally blocks restore button states after success or failure.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32.SafeHandles;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    private sealed partial record LocalModelOption(string Id, string Label, bool Fits = true, string[]? Providers = null, string? GgufFile = null, string[]? Aliases = null);

    /// <summary>
    /// Brushes shared by the window's controls, created once per type. The internal ones can be
    /// read elsewhere in the assembly; Cyan and Red stay private to this class.
    /// </summary>
    internal static readonly Brush Canvas = ColorBrush("#18191B");
    internal static readonly Brush Surface = ColorBrush("#202224");
    internal static readonly Brush Line = ColorBrush("#36383B");
    internal static readonly Brush Ink = ColorBrush("#F0F1ED");
    internal static readonly Brush Muted = ColorBrush("#A6AAA9");
    internal static readonly Brush Green = ColorBrush("#BCE5B2");
    private static readonly Brush Cyan = ColorBrush("#83D5DA");
    private static readonly Brush Red = ColorBrush("#F08A80");

    /// <summary>
    /// Runs one CLI onboarding action and turns its event stream into UI state. A run counts as
    /// verified only if the process exits with 0, sends a ready event and sends no error event. It
    /// fails if the user cancelled. Exceptions, including cancellation of the lifetime token, are
    /// caught below. Commands stay disabled for the whole run.
    /// </summary>
    private async Task RunModelSetupCore(string action, string? provider, string? model, bool fallback, string? key)
    {
        // These actions test a new connection, so an earlier verification must not carry over. For
        // other actions the flag keeps its value until a status or ready event changes it.
        if (action is "connect" or "key" or "check") modelSetupVerified = false;
        openRouterSignIn = null;
        UpdateOpenRouterRecovery(true);
        if (action != "status") ShowActivity();
        // Each command is re-enabled in finally according to its Tag, so a failed run cannot leave
        // them all disabled.
        foreach (var item in modelCommands) item.IsEnabled = false;
        if (modelCancel is not null) modelCancel.IsEnabled = true;
        if (modelContinue is not null) modelContinue.IsEnabled = false;
        if (modelMessage is not null && action != "status") modelMessage.Text = action == "connect" ? "Opening your browser. After creating an account, return here and choose Continue after sign-in, or paste your API key." : action == "unload" ? "Unloading the selected model..." : "Loading and testing connection. Please wait...";
        if (action != "status") BeginModelProgress(modelMessage?.Text ?? "Preparing model setup...");
        var receivedReady = false;
        var receivedError = false;
        try
        {
            // A source workspace runs the TypeScript entry point through bun in the package
            // folder. Otherwise the compiled CLI runs in WorkingRoot.
            var psi = new ProcessStartInfo(sourceWorkspace ? Executable("bun") : CompiledCLI)
            {
                WorkingDirectory = sourceWorkspace ? Path.Combine(SourceRoot(), "packages", "soldetix") : WorkingRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            if (sourceWorkspace) foreach (var argument in new[] { "run", "--conditions=browser", "src/index.ts" }) psi.ArgumentList.Add(argument);
            foreach (var argument in new[] { "setup", "onboarding", "--action", action }) psi.ArgumentList.Add(argument);
            if (provider is not null) { psi.ArgumentList.Add("--provider"); psi.ArgumentList.Add(provider); }
            // --yes is only passed along with a model, so that selection goes ahead without a
            // prompt. Stdin is closed right after start anyway.
            if (model is not null) { psi.ArgumentList.Add("--model"); psi.ArgumentList.Add(model); psi.ArgumentList.Add("--yes"); }
            if (fallback) psi.ArgumentList.Add("--fallback");
            // Keeps the child from updating itself mid-setup. The config directory is redirected
            // only when the generated folder already exists.
            psi.Environment["SOLDETIX_SKIP_UPDATE"] = "1";
            if (!sourceWorkspace) psi.Environment["TELLETIX_COMPILED_INSTALL_ROOT"] = InstalledRoot;
            psi.Environment["TELLETIX_DISABLE_PROJECT_CONFIG"] = "1";
            var generated = Path.Combine(InstalledRoot, ".telletix", "generated");
            if (Directory.Exists(generated)) psi.Environment["TELLETIX_CONFIG_DIR"] = generated;
            using var process = new Process { StartInfo = psi };
            process.Start();
            // Stored so that StopModelSetupProcess can reach the running child.
            modelSetupProcess = process;
            // The key goes over stdin as one JSON line rather than as an argument. Closing stdin
            // then gives the child end-of-input, so it never waits for more.
            if (action == "key") await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { apiKey = key }));
            process.StandardInput.Close();
            // Stderr is drained at the same time as stdout. Otherwise a full stderr pipe could
            // stall the child while this loop waits on stdout.
            var errors = process.StandardError.ReadToEndAsync();
            // The lifetime token ends the read when the window goes away. The resulting
            // cancellation exception falls into the catch below.
            while (await process.StandardOutput.ReadLineAsync(lifetime.Token) is { } line)
            {
                // Output lines without the SOLDETIX_SETUP prefix are ignored, so the child may
                // print ordinary logging on stdout without breaking the protocol.
                if (!line.StartsWith("SOLDETIX_SETUP ", StringComparison.Ordinal)) continue;
                var text = line["SOLDETIX_SETUP ".Length..];
                // A tagged line with malformed JSON or a missing required property throws. The
                // whole run then ends through the catch path as not ready.
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                var type = root.GetProperty("type").GetString();
                if (type == "browser")
                {
                    var browserUri = new Uri(root.GetProperty("url").GetString()!);
                    if (browserUri.Scheme != "https" || browserUri.Host != "openrouter.ai" || browserUri.AbsolutePath != "/auth") throw new InvalidDataException("Invalid sign-in address.");
                    openRouterSignIn = browserUri;
                    UpdateOpenRouterRecovery(true);
                    OpenOpenRouterSignIn(browserUri);
                    Record("OpenRouter sign-in opened in your browser.");
                    continue;
                }
                if (type == "status")
                {
                    // A missing verified property counts as not verified.
                    modelSetupVerified = root.TryGetProperty("verified", out var verified) && verified.GetBoolean();
                    // True only when the selected id starts with "openrouter/". A missing or null
                    // value gives false.
                    onlineModelPrimary = root.TryGetProperty("selected", out var selectedModel) && (selectedModel.GetString() ?? "").StartsWith("openrouter/", StringComparison.Ordinal);
                    if (engineMessage is not null) engineMessage.Text = $"{root.GetProperty("memoryGB")} GB RAM\nOllama: {root.GetProperty("ollama").GetString()}\nllama.cpp: {root.GetProperty("llamacpp").GetString()}";
                    // A model counts as fitting unless fits is present and literally false. An
                    // absent fits property therefore means it fits.
                    var localOptions = root.GetProperty("models").EnumerateArray().Select(item => new LocalModelOption(item.GetProperty("id").GetString()!, $"{item.GetProperty("name").GetString()} - approximately {item.GetProperty("downloadGB")} GB download, {item.GetProperty("ram")} GB RAM minimum",
                        !item.TryGetProperty("fits", out var fits) || fits.ValueKind != JsonValueKind.False,
                        item.TryGetProperty("providers", out var providers) ? providers.EnumerateArray().Select(p => p.GetString()!).ToArray() : null,
                        item.TryGetProperty("file", out var file) ? file.GetString() : null,
                        item.TryGetProperty("aliases", out var aliases) ? aliases.EnumerateArray().Select(p => p.GetString()!).ToArray() : null)).ToArray();
                    if (localModelChoice is not null)
                    {
                        localModelChoice.ItemsSource = localOptions;
                        // Prefers qwen3:8b when it fits, otherwise the first fitting option. If
                        // nothing fits, nothing is selected.
                        localModelChoice.SelectedItem = localOptions.FirstOrDefault(x => x.Id == "qwen3:8b" && x.Fits) ?? localOptions.FirstOrDefault(x => x.Fits);
                    }
                    // The installed list and model groups refresh only when the status event
                    // carries installedModels. Otherwise the previous list stays.
                    if (installedModelChoice is not null && root.TryGetProperty("installedModels", out var installed))
                    {
                        var installedOptions = installed.EnumerateArray().Select(item => new InstalledModelOption(
                            item.GetProperty("id").GetString()!,
                            item.GetProperty("provider").GetString()!,
                            item.GetProperty("name").GetString()!,
                            item.TryGetProperty("file", out var file) ? file.GetString() : null,
                            item.TryGetProperty("loaded", out var loaded) && loaded.ValueKind == JsonValueKind.True,
                            item.TryGetProperty("verified", out var verified) && verified.ValueKind == JsonValueKind.True,
                            item.GetProperty("fits").GetBoolean(),
                            item.TryGetProperty("tools", out var tools) && tools.ValueKind == JsonValueKind.False,
                            item.TryGetProperty("testFailed", out var failed) && failed.ValueKind == JsonValueKind.True)).ToArray();
                        installedModelChoice.ItemsSource = installedOptions;
                        // An empty list sets index -1, which clears any earlier selection.
                        installedModelChoice.SelectedIndex = installedOptions.Length != 0 ? 0 : -1;
                        RenderLocalModelGroups(installedOptions, localOptions);
                    }
                    // Verification wins over a saved online connection. onlineConnected is read
                    // without a guard, so a status event lacking it throws.
                    if (modelMessage is not null) modelMessage.Text = modelSetupVerified
                        ? "Previously tested connection found. Ready to continue."
                        : root.GetProperty("onlineConnected").GetBoolean()
                            ? "Saved OpenRouter connection found. Test it to continue, or set up local models."
                            : "Connect OpenRouter in your browser, or choose a local model.";
                    continue;
                }
                if (type == "ready" || type == "progress" || type == "error" || type == "done")
                {
                    // Any of these events means the browser sign-in step is over, so its recovery
                    // link is withdrawn.
                    openRouterSignIn = null;
                    UpdateOpenRouterRecovery(true);
                    var message = root.GetProperty("message").GetString() ?? "";
                    // After the user cancels, late messages do not overwrite the cancellation text
                    // or the activity log.
                    if (modelMessage is not null && !modelSetupCancelled) modelMessage.Text = message;
                    if (type == "progress") UpdateModelProgress(root, message);
                    else
                    {
                    if (!modelSetupCancelled) Record(message);
                    if (type == "error") receivedError = true;
                    }
                    if (type == "ready")
                    {
                        receivedReady = true;
                        // The online model becomes primary only when primary is true and a
                        // provider is named. A ready event without these leaves the earlier value.
                        if (root.TryGetProperty("primary", out var selected) && selected.GetBoolean() && root.TryGetProperty("provider", out var selectedProvider)) onlineModelPrimary = selectedProvider.GetString() == "openrouter";
                    }
                }
            }
            // Stdout has reached end of stream here. The method waits for exit so ExitCode is
            // valid, then awaits the stderr task so it finishes; its text is not used.
            await process.WaitForExitAsync(lifetime.Token);
            await errors;
            // For example, exit 0 with a ready event and no error marks the run verified. Exit 0
            // without ready and without error leaves the status text unchanged.
            if (!modelSetupCancelled && !receivedError && process.ExitCode == 0 && receivedReady) { modelSetupVerified = true; status.Text = "Ready to chat"; }
            else if (!modelSetupCancelled && (receivedError || process.ExitCode != 0)) status.Text = "Model setup needs attention";
            // Discover and unload count as successful without a ready event, as long as the exit
            // code is 0 and no error arrived.
            if (action != "status" && !modelSetupCancelled) EndModelProgress(process.ExitCode == 0 && !receivedError && (receivedReady || action is "discover" or "unload") ? modelMessage?.Text ?? "Complete" : "Model setup needs attention", process.ExitCode == 0 && !receivedError && (receivedReady || action is "discover" or "unload"));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StopModelSetupProcess();
            if (!modelSetupCancelled)
            {
                if (modelMessage is not null) modelMessage.Text = "Model setup could not complete. Retry or choose another connection.";
                Record("Model setup could not complete. No connection was marked ready.");
                EndModelProgress("Model setup could not complete. Retry or choose another connection.", false);
            }
        }
        finally
        {
            modelSetupProcess = null;
            openRouterSignIn = null;
            UpdateOpenRouterRecovery(false);
            // A command whose Tag is not a bool is always re-enabled. A bool Tag sets the enabled
            // state to that value.
            foreach (var item in modelCommands) item.IsEnabled = item.Tag is not bool required || required;
            if (modelCancel is not null) modelCancel.IsEnabled = false;
            // Continue unlocks only after some run has marked the connection verified.
            if (modelContinue is not null) modelContinue.IsEnabled = modelSetupVerified;
            // These actions change local models, so a status refresh is queued. It waits for
            // modelSetupTask to finish and skips if the user left model mode or another setup is
            // busy. It then puts back the message this run ended with, which the refresh would
            // otherwise replace.
            if (action is "local" or "existing" or "load" or "unload")
            {
                var detail = modelMessage?.Text;
                Dispatcher.InvokeAsync(async () =>
                {
                    if (modelSetupTask is { } task) await task;
                    if (mode != "models" || ModelSetupBusy) return;
                    await RunModelSetup("status", null, null, false, null);
                    if (modelMessage is not null && detail is not null) modelMessage.Text = detail;
                });
            }
        }
    }

    private string InstalledLauncher => Path.Combine(InstalledRoot, "soldetix-installer-launcher.exe");
    /// <summary>
    /// True when a live, non-source workspace with a ready installation runs from an executable
    /// other than the installed launcher. In that case a finished upgrade hands over to the
    /// installed launcher.
    /// </summary>
    private bool IsUpgradeDownload => liveWorkspace && !sourceWorkspace && InstallerWindow.IsInstallationReady &&
        Environment.GetEnvironmentVariable("SOLDETIX_SKIP_UPDATE") != "1" &&
        !string.Equals(Environment.ProcessPath, InstalledLauncher, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reading MainModule can throw for processes that cannot be inspected. Any failure counts as
    /// not running that file.
    /// </summary>
    private static bool ProcessRunsFile(Process process, string path)
    {
        try { return !process.HasExited && string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Hook run before the installer replaces files. Returning false aborts the install, and every
    /// abort path leaves running work alone.
    /// </summary>
    private bool PrepareForInstallation()
    {
        ShowActivity();
        Record("Preparing " + (setupRepair ? "repair" : "installation/update") + "...");
        updateStages.Clear();
        updateStages.Add(DateTime.UtcNow.ToString("o") + " preparing");
        // The current process is excluded, as are same-named processes that run from another path.
        var installedLaunchers = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstalledLauncher))
            .Where(process => process.Id != Environment.ProcessId && ProcessRunsFile(process, InstalledLauncher))
            .ToArray();
        try
        {
            // The user is asked only when there is something to stop. Declining aborts before any
            // workspace is touched.
            if (installedLaunchers.Length != 0 || ownedProcesses.Any(process => !process.HasExited))
            {
                if (MessageBox.Show(this, "Soldetix must close its old launcher and the workspaces opened by this window to install the update. Finish any running agent work first. Continue?", "Upgrade Soldetix", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                {
                    status.Text = "Update cancelled. Your workspaces are still running.";
                    Record(status.Text);
                    return false;
                }
                StopWorkspaces();
            }
            // This runs after the owned workspaces have stopped. A process still running the
            // compiled CLI is therefore a separate one, and the install waits for the user to
            // close it.
            foreach (var process in Process.GetProcessesByName("soldetix"))
                using (process)
                    if (ProcessRunsFile(process, CompiledCLI))
                    {
                        status.Text = $"Update paused: close the separate Soldetix terminal/server (PID {process.Id}), then retry.";
                        Record(status.Text);
                        MessageBox.Show(this, "Close your separate Soldetix terminal or server before updating, then press Upgrade again. Your running work has not been stopped.", "Soldetix is still running", MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }
            foreach (var process in installedLaunchers)
            {
                if (process.HasExited) continue;
                // CloseMainWindow returns false for a process without a window. In that case, or
                // after a five-second wait, the install is aborted.
                if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                {
                    MessageBox.Show(this, "Please close the previous launcher, then press Upgrade again.", "Previous launcher is still open", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
            }
            return true;
        }
        finally
        {
            // Process handles are released on every return path.
            foreach (var process in installedLaunchers) process.Dispose();
        }
    }

    /// <summary>
    /// Ignored while model setup, an installation or upgrade completion is in progress. Readiness
    /// is captured before ShowSetup. On first run the view only opens, and the user starts from the
    /// license page.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (ModelSetupBusy) return;
        if (setupInstaller?.IsBusy == true || finishingUpgrade) return;
        var upgrade = InstallerWindow.IsInstallationReady;
        ShowSetup();
        if (upgrade && setupInstaller is not null) await setupInstaller.StartInstallationAsync();
    }

    private async Task FinishUpgradeAsync()
    {
        // Source workspaces and skip-update runs have no launcher to update, so they just go home.
        if (sourceWorkspace || Environment.GetEnvironmentVariable("SOLDETIX_SKIP_UPDATE") == "1") { Home(); return; }
        finishingUpgrade = true;
        // Workspace, channel and upgrade buttons stay off until the finally block, so nothing
        // starts against half-updated files.
        tui.IsEnabled = web.IsEnabled = channel.IsEnabled = installUpdate.IsEnabled = false;
        RefreshExternalActions();
        try
        {
            status.Text = "Checking launcher files...";
            // Channel index 1 means beta, and anything else means stable. The callbacks marshal to
            // the UI thread because the updater may report from other threads.
            await SelfUpdater.CheckAndPerformUpdateAsync("installer.windows-x64", channel.SelectedIndex == 1 ? "beta" : "stable", text => Dispatcher.Invoke(() => status.Text = text), text => Dispatcher.Invoke(() => Record(text)), InstalledLauncher);
            // Cancellation of the lifetime token means the window is closing. Verification is
            // skipped, and finally still restores the buttons.
            if (lifetime.IsCancellationRequested) return;
            await ReleaseStatus.VerifyAsync(InstalledRoot, InstalledLauncher);
            updateStages.Add(DateTime.UtcNow.ToString("o") + " launcher and application verified");
            await CheckUpdatesAsync();
            Record("Update complete. Launcher and application match the selected release.");
            // When running from a different executable, the installed launcher takes over and this
            // window closes.
            if (IsUpgradeDownload)
            {
                Process.Start(new ProcessStartInfo(InstalledLauncher) { UseShellExecute = true });
                Close();
                return;
            }
            finishingUpgrade = false;
            Home();
            return;
        }
        catch (Exception exception)
        {
            updateStages.Add(DateTime.UtcNow.ToString("o") + " completion check failed");
            Record("Launcher update: " + exception.Message);
            status.Text = "Update needs retry. Open Fix installation. See Activity.";
        }
        finally
        {
            finishingUpgrade = false;
            // Workspace buttons come back only if the installation is ready, even after a failed
            // completion check.
            tui.IsEnabled = web.IsEnabled = InstallerWindow.IsInstallationReady;
            channel.IsEnabled = installUpdate.IsEnabled = true;
            RefreshExternalActions();
        }
    }

    /// <summary>
    /// Builds the embedded installer view once per repair mode and rebuilds it only when the mode
    /// changes. The mode, title, buttons and status are reset on every call.
    /// </summary>
    private void ShowSetup(bool forceRepair = false)
    {
        // While an install runs, the requested mode is ignored, so the busy installer is never
        // disposed and replaced.
        if (setupInstaller?.IsBusy == true) forceRepair = setupRepair;
        if (setupView is null || setupRepair != forceRepair)
        {
            setupInstaller?.DisposeEmbedded();
            setupRepair = forceRepair;
        setupInstaller = new InstallerWindow(SelectedChannel, forceRepair, embedded: true);
        setupInstaller.BeforeInstall = PrepareForInstallation;
        if (InstallerWindow.IsInstallationReady) setupInstaller.SetUpgradeLabel(forceRepair);
        setupInstaller.NavigationRequested += OpenLink;
        var stack = new DockPanel();
        setupStage = Label("License and release channel", 14, Green, FontWeights.SemiBold, new Thickness(24, 20, 24, 0));
        AutomationProperties.SetAutomationId(setupStage, "setup-stage");
        DockPanel.SetDock(setupStage, Dock.Top);
        stack.Children.Add(setupStage);
        // Disabled until ReadinessChanged reports the installer busy.
        var cancel = Command("\uE711", "Cancel installation", () => setupInstaller.CancelInstallation());
        cancel.Margin = new Thickness(24, 8, 24, 16);
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.IsEnabled = false;
        AutomationProperties.SetAutomationId(cancel, "setup-stop");
        DockPanel.SetDock(cancel, Dock.Bottom);
        stack.Children.Add(cancel);
        // Added last, so the installer content fills the space between the stage label and the
        // cancel button.
        stack.Children.Add(setupInstaller.DetachInstallerContent());
        setupView = stack;
        setupInstaller.ReadinessChanged += ready =>
        {
            // Workspaces open only when ready, idle and not finishing an upgrade. Cancel is usable
            // only while busy.
            tui.IsEnabled = web.IsEnabled = ready && !setupInstaller.IsBusy && !finishingUpgrade;
            channel.IsEnabled = !setupInstaller.IsBusy && !finishingUpgrade;
            installUpdate.IsEnabled = !setupInstaller.IsBusy && !finishingUpgrade;
            cancel.IsEnabled = setupInstaller.IsBusy;
            RefreshExternalActions();
        };
        setupInstaller.OutputReceived += text =>
        {
            // Lines starting with "> " never change the stage. Keywords are checked in order and
            // the first match wins. For example, "Downloading model" gives "Downloading release
            // files". Text that matches nothing keeps the previous stage.
            if (text.StartsWith("> ", StringComparison.Ordinal)) return;
            if (text.Contains("email", StringComparison.OrdinalIgnoreCase) || text.Contains("verification", StringComparison.OrdinalIgnoreCase)) setupStage.Text = "Email verification";
            else if (text.Contains("username", StringComparison.OrdinalIgnoreCase) || text.Contains("call you", StringComparison.OrdinalIgnoreCase)) setupStage.Text = "Your name";
            else if (text.Contains("Downloading", StringComparison.OrdinalIgnoreCase)) setupStage.Text = "Downloading release files";
            else if (text.Contains("SHA256", StringComparison.OrdinalIgnoreCase) || text.Contains("Extract", StringComparison.OrdinalIgnoreCase) || text.Contains("Verifying application", StringComparison.OrdinalIgnoreCase) || text.Contains("Installing application", StringComparison.OrdinalIgnoreCase)) setupStage.Text = "Verifying and installing files";
            else if (text.Contains("model", StringComparison.OrdinalIgnoreCase)) setupStage.Text = "Model configuration";
            // Logs and timestamps a stage only when it differs from the current status, so
            // repeated lines add one entry.
            if (status.Text != setupStage.Text) { Record(setupStage.Text); updateStages.Add(DateTime.UtcNow.ToString("o") + " " + setupStage.Text); }
            status.Text = setupStage.Text;
        };
        setupInstaller.InstallationCompleted += async () =>
        {
            setupStage.Text = "Installation complete";
            // A fresh install has to test its model connection again before Continue unlocks.
            modelSetupVerified = false;
            Record("Application installed. Model connection setup is next.");
            await FinishUpgradeAsync();
        };
        }
        mode = "setup";
        title.Text = forceRepair ? "Repair installation" : InstallerWindow.IsInstallationReady ? "Upgrade Soldetix" : "First-run setup";
        // Workspace buttons need an installed application and an idle installer.
        tui.IsEnabled = web.IsEnabled = InstallerWindow.IsInstallationReady && setupInstaller?.IsBusy != true;
        channel.IsEnabled = setupInstaller?.IsBusy != true;
        Highlight();
        SetView(setupView);
        status.Text = forceRepair ? "Ready to repair release files." : InstallerWindow.IsInstallationReady ? "Ready to install the selected channel release." : "Accept the license to begin setup";
    }
}
