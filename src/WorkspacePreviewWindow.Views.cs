using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    void RunLifecycle(Launcher.InstallMode install)
    {
        // Setup comes before model checks, and both come before any view starts. A source
        // workspace skips the installation check.
        if (liveWorkspace && !sourceWorkspace && !InstallerWindow.IsInstallationReady) { ShowSetup(); return; }
        if (liveWorkspace && !modelSetupVerified) { ShowModels(); return; }
        SelectMode(install == Launcher.InstallMode.Tui ? "tui" : "web");
    }

    void SelectMode(string mode)
    {
        this.mode = mode;
        if (!liveWorkspace)
        {
            ShowActiveSession();
            return;
        }
        title.Text = mode == "tui" ? "Terminal" : "Web workspace";
        Highlight();
        RegisterWorkspaceCleanup();
        // Stored before any await, so a caller that awaits liveViews[mode] next finds it.
        if (!liveViews.TryGetValue(mode, out var view))
        {
            Record("Starting " + title.Text + "...");
            liveViews[mode] = view = mode == "tui" ? CreateLiveTerminalAsync() : CreateLiveWebAsync();
        }
        // This runs without being awaited. ShowLiveViewAsync catches the view's failure, so the
        // task never carries an unobserved exception.
        _ = ShowLiveViewAsync(mode, view);
    }

    async Task ShowLiveViewAsync(string name, Task<FrameworkElement> view)
    {
        try
        {
            var element = await view;
            // The user may have switched modes while the view started. In that case the view stays
            // cached in liveViews but is not shown.
            if (mode == name && viewport.Content != element) SetView(element);
        }
        catch (Exception exception)
        {
            // The next click starts the view again.
            if (liveViews.TryGetValue(name, out var current) && current == view) liveViews.Remove(name);
            var label = name == "tui" ? "Terminal" : "Web workspace";
            Record(label + " could not start: " + exception.Message);
            status.Text = label + " could not start. See Activity.";
        }
    }

    /// <summary>
    /// The preview session page: sample content only, no model requests.
    /// </summary>
    FrameworkElement BuildSession(bool terminal)
    {
        var page = new DockPanel();
        var pane = BuildSessionPane(terminal);
        DockPanel.SetDock(pane, Dock.Right);
        page.Children.Add(pane);

        var bar = new WrapPanel { Margin = new Thickness(20, 8, 20, 12) };
        bar.Children.Add(PreviewChoice("Model", ["Sample model", "Local sample"]));
        bar.Children.Add(PreviewChoice("Agent", ["Build", "Plan", "Explore"]));
        var newSession = Command("\uE710", "New session", NewSession);
        newSession.Height = 30;
        AutomationProperties.SetAutomationId(newSession, "new-session");
        bar.Children.Add(newSession);
        DockPanel.SetDock(bar, Dock.Bottom);
        page.Children.Add(bar);

        var main = new StackPanel { Margin = new Thickness(24, 20, 24, 12) };
        if (terminal)
        {
            var prompt = Label($"soldetix-orchestrator> {activeSession}\n\n  Sample session - preview only.\n  Type a task to plan, build or explore.\n\n> _", 13, Green);
            prompt.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            main.Children.Add(prompt);
        }
        else
        {
            // The user's message sits on the right with an 80-pixel left gap. The reply sits on
            // the left with the gap on the right.
            foreach (var (text, mine) in new[] { ($"Open \"{activeSession}\" and summarise where it stands.", true), ("This is a preview: no model is asked. In the live workspace the answer appears here.", false) })
            {
                main.Children.Add(new Border
                {
                    Background = mine ? ColorBrush("#2A3830") : Surface,
                    BorderBrush = Line,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(mine ? 80 : 0, 0, mine ? 0 : 80, 12),
                    HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Child = Label(text, 13, Ink),
                });
            }
        }
        page.Children.Add(new ScrollViewer { Content = main, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return page;
    }

    void ShowView(string name)
    {
        if (name == "connect-pc")
        {
            if (liveWorkspace) OpenPCSettings(); else ShowConnectPc();
            return;
        }
        if (name == "logs")
        {
            ShowActivity();
            return;
        }
        // Any other name opens a page on the installer host, which OpenLink shows in the embedded
        // site view.
        OpenLink("https://install.workspace-host.example/" + name);
    }

    /// <summary>
    /// Installer-site pages open in the embedded site view; any other address in the default
    /// browser.
    /// </summary>
    void OpenLink(string url)
    {
        if (!IsInstallerPage(url))
        {
            OpenExternal(url);
            return;
        }
        // The site browser and its bar are built once and reused. This also keeps the Closed
        // handler from being added twice.
        if (siteBrowser is null)
        {
            siteBrowser = new WebView2CompositionControl();
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 6, 12, 6) };
            bar.Children.Add(IconButton("\uE72B", "Back", () => GoBackInSite(this, new RoutedEventArgs())));
            bar.Children.Add(IconButton("\uE72C", "Reload", () => ReloadSite(this, new RoutedEventArgs())));
            // Source is null until the first navigation, so the button falls back to the page
            // still waiting to open.
            bar.Children.Add(IconButton("\uE8A7", "Open in browser", () => OpenSiteExternally(siteBrowser.Source?.AbsoluteUri ?? pendingPage)));
            var view = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            view.Children.Add(bar);
            view.Children.Add(siteBrowser);
            siteView = view;
            Closed += OnSiteClosed;
        }
        mode = "site";
        title.Text = "Soldetix website";
        // Each call overwrites the waiting page, so the last request wins.
        pendingPage = url;
        SetView(siteView);
        // Browser start-up runs once. Every later navigation awaits the same task.
        browserInitialization ??= InitializeBrowserAsync();
        _ = NavigateSiteAsync();
    }

    async Task NavigateSiteAsync()
    {
        try
        {
            await browserInitialization;
            // While the browser started, only the page asked for last is opened.
            if (pendingPage.Length == 0) return;
            siteBrowser.CoreWebView2.Navigate(pendingPage);
            // Clearing marks the request as handled. Other calls waiting on the same start-up then
            // return without navigating again.
            pendingPage = "";
        }
        catch (Exception exception)
        {
            Record("Website could not open: " + exception.Message);
            status.Text = "Website could not open. See Activity.";
        }
    }
}
