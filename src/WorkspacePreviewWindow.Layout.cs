/*
 * Builds the whole workspace window in its constructor. A two-row root grid holds a main frame and
 * a 28-pixel status bar. The frame splits into an auto-width sidebar and a work area. The sidebar
 * has a scrolling upper stack (brand, banner, mode commands, update, repair and model commands,
 * feedback) and a footer pinned beneath it (connect, external openers, channel picker, log
 * preview, icon buttons, links). The work area stacks a toolbar, the page viewport and the
 * activity drawer. The Loaded handler then resets the browser directory and either runs startup
 * checks or completes a pending update. AttachWorkspaceHandlers finishes the wiring last.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    /// <summary>
    /// Fixed at construction. It selects the window title, the header label and the startup log
    /// lines, and it decides whether the Loaded handler runs startup checks or completes an update.
    /// </summary>
    private readonly bool liveWorkspace;

    /// <summary>
    /// Starts at 300 pixels. ClipToBounds keeps its children inside the border if the width is
    /// later set below what they need.
    /// </summary>
    private Border sidebar = new() { Width = 300, ClipToBounds = true };
    private ContentControl viewport = new() { ClipToBounds = true };
    /// <summary>
    /// Sits in an Auto-height row, so a height of 0 means the drawer takes no space until something
    /// gives it a height.
    /// </summary>
    private Border logDrawer = new() { Height = 0, ClipToBounds = true };
    /// <summary>
    /// Shown in the 84-pixel status strip at the foot of the sidebar, separate from the full log in
    /// the drawer.
    /// </summary>
    private TextBlock logPreview = new()
    {
        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        FontSize = 11,
        Foreground = Muted,
        LineHeight = 20,
    };
    /// <summary>
    /// Is the last child of the drawer's DockPanel, so it fills the space the header and progress
    /// panel leave. A failed startup check overwrites its Text.
    /// </summary>
    private TextBox fullLog = new()
    {
        IsReadOnly = true,
        Background = Canvas,
        Foreground = Muted,
        BorderThickness = new Thickness(0),
        FontFamily = new FontFamily("Consolas"),
        FontSize = 12,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        TextWrapping = TextWrapping.Wrap,
        Padding = new Thickness(20, 12, 20, 12),
    };
    private TextBlock title = Label("Workspace", 14, Ink);
    /// <summary>
    /// Kept as a field so its 48-pixel height can be changed after construction, unlike the work
    /// area's other two rows.
    /// </summary>
    private RowDefinition workspaceToolbarRow = new() { Height = new GridLength(48) };
    private Border workspaceToolbar = new() { ClipToBounds = true };
    private TextBlock dimensions = Label("", 11, Muted);
    private TextBlock status = Label("Ready", 11, Green);
    /// <summary>
    /// Collects eight elements: credit, banner, session info, update state, feedback, feedback
    /// links, channel panel and status strip. These are grouped apart from the commands that are
    /// always present.
    /// </summary>
    private List<UIElement> expandedOnly = new();
    private List<string> events = new();
    private StackPanel sessionInfo = new() { Margin = new Thickness(12, 30, 4, 0) };
    private Dictionary<string, FrameworkElement> views = new();
    /// <summary>
    /// The 130-pixel height leaves room for the 120-pixel logo, which aligns to the bottom.
    /// </summary>
    private Grid brand = new() { Height = 130, Margin = new Thickness(0) };
    private Image brandImage = new()
    {
        Width = 142,
        Height = 120,
        Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Bottom,
    };
    /// <summary>
    /// Matches the logo image's 142-pixel width, so the credit text in column 1 starts right after
    /// the image.
    /// </summary>
    private ColumnDefinition logoColumn = new() { Width = new GridLength(142) };
    /// <summary>
    /// Each Tick calls CheckForUpdates. The "every 4 hours" label set in the constructor must be
    /// kept in step with this interval.
    /// </summary>
    private DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(4) };
    private CancellationTokenSource lifetime = new();
    private ComboBox channel = new()
    {
        Foreground = Brushes.Black,
        Background = Brushes.White,
        ToolTip = "Release channel",
    };
    private TextBlock updateState = Label("", 11, Muted);
    /// <summary>
    /// activeSession starts as the first of these entries.
    /// </summary>
    private List<string> sessions = new() { "Launcher layout", "Retry policy", "First workspace" };
    private TranslateTransform bannerSweep = new();
    private List<TranslateTransform> brandHighlights = new();
    private string activeSession = "Launcher layout";
    private string pendingPage = "";
    /// <summary>
    /// Maps a key to the task that builds its view, so a view can be awaited whether or not it has
    /// finished building.
    /// </summary>
    private Dictionary<string, Task<FrameworkElement>> liveViews = new();
    private List<Process> ownedProcesses = new();
    private List<WebView2CompositionControl> liveBrowsers = new();
    /// <summary>
    /// An initial and maximum count of 1 lets only one caller hold it at a time, so terminal input
    /// is serialized.
    /// </summary>
    private SemaphoreSlim terminalInput = new(1, 1);
    /// <summary>
    /// Collapsed until shown; it is placed in the activity drawer by InitializeModelProgress.
    /// </summary>
    private Border modelProgressPanel = new()
    {
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(20, 4, 20, 8),
    };
    private ProgressBar modelProgress = new()
    {
        Minimum = 0,
        Maximum = 100,
        Height = 7,
        Foreground = Cyan,
        Background = Line,
        Margin = new Thickness(0, 8, 0, 6),
    };
    private TextBlock modelProgressTitle = Label("", 13, Ink);
    private TextBlock modelProgressDetails = Label("", 11, Muted);
    private TextBlock modelProgressElapsed = Label("", 11, Muted);
    /// <summary>
    /// Its IsRunning state is what lets Escape cancel a model wait in the PreviewKeyDown handler.
    /// </summary>
    private Stopwatch modelProgressClock = new();
    /// <summary>
    /// Ticks once a second, matching the one-second granularity of an elapsed-time label.
    /// </summary>
    private DispatcherTimer modelProgressTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private List<Button> localInventoryCommands = new();
    private List<Button> modelCommands = new();
    private List<string> updateStages = new();

    /// <summary>
    /// All flags default to false. updateManifest is only read when completeUpdate is true.
    /// </summary>
    public WorkspacePreviewWindow(
        bool liveWorkspace = false,
        bool setupMode = false,
        bool sourceWorkspace = false,
        bool completeUpdate = false,
        string? updateManifest = null)
    {
        this.liveWorkspace = liveWorkspace;
        this.setupMode = setupMode;
        this.sourceWorkspace = sourceWorkspace;
        Title = liveWorkspace
            ? "Soldetix - Local workspace"
            : "Soldetix - Workspace preview";
        // The minimum size of 820 by 600 bounds how far the compact-navigation recalculation on
        // resize has to adapt.
        Width = 1100; Height = 860;
        MinWidth = 820; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Canvas; Foreground = Ink; FontFamily = new FontFamily("Segoe UI");
        FontSize = 14; UseLayoutRounding = true;
        // Keying the style by typeof(Button) makes it the implicit style for every Button in the
        // window that sets no style of its own.
        Resources.Add(typeof(Button), MakeButtonStyle());
        // Loaded from the application's packed resources and reused as the logo source and in
        // SourceInitialized.
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/tarn.png"));

        AutomationProperties.SetAutomationId(fullLog, "workspace-activity");
        // Row 0 takes all remaining height for the frame. Row 1 is the fixed 28-pixel status bar
        // added at the end of the constructor.
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        Content = content;

        // This stable hierarchy gives both window modes predictable landmarks:
        // the command navigator on the left and one content viewport on the right.
        var frame = new Grid();
        // The Auto column lets the sidebar's own Width decide how wide the navigator is, and the
        // star column gives the rest to the work area.
        frame.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        frame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(frame);

        // Release actions stay in the sidebar so they remain available from any
        // workspace page without becoming part of the page's own work area.
        sidebar.Background = Surface; sidebar.BorderBrush = Line; sidebar.BorderThickness = new Thickness(0, 0, 1, 0);
        frame.Children.Add(sidebar);

        // Row 0 (star) holds the scrolling stack and row 1 (Auto) the footer, so the footer keeps
        // its height and the stack scrolls in what is left.
        var sidebarGrid = new Grid { Margin = new Thickness(14, 14, 14, 12) };
        sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sidebar.Child = sidebarGrid;

        var sidebarContent = new StackPanel();
        // Horizontal scrolling is disabled so the sidebar content wraps or clips to the sidebar
        // width instead of widening it.
        sidebarGrid.Children.Add(new ScrollViewer
        {
            Content = sidebarContent,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        brand.ColumnDefinitions.Add(logoColumn);
        brand.ColumnDefinitions.Add(new ColumnDefinition());
        brandImage.Source = Icon;
        brand.Children.Add(brandImage);
        var credit = new StackPanel { Margin = new Thickness(8, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center };
        // Both credit labels get a BrandShimmer brush, with true only for the signature line.
        var creditText = Label("A multi-agent\nassistant", 15, BrandShimmer(false), FontWeights.SemiBold);
        creditText.FontFamily = new FontFamily("Segoe UI"); creditText.LineHeight = 21;
        credit.Children.Add(creditText);
        var creditSignature = Label("by T. Lindqvist\n(Tarn)", 12, BrandShimmer(true), null, new Thickness(0, 9, 0, 0));
        creditSignature.FontFamily = new FontFamily("Segoe Script");
        credit.Children.Add(creditSignature);
        Grid.SetColumn(credit, 1);
        brand.Children.Add(credit);
        expandedOnly.Add(credit);
        sidebarContent.Children.Add(brand);
        var banner = BuildPreviewBanner();
        expandedOnly.Add(banner);
        sidebarContent.Children.Add(banner);

        // Both mode commands go through RunLifecycle and differ only in the Launcher.InstallMode
        // they pass.
        tui = Nav("\uE756", "Terminal", "mode-tui", () => RunLifecycle(Launcher.InstallMode.Tui));
        web = Nav("\uE774", "Web workspace", "mode-web", () => RunLifecycle(Launcher.InstallMode.Web));
        sidebarContent.Children.Add(tui);
        sidebarContent.Children.Add(web);

        sessionInfo.Margin = new Thickness(10, 18, 4, 10);
        sessionInfo.Children.Add(Label("soldetix-orchestrator", 12, Muted));
        expandedOnly.Add(sessionInfo);
        sidebarContent.Children.Add(sessionInfo);

        // The manual check is called as the timer and channel-change calls are, with the defaults.
        updateButton = Nav("\uE72C", "Check for updates", "check-updates", () => CheckForUpdates());
        sidebarContent.Children.Add(updateButton);
        installUpdate = Nav("\uE896", "Install update", "install-update", () => InstallUpdate());
        // Hidden at start, so only the check command shows until something makes this one visible.
        installUpdate.Visibility = Visibility.Collapsed;
        sidebarContent.Children.Add(installUpdate);
        sidebarContent.Children.Add(Nav("\uE90F", "Fix installation", "fix-installation", ShowRepair));
        sidebarContent.Children.Add(Nav("\uE713", "Model connections", "model-connections", ShowModels));
        updateState.Text = "Automatic check every 4 hours";
        updateState.Margin = new Thickness(12, 4, 8, 12);
        expandedOnly.Add(updateState);
        sidebarContent.Children.Add(updateState);
        // Built with Command rather than Nav and styled green by hand, so it reads as a call to
        // action rather than a navigation entry.
        var feedback = Command("\uE939", "Send your feedback", () => ShowView("feedback"));
        feedback.Foreground = Green;
        feedback.Background = ColorBrush("#2A3830");
        feedback.Margin = new Thickness(0, 8, 0, 12);
        AutomationProperties.SetAutomationId(feedback, "feedback-link");
        expandedOnly.Add(feedback);
        sidebarContent.Children.Add(feedback);

        // Keep the navigation links and bottom-row actions pinned together so
        // neither row scrolls independently if the sidebar is short.
        var footerActions = new StackPanel();
        Grid.SetRow(footerActions, 1);
        sidebarGrid.Children.Add(footerActions);
        connectPC = Nav("\uE968", "Connect PC", "connect-pc", () => ShowView("connect-pc"));
        footerActions.Children.Add(connectPC);

        externalWeb = Nav("\uE774", "Open in browser", "external-web", () => OpenWebInBrowser());
        externalTerminal = Nav("\uE756", "Open CMD terminal", "external-terminal", OpenCMDTerminal);
        footerActions.Children.Add(externalWeb);
        footerActions.Children.Add(externalTerminal);

        var feedbackLinks = new WrapPanel { Margin = new Thickness(6, 0, 6, 8) };
        // Each link is the fixed base address plus its path. The panel is only added to the footer
        // after the icon row, so it appears below it.
        foreach (var (labelText, path) in new[]
        {
            ("Installer", "downloads"), ("Privacy", "privacy"), ("License", "license")
        })
        {
            feedbackLinks.Children.Add(LinkLabel(labelText, "https://install.soldetix.example/" + path));
        }
        expandedOnly.Add(feedbackLinks);
        var channelPanel = new StackPanel { Margin = new Thickness(10, 0, 10, 16) };
        channelPanel.Children.Add(Label("UPDATE CHANNEL", 10, Muted, FontWeights.SemiBold));
        channel.Height = 32; channel.Margin = new Thickness(0, 8, 0, 0);
        channel.ItemsSource = new[] { "Stable", "Beta" };
        // Only a saved value of "beta" selects index 1, and anything else selects Stable. The
        // assignment comes before the SelectionChanged subscription, so it triggers no save and no
        // check.
        channel.SelectedIndex = InstallerWindow.SavedChannel == "beta" ? 1 : 0;
        AutomationProperties.SetAutomationId(channel, "preview-channel");
        channel.SelectionChanged += (_, _) =>
        {
            // Setting the resolved default channel at start-up neither saves it nor checks.
            if (settingDefaultChannel) return;
            // When IsDanabotModelProfile is true the channel change is not written. A failed write
            // is only recorded, so the row actions still update and the check still runs.
            if (!IsDanabotModelProfile)
            {
                try { Launcher.WriteChannelPreference(SelectedChannel); }
                catch (Exception exception) { Record(exception.Message); }
            }
            // The row actions are refreshed before CheckForUpdates, so they reflect the new
            // channel before any check results arrive.
            UpdateRowActions();
            CheckForUpdates();
        };
        channelPanel.Children.Add(channel);
        expandedOnly.Add(channelPanel);
        footerActions.Children.Add(channelPanel);

        // The fixed height of 84 pixels shows a few lines of logPreview at its 20-pixel line
        // height and clips the rest.
        var statusStrip = new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(10, 12, 0, 10),
            Height = 84,
            Child = logPreview,
        };
        expandedOnly.Add(statusStrip);
        footerActions.Children.Add(statusStrip);

        var links = new WrapPanel();
        // This button and the drawer's close button both call ToggleLogs, so either one opens or
        // closes the same drawer.
        var logButton = IconButton("\uE9D9", "Activity log", ToggleLogs);
        AutomationProperties.SetAutomationId(logButton, "toggle-logs");
        links.Children.Add(logButton);
        var home = IconButton("\uE80F", "Launcher", Home);
        AutomationProperties.SetAutomationId(home, "launcher-home");
        links.Children.Add(home);
        // Kept in a field, unlike the other two icon buttons, so it can be reached after
        // construction.
        collapse = IconButton("\uE700", "Collapse sidebar", ToggleSidebar);
        AutomationProperties.SetAutomationId(collapse, "toggle-sidebar");
        links.Children.Add(collapse);
        footerActions.Children.Add(links);
        footerActions.Children.Add(feedbackLinks);

        var workArea = new Grid();
        Grid.SetColumn(workArea, 1);
        frame.Children.Add(workArea);
        // Row 0 is the toolbar, row 1 is the star-sized viewport and row 2 is the Auto-height log
        // drawer.
        workArea.RowDefinitions.Add(workspaceToolbarRow);
        workArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        workArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var headerGrid = new DockPanel { Margin = new Thickness(20, 0, 20, 0), LastChildFill = true };
        var sessionIdentity = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        sessionIdentity.Children.Add(Label(
            liveWorkspace
                ? "LOCAL WORKSPACE"
                : "LOCAL PREVIEW",
            10,
            Cyan,
            FontWeights.SemiBold,
            new Thickness(24, 0, 0, 0)));
        // Docked right and added before the title, so the title, as the last child with
        // LastChildFill, takes the remaining width.
        DockPanel.SetDock(sessionIdentity, Dock.Right);
        headerGrid.Children.Add(sessionIdentity);
        title.VerticalAlignment = VerticalAlignment.Center;
        headerGrid.Children.Add(title);
        workspaceToolbar.Child = headerGrid;
        workspaceToolbar.BorderBrush = Line;
        workspaceToolbar.BorderThickness = new Thickness(0, 0, 0, 1);
        workArea.Children.Add(workspaceToolbar);

        Grid.SetRow(viewport, 1);
        workArea.Children.Add(viewport);

        // The activity drawer is optional and independent of the current page.
        Grid.SetRow(logDrawer, 2);
        workArea.Children.Add(logDrawer);
        var logGrid = new DockPanel();
        var logHeader = new DockPanel { Margin = new Thickness(20, 4, 12, 0) };
        var logClose = IconButton("\uE711", "Close activity log", ToggleLogs);
        DockPanel.SetDock(logClose, Dock.Right);
        logHeader.Children.Add(logClose);
        logHeader.Children.Add(Label("Activity", 12, Ink));
        DockPanel.SetDock(logHeader, Dock.Top);
        logGrid.Children.Add(logHeader);
        // Called before fullLog is added, because the DockPanel gives its fill space to the last
        // child, which must stay the log.
        InitializeModelProgress(logGrid);
        logGrid.Children.Add(fullLog);
        logDrawer.Child = logGrid;
        logDrawer.BorderBrush = Line;
        logDrawer.BorderThickness = new Thickness(0, 1, 0, 0);

        var statusBar = new DockPanel { Margin = new Thickness(16, 0, 16, 0) };
        // Docking dimensions right before adding status lets the status text fill the rest of the
        // bar.
        DockPanel.SetDock(dimensions, Dock.Right);
        statusBar.Children.Add(dimensions);
        statusBar.Children.Add(status);
        var statusBorder = new Border { Child = statusBar, Background = Surface, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetRow(statusBorder, 1);
        content.Children.Add(statusBorder);

        // Compact navigation is recomputed on both viewport and window size changes, so either
        // resize path updates it.
        viewport.SizeChanged += (_, _) => UpdateCompactNavigation();
        SizeChanged += (_, _) => UpdateCompactNavigation();
        SourceInitialized += (_, _) => {
            if (Icon != null) IconImage.ApplyWindowIcon(this, Icon);
            // Attribute 20 is immersive dark mode, so the title bar follows the dark window.
            var dark = 1;
            DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref dark, sizeof(int));
        };
        // PreviewKeyDown tunnels from the window down, so Escape reaches it even when a focused
        // child would handle the key.
        PreviewKeyDown += (_, parameters) => {
            if (parameters.Key == Key.Escape && modelProgressClock.IsRunning) CancelModelWait();
        };
        Record(liveWorkspace
            ? "Launcher ready"
            : "Preview ready");
        Record("Repair requires confirmation");
        Record(liveWorkspace
            ? "Live sessions enabled"
            : "No model requests");
        // The preview and source workspaces open Home at once. A live workspace only shows a
        // checking status and leaves navigation to the startup checks in Loaded.
        if (!liveWorkspace || sourceWorkspace)
        {
            Home();
        }
        else
        {
            status.Text = "Checking installation...";
        }

        // Follow the system's client-area animation preference.
        PropertyChangedEventHandler animationPreferenceChanged = (_, parameters) => {
            if (parameters.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
                Dispatcher.Invoke(() => ApplyMotionPreference(true));
        };
        SystemParameters.StaticPropertyChanged += animationPreferenceChanged;
        Loaded += async (_, _) => {
            try
            {
                // Awaited before any other startup work. A failure is only recorded, so the checks
                // and update handling still run.
                await BrowserLifetime.ResetDirectoryAsync(Launcher.DefaultBrowserDirectory(
                    AppLifetimeController.GenerationDirectory));
            }
            catch (Exception exception)
            {
                Record($"Browser cleanup failed: {exception.Message}");
            }
            // The update view is shown only when completing an update with a non-blank manifest
            // that PendingUpdate.RequiresCertificate accepts.
            if (completeUpdate && !string.IsNullOrWhiteSpace(updateManifest)
                && PendingUpdate.RequiresCertificate(updateManifest))
                ShowView("update");
            if (liveWorkspace && !completeUpdate)
            {
                // If the startup check throws, the repair and launch buttons are enabled, the
                // model progress is dismissed, the status turns red and the log view opens with a
                // safe message.
                try { await RunStartupChecksAsync(); }
                catch (Exception exception)
                {
                    repairButton.IsEnabled = true; launchButton.IsEnabled = true;
                    DismissModelProgress();
                    SetStatus("Repair needed", Red);
                    fullLog.Text = InstallerUi.SafeMessage(
                        exception, "The installation cannot be checked.");
                    ShowView("logs");
                }
            }
            // Completing an update awaits CompletePendingUpdateAsync. Otherwise a live workspace
            // starts warming the model catalogue on the thread pool and does not wait for it.
            if (liveWorkspace && completeUpdate)
                await CompletePendingUpdateAsync(updateManifest!, false);
            else if (liveWorkspace)
                _ = Task.Run(WarmModelCatalogueAsync);
        };
        updateTimer.Tick += (_, _) => CheckForUpdates();
        // Closing is cancelled unless allowClose is set, and CloseAppAsync is started without
        // awaiting it, so the window stays open while that work runs.
        Closing += (_, parameters) => {
            if (!allowClose)
            {
                parameters.Cancel = true;
                _ = CloseAppAsync();
            }
        };
        // The channel, update and closing handlers, including the removal of the handler on the
        // static SystemParameters event and the cancellation of the lifetime token.
        AttachWorkspaceHandlers(liveWorkspace, sourceWorkspace, completeUpdate, animationPreferenceChanged);
    }
}
