using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    /// <summary>
    /// The sidebar's buttons, found again by Highlight and by the compact sidebar.
    /// </summary>
    readonly List<Button> navigation = new();
    Button launchButton, repairButton; TextBlock launcherVersions; FrameworkElement launcherPage;
    bool sidebarCollapsed, allowClose;
    static readonly Brush Marked = ColorBrush("#2A3830");

    Button Nav(string icon, string text, string automationId, Action action)
    {
        var button = Command(icon, text, action);
        AutomationProperties.SetAutomationId(button, automationId);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 2, 0, 2);
        navigation.Add(button);
        return button;
    }

    void Record(string text)
    {
        events.Add($"{DateTime.Now:HH:mm:ss}  {text}");
        fullLog.Text = string.Join(Environment.NewLine, events);
        fullLog.ScrollToEnd();
        // The status strip is about four lines high: the newest three lines fit it.
        logPreview.Text = string.Join("\n", events.TakeLast(3));
    }

    void ShowActivity()
    {
        if (!logsOpen) ToggleLogs();
    }

    void ToggleLogs()
    {
        logsOpen = !logsOpen;
        // Open, the drawer stays below the 240 that the model progress panel grows it to.
        AnimateSize(logDrawer, HeightProperty, logsOpen ? (modelProgressActive ? 240 : 190) : 0);
    }

    void AnimateSize(FrameworkElement element, DependencyProperty property, double to)
    {
        if (!MotionEnabled)
        {
            element.BeginAnimation(property, null);
            element.SetValue(property, to);
            return;
        }
        var from = (double)element.GetValue(property);
        element.BeginAnimation(property, Animation(double.IsNaN(from) ? 0 : from, to, 220));
    }

    void ToggleSidebar()
    {
        sidebarCollapsed = !sidebarCollapsed;
        UpdateCompactNavigation();
    }

    void UpdateCompactNavigation()
    {
        dimensions.Text = $"{ActualWidth:0} x {ActualHeight:0}";
        // Below this width the expanded sidebar would leave the work area too little room.
        var narrow = ActualWidth > 0 && ActualWidth < 960;
        var next = sidebarCollapsed || narrow;
        if (next == compact) return;
        compact = next;
        AnimateSize(sidebar, WidthProperty, compact ? 76 : 300);
        var visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        foreach (var element in expandedOnly) element.Visibility = visibility;
        foreach (var button in navigation)
            if (button.Content is StackPanel { Children: [_, TextBlock text] }) text.Visibility = visibility;
        logoColumn.Width = new GridLength(compact ? 48 : 142);
        brandImage.Width = compact ? 48 : 142;
        brand.Height = compact ? 64 : 130;
        var action = compact ? "Expand sidebar" : "Collapse sidebar";
        collapse.ToolTip = action;
        AutomationProperties.SetName(collapse, action);
    }

    void ApplyMotionPreference(bool changed)
    {
        AnimateBanner();
        if (changed) Record(MotionEnabled ? "Animations turned on" : "Animations turned off");
    }

    void SetView(FrameworkElement view)
    {
        var current = ++transition;
        viewport.Content = view;
        if (MotionEnabled)
        {
            var fade = Animation(0, 1, 160);
            // An older fade that ends after a newer view was shown leaves that view alone.
            fade.Completed += (_, _) => { if (current == transition) viewport.BeginAnimation(OpacityProperty, null); };
            viewport.BeginAnimation(OpacityProperty, fade);
        }
        else viewport.BeginAnimation(OpacityProperty, null);
        Highlight();
    }

    void Highlight()
    {
        var current = mode switch
        {
            "tui" => "mode-tui",
            "web" => "mode-web",
            "models" => "model-connections",
            "setup" => setupRepair ? "fix-installation" : "install-update",
            _ => null,
        };
        foreach (var button in navigation)
        {
            if (AutomationProperties.GetAutomationId(button) == current)
            {
                button.Background = Marked;
                button.Foreground = Green;
            }
            else
            {
                button.ClearValue(BackgroundProperty);
                button.ClearValue(ForegroundProperty);
            }
        }
    }

    /// <summary>
    /// The launcher page, built once, so that launchButton and repairButton exist before the
    /// start-up checks disable them.
    /// </summary>
    FrameworkElement LauncherPage()
    {
        if (launcherPage is not null) return launcherPage;
        var page = new StackPanel { Margin = new Thickness(40, 32, 40, 32), MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(Label("Soldetix Orchestrator", 24, Ink, FontWeights.SemiBold));
        launcherVersions = Label("", 13, Muted, null, new Thickness(0, 12, 0, 24));
        AutomationProperties.SetAutomationId(launcherVersions, "launcher-versions");
        page.Children.Add(launcherVersions);
        launchButton = Command("\uE774", "Open Web workspace", () => RunLifecycle(Launcher.InstallMode.Web));
        AutomationProperties.SetAutomationId(launchButton, "launcher-open");
        repairButton = Command("\uE90F", "Fix installation", ShowRepair);
        repairButton.Margin = new Thickness(0, 10, 0, 0);
        AutomationProperties.SetAutomationId(repairButton, "launcher-repair");
        page.Children.Add(launchButton);
        page.Children.Add(repairButton);
        return launcherPage = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    void Home()
    {
        // Every start-up path ends here, so a live workspace with nothing installed goes to
        // first-run setup instead.
        if (liveWorkspace && !sourceWorkspace && !InstallerWindow.IsInstallationReady)
        {
            ShowSetup();
            return;
        }
        mode = "home";
        title.Text = "Launcher";
        var page = LauncherPage();
        launcherVersions.Text = $"Launcher {ReleaseStatus.LauncherVersion}\nApplication {ReleaseStatus.ApplicationVersion(InstalledRoot)}";
        SetView(page);
    }

    void SetStatus(string text, Brush brush)
    {
        status.Text = text;
        status.Foreground = brush;
    }

    async Task CloseAppAsync()
    {
        // Called from the Closing handler: the event ends before Close() is asked again, since
        // WPF refuses Close() while the window is closing.
        await Dispatcher.Yield();
        if (setupInstaller?.IsBusy == true)
        {
            if (MessageBox.Show(this, "An installation is running. Cancel it and close Soldetix?", "Close Soldetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            setupInstaller.CancelInstallation();
            // The cancelled installation puts the previous release back before the window goes.
            for (var i = 0; i < 100 && setupInstaller.IsBusy; i++) await Task.Delay(100);
        }
        CancelModelSetup();
        StopWorkspaces();
        allowClose = true;
        Close();
    }
}
