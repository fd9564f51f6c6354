using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    private sealed partial record LocalModelOption
    {
        /// <summary>
        /// The combo box shows each item through ToString, so Label is the text the user sees and
        /// picks from.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Built from an installedModels entry of a status line; Fits must be present there, while the
    /// other flags default to false when missing.
    /// </summary>
    private sealed record InstalledModelOption(string Id, string Provider, string Name, string? File, bool Loaded, bool Verified, bool Fits, bool NoToolSupport, bool TestFailed)
    {
        public override string ToString() => Name;
    }

    Button modelInstallLocal, modelUseSelected;

    /// <summary>
    /// The page is built once and cached under "models"; every visit then starts a quiet status run
    /// to refresh the lists.
    /// </summary>
    void ShowModels()
    {
        mode = "models";
        title.Text = "Model connections";
        Highlight();
        if (!views.TryGetValue("models", out var page)) views["models"] = page = BuildModelsPage();
        SetView(page);
        _ = RunModelSetup("status", null, null, false, null);
    }

    FrameworkElement BuildModelsPage()
    {
        var page = new StackPanel { Margin = new Thickness(32, 24, 32, 24), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        Button Action(string icon, string text, string automationId, Action action)
        {
            var button = Command(icon, text, action);
            button.Margin = new Thickness(0, 0, 8, 8);
            AutomationProperties.SetAutomationId(button, automationId);
            // Buttons made through Action join modelCommands, which RunModelSetupCore disables for
            // the length of every run.
            modelCommands.Add(button);
            return button;
        }
        WrapPanel Row(params UIElement[] children)
        {
            var row = new WrapPanel();
            foreach (var child in children) row.Children.Add(child);
            page.Children.Add(row);
            return row;
        }

        page.Children.Add(Label("Model connections", 21, Ink, FontWeights.SemiBold));
        modelMessage = Label("Checking model connections...", 13, Muted, null, new Thickness(0, 10, 0, 18));
        AutomationProperties.SetAutomationId(modelMessage, "model-message");
        page.Children.Add(modelMessage);

        page.Children.Add(Label("OPENROUTER", 11, Cyan, FontWeights.SemiBold, new Thickness(0, 0, 0, 8)));
        // Built with Command, not Action, so it stays out of modelCommands and can be used while a
        // run waits on the browser. It opens the address stored at click time and does nothing
        // when none is stored.
        modelResumeSignIn = Command("\uE8A7", "Open sign-in again", () => { if (openRouterSignIn is { } address) OpenOpenRouterSignIn(address); });
        modelResumeSignIn.Margin = new Thickness(0, 0, 8, 8);
        modelResumeSignIn.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(modelResumeSignIn, "model-resume-sign-in");
        Row(Action("\uE8D7", "Connect", "model-connect", () => _ = RunModelSetup("connect", "openrouter", null, false, null)),
            modelResumeSignIn,
            Action("\uE9D9", "Test connection", "model-check", () => _ = RunModelSetup("check", null, null, false, null)));
        openRouterKey = new PasswordBox { Width = 320, Height = 32, Margin = new Thickness(0, 0, 8, 8), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "OpenRouter API key" };
        AutomationProperties.SetName(openRouterKey, "OpenRouter API key");
        // Use key belongs to modelCommands, but UpdateOpenRouterRecovery enables it again while a
        // sign-in is pending.
        modelUseKey = Action("\uE8D7", "Use key", "model-use-key", () => _ = UseOpenRouterKeyAsync());
        Row(openRouterKey, modelUseKey);

        page.Children.Add(Label("LOCAL MODELS", 11, Cyan, FontWeights.SemiBold, new Thickness(0, 18, 0, 8)));
        engineMessage = Label("", 12, Muted, null, new Thickness(0, 0, 0, 10));
        page.Children.Add(engineMessage);
        localModelChoice = new ComboBox { MinWidth = 420, Height = 32, Margin = new Thickness(0, 0, 8, 8), Foreground = System.Windows.Media.Brushes.Black, ToolTip = "Model to install" };
        AutomationProperties.SetAutomationId(localModelChoice, "local-model-choice");
        localBackup = new CheckBox { Content = "Use as fallback", Foreground = Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8) };
        modelInstallLocal = Action("\uE896", "Install and use", "model-install-local", () =>
        {
            // A model that does not fit this PC can't be installed.
            if (localModelChoice.SelectedItem is not LocalModelOption { Fits: true } chosen)
            {
                modelMessage.Text = "Choose a model that fits this PC's memory.";
                return;
            }
            // The first listed provider is passed, or none when the option lists no providers; an
            // indeterminate check box counts as no fallback.
            _ = RunModelSetup("local", chosen.Providers?.FirstOrDefault(), chosen.Id, localBackup.IsChecked == true, null);
        });
        Row(localModelChoice, localBackup, modelInstallLocal);
        installedModelChoice = new ComboBox { MinWidth = 420, Height = 32, Margin = new Thickness(0, 0, 8, 8), Foreground = System.Windows.Media.Brushes.Black, ToolTip = "Installed model" };
        AutomationProperties.SetAutomationId(installedModelChoice, "installed-model-choice");
        modelUseSelected = Action("\uE8FB", "Use selected", "model-use-installed", () =>
        {
            // With nothing selected the click does nothing.
            if (installedModelChoice.SelectedItem is InstalledModelOption model) _ = RunModelSetup("existing", model.Provider, model.Id, false, null);
        });
        Row(installedModelChoice, modelUseSelected);
        localModelGroups = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        page.Children.Add(localModelGroups);
        Row(Action("\uE721", "Discover", "model-discover", () => _ = RunModelSetup("discover", null, null, false, null)));

        // Like the resume button, Cancel and Continue stay outside modelCommands; the run enables
        // and disables them itself.
        modelCancel = Command("\uE711", "Cancel", CancelModelWait);
        modelCancel.Margin = new Thickness(0, 18, 8, 0);
        modelCancel.IsEnabled = false;
        AutomationProperties.SetAutomationId(modelCancel, "model-cancel");
        modelContinue = Command("\uE72A", "Continue", Home);
        modelContinue.Margin = new Thickness(0, 18, 8, 0);
        modelContinue.IsEnabled = modelSetupVerified;
        AutomationProperties.SetAutomationId(modelContinue, "model-continue");
        Row(modelCancel, modelContinue);
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// While ModelSetupBusy holds, the request is dropped, not queued, and the returned task is
    /// already complete, so awaiting it does not wait for the running one.
    /// </summary>
    Task RunModelSetup(string action, string? provider, string? model, bool fallback, string? key)
    {
        if (ModelSetupBusy) return Task.CompletedTask;
        return modelSetupTask = RunModelSetupCore(action, provider, model, fallback, key);
    }

    async Task UseOpenRouterKeyAsync()
    {
        // Whitespace around a pasted key is trimmed; an empty result stops before any run starts.
        var key = openRouterKey.Password.Trim();
        if (key.Length == 0)
        {
            modelMessage.Text = "Paste your OpenRouter API key first.";
            return;
        }
        // A sign-in that doesn't return gives way to the key.
        if (ModelSetupBusy && openRouterSignIn is not null)
        {
            CancelModelWait();
            // The cancelled run is awaited first, since RunModelSetup drops requests while
            // ModelSetupBusy holds.
            if (modelSetupTask is { } running) await running;
        }
        // The box is emptied before the run starts, so the key does not stay in the field whatever
        // the outcome.
        openRouterKey.Clear();
        await RunModelSetup("key", null, null, false, key);
    }

    void RenderLocalModelGroups(InstalledModelOption[] installed, LocalModelOption[] local)
    {
        // Buttons from the previous render leave modelCommands first, so the shared list never
        // keeps buttons of discarded rows.
        foreach (var button in localInventoryCommands) modelCommands.Remove(button);
        localInventoryCommands.Clear();
        localModelGroups.Children.Clear();
        // The finally block of RunModelSetupCore enables these only where their Tag allows.
        modelInstallLocal.Tag = local.Any(option => option.Fits);
        modelUseSelected.Tag = installed.Length != 0;
        // Providers appear in the order of their first model in the list.
        foreach (var group in installed.GroupBy(model => model.Provider))
        {
            localModelGroups.Children.Add(Label(group.Key, 12, Cyan, FontWeights.SemiBold, new Thickness(0, 10, 0, 4)));
            foreach (var model in group)
            {
                var action = model.Loaded ? "unload" : "load";
                // The action is fixed when the row is built; the next status run rebuilds the rows
                // with the new state.
                var button = Command(model.Loaded ? "\uE711" : "\uE768", model.Loaded ? "Unload" : "Load", () => _ = RunModelSetup(action, model.Provider, model.Id, false, null));
                button.Height = 30;
                // A loaded model can always be unloaded; an unloaded one can be loaded only when
                // it fits.
                button.Tag = model.Loaded || model.Fits;
                // Rows rendered during a status run start disabled; the finally block of
                // RunModelSetupCore then enables them by this Tag.
                button.IsEnabled = !ModelSetupBusy && (bool)button.Tag;
                AutomationProperties.SetName(button, (model.Loaded ? "Unload " : "Load ") + model.Name);
                var state = new List<string> { model.Loaded ? "loaded" : "not loaded", model.Fits ? "fits" : "does not fit" };
                if (model.Verified) state.Add("tested");
                if (model.NoToolSupport) state.Add("no tool support");
                if (model.TestFailed) state.Add("test failed");
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                DockPanel.SetDock(button, Dock.Right);
                row.Children.Add(button);
                // A loaded, fitting, tested model shows its name above "loaded · fits · tested".
                row.Children.Add(Label(model.Name + "\n" + string.Join(" · ", state), 12, Ink));
                localModelGroups.Children.Add(row);
                localInventoryCommands.Add(button);
                modelCommands.Add(button);
            }
        }
    }

    void UpdateOpenRouterRecovery(bool running)
    {
        // Before the models page is built there is no button to update.
        if (modelResumeSignIn is null) return;
        var pending = openRouterSignIn is not null;
        modelResumeSignIn.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        // While a run waits on a sign-in, the key is the way out of one that doesn't return.
        if (running) modelUseKey.IsEnabled = openRouterKey.IsEnabled = pending;
        else openRouterKey.IsEnabled = true;
    }

    static void OpenOpenRouterSignIn(Uri address) => OpenExternal(address.AbsoluteUri);

    void StopModelSetupProcess()
    {
        try
        {
            // The whole process tree is killed, so anything the setup command started ends with
            // it. InvalidOperationException covers a process that exits between the check and the
            // kill; Win32Exception covers a kill the system refuses. Both are ignored.
            if (modelSetupProcess is { HasExited: false } process) process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
    }

    void CancelModelSetup()
    {
        // The flag is set before the kill, so the output loop stops showing late messages and the
        // ending run is not reported as a failure.
        modelSetupCancelled = true;
        StopModelSetupProcess();
        EndModelProgress("Model setup cancelled");
    }

    void CancelModelWait()
    {
        CancelModelSetup();
        // The message is only set once the models page exists.
        if (modelMessage is not null) modelMessage.Text = "Model setup cancelled. Retry or choose another connection.";
        Record("Model setup cancelled");
    }

    void DismissModelProgress()
    {
        modelProgressPanel.Visibility = Visibility.Collapsed;
        modelProgressClock.Stop();
        modelProgressTimer.Stop();
        modelProgressActive = false;
    }
}
