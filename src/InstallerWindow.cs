using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Look = Soldetix.EndUserInstaller.WorkspacePreviewWindow;

namespace Soldetix.EndUserInstaller;

/// <summary>
/// The installer of the application: first-run setup, upgrade and repair. It opens on its own with
/// --legacy-installer, or hands its content to the workspace window's setup page.
/// </summary>
public sealed partial class InstallerWindow : Window
{
    const string LicenseAddress = "https://install.soldetix.example/license";
    readonly bool repair;
    readonly CheckBox accept;
    readonly Button install;
    readonly TextBox output;
    string channel;
    string? pendingChannel;
    CancellationTokenSource? cancellation;
    TaskCompletionSource licenseAccepted = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public event Action<string>? NavigationRequested;
    public event Action<string>? OutputReceived;
    public event Action<bool>? ReadinessChanged;
    public event Action? InstallationCompleted;
    public Func<bool>? BeforeInstall { get; set; }
    public string? UpdateManifest { get; set; }
    public bool IsBusy { get; private set; }

    /// <summary>
    /// First-run setup waits for the license; an upgrade or repair of an installation does not.
    /// </summary>
    bool FirstRun => !repair && !IsInstallationReady;

    public InstallerWindow(string? channel, bool repair, bool embedded)
    {
        this.channel = channel is null ? SavedChannel ?? "prod" : ReleaseChannel.Preference(channel) ?? "prod";
        this.repair = repair;
        Title = repair ? "Soldetix - Repair" : "Soldetix - Install";
        Width = 640; Height = 560;
        MinWidth = 520; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Look.Canvas; Foreground = Look.Ink; FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        Resources.Add(typeof(Button), Look.MakeButtonStyle());

        var steps = new StackPanel();
        steps.Children.Add(Look.Label("Soldetix Orchestrator", 21, Look.Ink, FontWeights.SemiBold));
        var link = new Hyperlink(new Run("Soldetix Orchestrator license")) { NavigateUri = new Uri(LicenseAddress), Foreground = new SolidColorBrush(Color.FromRgb(112, 184, 255)) };
        AutomationProperties.SetAutomationId(link, "installer-license");
        link.RequestNavigate += (_, e) =>
        {
            e.Handled = true;
            if (NavigationRequested is { } navigate) navigate(LicenseAddress);
            else Process.Start(new ProcessStartInfo(LicenseAddress) { UseShellExecute = true });
        };
        var license = Look.Label("Installing means you accept the ", 13, Look.Muted, null, new Thickness(0, 14, 0, 8));
        license.Inlines.Add(link);
        license.Inlines.Add(".");
        steps.Children.Add(license);
        accept = new CheckBox { Content = "I accept the license", Foreground = Look.Ink, Margin = new Thickness(0, 0, 0, 14) };
        AutomationProperties.SetAutomationId(accept, "installer-accept");
        accept.Checked += (_, _) => { licenseAccepted.TrySetResult(); UpdateInstallButton(); };
        accept.Unchecked += (_, _) =>
        {
            if (licenseAccepted.Task.IsCompletedSuccessfully) licenseAccepted = new(TaskCreationOptions.RunContinuationsAsynchronously);
            UpdateInstallButton();
        };
        steps.Children.Add(accept);

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        if (!embedded)
        {
            var choice = new ComboBox { ItemsSource = new[] { "Stable", "Beta" }, SelectedIndex = this.channel == "beta" ? 1 : 0, Width = 140, Height = 36, Margin = new Thickness(0, 0, 10, 0), Foreground = Brushes.Black, ToolTip = "Release channel" };
            AutomationProperties.SetAutomationId(choice, "installer-channel");
            choice.SelectionChanged += (_, _) =>
            {
                var selected = choice.SelectedIndex == 1 ? "beta" : "prod";
                SelectChannel(selected, applyAfterVerification: true);
                try { SavedChannel = selected; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Write(exception.Message); }
            };
            actions.Children.Add(choice);
        }
        install = new Button { Content = "Install", Height = 36, MinWidth = 120, Padding = new Thickness(16, 0, 16, 0) };
        AutomationProperties.SetAutomationId(install, "installer-start");
        install.Click += async (_, _) => await StartInstallationAsync();
        actions.Children.Add(install);
        if (!embedded)
        {
            var cancel = new Button { Content = "Cancel", Height = 36, MinWidth = 100, Margin = new Thickness(10, 0, 0, 0) };
            AutomationProperties.SetAutomationId(cancel, "installer-cancel");
            cancel.Click += (_, _) => { if (IsBusy) CancelInstallation(); else Close(); };
            actions.Children.Add(cancel);
        }
        steps.Children.Add(actions);

        output = new TextBox
        {
            IsReadOnly = true,
            Background = Look.Surface,
            Foreground = Look.Muted,
            BorderBrush = Look.Line,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10),
        };
        AutomationProperties.SetAutomationId(output, "installer-output");
        var page = new DockPanel { Margin = new Thickness(24, 16, 24, 16) };
        DockPanel.SetDock(steps, Dock.Top);
        page.Children.Add(steps);
        page.Children.Add(output);
        Content = page;
        UpdateInstallButton();
    }

    void UpdateInstallButton() => install.IsEnabled = !IsBusy && (!FirstRun || accept.IsChecked == true);

    void Write(string line)
    {
        output.AppendText(line + Environment.NewLine);
        output.ScrollToEnd();
        OutputReceived?.Invoke(line);
    }

    public void SetUpgradeLabel(bool repair) => install.Content = repair ? "Repair" : "Upgrade";

    public FrameworkElement DetachInstallerContent()
    {
        var content = (FrameworkElement)Content;
        Content = null;
        return content;
    }

    public async Task StartInstallationAsync()
    {
        try
        {
            while (FirstRun && accept.IsChecked != true) await licenseAccepted.Task;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (IsBusy || BeforeInstall?.Invoke() == false) return;
        IsBusy = true;
        cancellation = new CancellationTokenSource();
        UpdateInstallButton();
        ReadinessChanged?.Invoke(IsInstallationReady);
        var installed = false;
        try
        {
            Write($"{(repair ? "Repairing" : "Setting up")} the {(channel == "beta" ? "Beta" : "Stable")} release...");
            var version = await InstallReleaseAsync(InstalledRoot, channel, UpdateManifest, repair, Write, cancellation.Token);
            Write($"Application {version} is ready.");
            installed = true;
        }
        catch (OperationCanceledException)
        {
            Write("Installation cancelled. The previous release is still in place.");
        }
        catch (Exception exception)
        {
            Write("Installation failed: " + exception.Message);
        }
        finally
        {
            cancellation.Dispose();
            cancellation = null;
            IsBusy = false;
            if (pendingChannel is { } next) channel = next;
            pendingChannel = null;
            UpdateInstallButton();
            ReadinessChanged?.Invoke(IsInstallationReady);
        }
        if (installed) InstallationCompleted?.Invoke();
    }

    /// <summary>
    /// Takes effect at once when idle; during an installation, after it ends when
    /// applyAfterVerification is true.
    /// </summary>
    public void SelectChannel(string channel, bool applyAfterVerification)
    {
        var selected = ReleaseChannel.Preference(channel) ?? "prod";
        if (!IsBusy) this.channel = selected;
        else if (applyAfterVerification) pendingChannel = selected;
    }

    public void CancelInstallation()
    {
        if (!IsBusy) return;
        Write("Cancelling...");
        cancellation?.Cancel();
    }

    public void DisposeEmbedded()
    {
        cancellation?.Cancel();
        licenseAccepted.TrySetCanceled();
        NavigationRequested = null;
        OutputReceived = null;
        ReadinessChanged = null;
        InstallationCompleted = null;
        BeforeInstall = null;
        Close();
    }
}
