/*
 * Builds the preview window's session rail, dialogs and connection controls, and starts the
 * external and embedded workspace tools behind them. The session rail, choices and Connect PC
 * dialog only log through Record and change view state. The live paths start child processes and
 * WebView2 controls and track them in ownedProcesses and liveBrowsers, so StopWorkspaces can kill
 * and dispose them when the window closes. RefreshExternalActions derives the three external
 * buttons' enabled state from shared flags. Each async opener sets its busy flag, refreshes the
 * buttons, and clears the flag in finally, so the buttons come back even after a failure.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TextBox    = System.Windows.Controls.TextBox;
using ComboBox   = System.Windows.Controls.ComboBox;
using CheckBox   = System.Windows.Controls.CheckBox;
using Path       = System.IO.Path;
using Orientation = System.Windows.Controls.Orientation;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    /// <summary>
    /// The close button is appended last, so callers that insert at Children.Count - 1 place their
    /// own commands just above it. PreviewKeyDown runs before the focused control handles the key,
    /// so Escape closes the dialog from any field.
    /// </summary>
    private Window MakeDialog(string name, StackPanel content)
    {
        var dialog = new Window { Title = "Soldetix - " + name, Owner = this, Width = 480, SizeToContent = SizeToContent.Height, MinHeight = 220, MaxHeight = 640, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Surface, Foreground = Ink, FontFamily = FontFamily };
        dialog.Resources.Add(typeof(Button), MakeButtonStyle());
        content.Margin = new Thickness(24);
        var close = Command("\uE711", "Close", dialog.Close);
        close.Margin = new Thickness(0, 18, 0, 0);
        content.Children.Add(close);
        dialog.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); };
        return dialog;
    }
    private void ShowActiveSession()
    {
        // Views are cached per mode and session, for example "tui:New session 2", so returning to
        // a session reuses its built view. The same session name gets a separate view in each
        // mode.
        var key = mode + ":" + activeSession;
        if (!views.TryGetValue(key, out var view)) views[key] = view = BuildSession(mode == "tui");
        title.Text = (mode == "tui" ? "Terminal / " : "Web workspace / ") + activeSession; SetView(view);
    }
    private void NewSession()
    {
        // The counter is pre-incremented, so each call names the session with a higher number than
        // the last. Inserting at index 0 lists the newest session first.
        activeSession = "New session " + (++sessionNumber);
        sessions.Insert(0, activeSession);
        ShowActiveSession();
        Record("Created " + activeSession + " (preview)");
    }
    /// <summary>
    /// The local sessions panel shadows the field. The names are read from this.sessions only while
    /// building, so sessions added later show up only when the pane is rebuilt.
    /// </summary>
    private FrameworkElement BuildSessionPane(bool terminal)
    {
        var rail = new TabControl { Background = Surface, Foreground = Brushes.Black, BorderThickness = new Thickness(0) };
        var sessions = new StackPanel { Margin = new Thickness(10) };
        foreach (var name in this.sessions)
        {
            // Each lambda captures its own loop variable, so every button opens the session it is
            // labelled with.
            var item = Command("\uE8F1", name, () =>
            {
                activeSession = name; ShowActiveSession(); Record("Opened " + name);
            });
            item.HorizontalContentAlignment = HorizontalAlignment.Left; item.Margin = new Thickness(0, 4, 0, 4); item.ToolTip = name;
            sessions.Children.Add(item);
        }
        rail.Items.Add(new TabItem { Header = "Sessions", Content = new ScrollViewer { Content = sessions, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        var details = new StackPanel { Margin = new Thickness(16) };
        details.Children.Add(Label(terminal ? "CONTEXT" : "FILES", 11, Cyan));
        // The context and file listings are fixed sample text, not read from any workspace.
        details.Children.Add(Label(terminal ? "Sample model\n\n0 tokens used\n\nNo MCP servers connected" : "src/\n    client.ts\n    config.ts\n\npackage.json", 13, Ink, null, new Thickness(0, 16, 0, 0)));
        rail.Items.Add(new TabItem { Header = terminal ? "Context" : "Files", Content = details });
        var inspector = new TabItem { Header = terminal ? "Agents" : "Changes" };
        inspector.Content = Label(terminal ? "Build\nPlan\nExplore" : "No changed files", 13, Ink, null, new Thickness(16));
        rail.Items.Add(inspector);
        return new Border { Width = 258, Background = Surface, BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0), Child = rail };
    }
    private FrameworkElement PreviewChoice(string name, string[] options)
    {
        // SelectedIndex is set before the handler is attached, so the preselected first option is
        // not logged. Only later changes are recorded.
        var combo = new ComboBox { ItemsSource = options, SelectedIndex = 0, FontSize = 11, MinWidth = 100, Height = 24, Margin = new Thickness(0, 3, 8, 0), Foreground = Brushes.Black, ToolTip = name };
        AutomationProperties.SetName(combo, name); combo.SelectionChanged += (_, _) => Record(name + ": " + combo.SelectedItem + " (preview)");
        return combo;
    }
    private void ShowConnectPc()
    {
        var content = new StackPanel();
        content.Children.Add(Label("Connect PC", 21, Ink, FontWeights.SemiBold));
        content.Children.Add(Label("Preview connection", 12, Cyan, null, new Thickness(0, 8, 0, 18)));
        content.Children.Add(Label("This PC", 15, Ink));
        content.Children.Add(Label(Environment.MachineName, 12, Muted, null, new Thickness(0, 5, 0, 20)));
        // The dialog is created before the button so the button's handler can close it. Inserting
        // at Count - 1 keeps the button above the Close command that MakeDialog appended.
        var dialog = MakeDialog("Connect PC (preview)", content);
        content.Children.Insert(content.Children.Count - 1, Command("\uE968", "Select this PC", () =>
        {
            Record("PC selected (preview only)"); status.Text = Environment.MachineName + " / Preview connection"; dialog.Close();
        }));
        dialog.ShowDialog();
    }
    private async Task InitializeBrowserAsync()
    {
        // The same folder is emptied at each start, so no stale site data carries over.
        var folder = Launcher.DefaultBrowserDirectory(AppLifetimeController.GenerationDirectory);
        var environment = await CoreWebView2Environment.CreateAsync(null, folder);
        await siteBrowser!.EnsureCoreWebView2Async(environment);
        // With host objects and web messages off, page script cannot call into .NET or post to it.
        var web = siteBrowser.CoreWebView2; web.Settings.AreHostObjectsAllowed = false; web.Settings.IsWebMessageEnabled = false;
        web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        // Only installer pages may load inside the control. Every other navigation is cancelled,
        // and only a user-initiated one is passed on to the system browser, so script redirects
        // die silently.
        web.NavigationStarting += (_, e) => { if (IsInstallerPage(e.Uri)) return; e.Cancel = true; if (e.IsUserInitiated) OpenExternal(e.Uri); };
        // Popups never open a new WebView window. Installer links go to OpenLink, other
        // user-initiated ones go to the system browser, and script-opened ones are dropped.
        web.NewWindowRequested += (_, e) => { e.Handled = true; if (e.IsUserInitiated) { if (IsInstallerPage(e.Uri)) OpenLink(e.Uri); else OpenExternal(e.Uri); } };
        // Completion is ignored while another view fills the viewport, so a late page load cannot
        // overwrite that view's status text.
        web.NavigationCompleted += (_, e) => { if (viewport.Content != siteView) return; status.Text = e.IsSuccess ? "install.workspace-host.example / Secure connection" : "Page failed to load - use Reload"; Record(e.IsSuccess ? "Website loaded" : "Website error: " + e.WebErrorStatus); };
        // Downloads never run in the control. The URI is handed to OpenExternal, which launches it
        // only for http or https.
        web.DownloadStarting += (_, e) => { e.Cancel = true; OpenExternal(e.DownloadOperation.Uri); };
    }
    /// <summary>
    /// All three of scheme, exact host and default port must match. For example, the same host on
    /// port 8443 fails because IsDefaultPort is false.
    /// </summary>
    private static bool IsInstallerPage(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "install.workspace-host.example" && uri.IsDefaultPort;
    private static void OpenExternal(string url)
    {
        // Only http and https reach the shell. Relative strings and other schemes such as file:
        // return without doing anything.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not "https" and not "http") return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }
    private void RefreshExternalActions()
    {
        // A null setupInstaller counts as not busy, because ?. gives null, which is not true. The
        // web and PC buttons are also disabled while their own opener runs. The terminal opens
        // synchronously and has no such flag.
        var available = liveWorkspace && (sourceWorkspace || InstallerWindow.IsInstallationReady) && setupInstaller?.IsBusy != true && !finishingUpgrade;
        externalWeb.IsEnabled = available && !openingExternalWeb;
        externalTerminal.IsEnabled = available;
        connectPC.IsEnabled = available && !openingPCSettings;
    }

   async Task OpenPCSettingsAsync()
	{
   // The button is disabled while openingPCSettings is set, so this guard also blocks a second
   // concurrent run.
   if (!connectPC.IsEnabled) return;
   ShowActivity();
   Record("Opening PC connection settings...");
   openingPCSettings = true;
   // pendingPCSettings is set before switching to web mode and awaiting the live web task. If the
   // page is not ready, the flag stays set so a later SendPCSettingsRequestAsync call can still
   // deliver the request.
   pendingPCSettings = true;
   RefreshExternalActions();
   
   try
   {
      SelectMode("web");
      if (liveViews.TryGetValue("web", out var t))
      {
           await t;
      }
      await SendPCSettingsRequestAsync();
   }
   catch (Exception ex)
   {
      // Clearing the flag on failure stops a later send from opening Connect PC unexpectedly.
      pendingPCSettings = false;
      Record("Could not open PC connection settings: " + ex.Message);
      status.Text = "Could not open Connect PC. See Activity.";
   }
   finally
   {
      openingPCSettings = false;
      RefreshExternalActions();
   }
	}
   
   async Task SendPCSettingsRequestAsync()
   {
       if (!pendingPCSettings || workspaceWeb == null || lifetime.IsCancellationRequested) return;
       // The script runs only when the page's origin matches workspaceWebOrigin and parsing is
       // past "loading". It then adds connect_pc=1 to the URL without reloading and raises the
       // custom event. The origin is inserted as a JSON string literal so its quotes are escaped.
       var result = await workspaceWeb.ExecuteScriptAsync("(() => {\n  if (location.origin !== ORIGIN || document.readyState === \"loading\") return false;\n  const url = new URL(location.href);\n  url.searchParams.set(\"connect_pc\", \"1\");\n  history.replaceState(history.state, \"\", url);\n  window.dispatchEvent(new Event(\"soldetix:connect-pc\"));\n  return true;\n})()".Replace("ORIGIN", JsonSerializer.Serialize(workspaceWebOrigin)));
       // ExecuteScriptAsync returns the JSON-encoded result, so success is the literal text true.
       // A false or a failed check leaves the request pending.
       if (result == "true") { pendingPCSettings = false; Record("PC connection settings requested. Sign in to the Web UI if prompted."); }
   }
   async Task OpenWebInBrowserAsync()
 {
   if (!externalWeb.IsEnabled || openingExternalWeb) return;
   // Until model setup is verified, the models view is shown instead and nothing is launched.
   if (!modelSetupVerified) { ShowModels(); return; }
   ShowActivity();
   Record("Opening Web UI in browser...");
   openingExternalWeb = true;
   RefreshExternalActions();
   try 
 {
   // Cleanup is registered before the local web server is started, so closing the window also
   // stops anything it launches.
   if (!cleanupRegistered) RegisterWorkspaceCleanup();
   var url = await EnsureLocalWebAsync();
   if (!lifetime.IsCancellationRequested)
   {
       Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
       Record("Web UI opened in default browser: " + url);
   }
   }
   catch (Exception ex)
   {
   // A faulted web task is dropped so the next attempt builds a new one instead of awaiting the
   // same failure.
   if (liveViews.TryGetValue("web", out var web) && web.IsFaulted) liveViews.Remove("web");
   Record("Could not open Web UI in browser: " + ex.Message);
   status.Text = "Could not open browser. See Activity.";
   }
   finally 
   {
     openingExternalWeb = false;
     RefreshExternalActions();
   }
 }

   void OpenCMDTerminal()
   {
    if (!externalTerminal.IsEnabled) return;
    if (!modelSetupVerified) { ShowModels(); return; }
    ShowActivity();
    Record("Opening CMD terminal...");
    try
  {
   // Source mode runs the CLI entry point through bun from the package folder. Installed mode runs
   // the compiled executable. The paths are quoted because they may contain spaces.
   var soldetix = sourceWorkspace ? "\"" + Executable("bun") + "\" run --conditions=browser src\\index.ts" : "\"" + CompiledCLI + "\"";
   var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe")) 
   {
    // /d skips cmd's AutoRun commands and /k keeps the window open after the CLI exits. The extra
    // outer quote pair is there because cmd strips the first and last quote from a /k command
    // containing further quotes.
    Arguments = "/d /k \"" + soldetix + "\"",
    WorkingDirectory = sourceWorkspace ? Path.Combine(SourceRoot(), "packages", "soldetix") : WorkingRoot,
    UseShellExecute = false,
    CreateNoWindow = false,
   };

   startInfo.Environment["SOLDETIX_SKIP_UPDATE"] = "1";
   // PSModulePath is removed so the terminal does not inherit it from this process's environment.
   startInfo.Environment.Remove("PSModulePath");
   // Ensure configuration is loaded if generated directory exists
   var generatedDir = Path.Combine(InstalledRoot, ".cody","generated");
   if (Directory.Exists(generatedDir)) startInfo.Environment["CODY_CONFIG_DIR"] = generatedDir;

   // Disposing the handle does not end the terminal. It is not added to ownedProcesses, so
   // StopWorkspaces leaves it running.
   using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("CMD did not start.");
   Record("External CMD terminal opened (PID " + process.Id + ")."); 
  }
   catch (Exception ex) { Record("Could not open CMD terminal: " + ex.Message); status.Text = "Could not open terminal. See Activity."; }
   }

   /// <summary>
   /// The flag makes registration idempotent, so StopWorkspaces is attached to Closed at most once.
   /// </summary>
   void RegisterWorkspaceCleanup() { if (cleanupRegistered) return; cleanupRegistered = true; Closed += (_, _) => StopWorkspaces(); }

   void StopWorkspaces()
   {
    foreach (var browser in liveBrowsers) browser.Dispose();
    liveBrowsers.Clear();
    foreach (var process in ownedProcesses)
    {
     // Each whole process tree is killed, waiting up to 5 seconds. An InvalidOperationException
     // from a process that is already gone is ignored so the loop can continue.
     try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
     process.Dispose();
    }
    // The shared fields are reset so the next opener starts fresh rather than reusing dead
    // handles.
    ownedProcesses.Clear(); liveViews.Clear(); workspaceWeb = null; workspaceWebOrigin = null; localPCConnector = null; localWebServer = null; localWebServerTask = null;
   }

    static string SourceRoot()
    {
        // The search walks up from the app directory, for example from a build output folder to
        // the checkout root. It throws once it passes the drive root without finding the script.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "script", "workspace-pty.mjs"))) return directory.FullName;
        }
        throw new DirectoryNotFoundException("Local source checkout not found. Start script/preview-workspace.cmd from the repository.");
    }
    static string Executable(string name)
    {
        // Each PATH entry has its quotes trimmed and name + ".exe" appended. An empty entry yields
        // a bare relative name that is checked against the current directory.
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(dir => Path.Combine(dir.Trim('"'), name + ".exe")).ToList();
        // The two per-user bun locations are appended after PATH, so a PATH copy wins.
        if (name == "bun") { paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bun", "bin", "bun.exe")); paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "node_modules", "bun", "bin", "bun.exe")); }
        return paths.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException(name + " is required for this local build.");
    }
   string WorkingRoot => sourceWorkspace ? SourceRoot() : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
   string CompiledCLI => Path.Combine(InstalledRoot, "current", "soldetix.exe");
    /// <summary>
    /// All three streams are redirected, so the caller must keep reading stdout and stderr or the
    /// child can block on a full pipe. Arguments go through ArgumentList, so each one is quoted
    /// separately.
    /// </summary>
    Process StartOwnedProcess(string file, params string[] args)
    {
        var startInfo = new ProcessStartInfo(file)
        {
            WorkingDirectory = WorkingRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        startInfo.Environment["SOLDETIX_SKIP_UPDATE"] = "1";
        // Experimental API
        startInfo.Environment["CODY_EXPERIMENTAL_HTTPAPI"] = "1";
        // The username is filled in only when neither admin variable was inherited, so an
        // inherited value always wins.
        if (!startInfo.Environment.ContainsKey("CODY_ADMIN_USER_ID") && !startInfo.Environment.ContainsKey("CODY_ADMIN_USERNAME"))
        {
            // Fallback to current user
            startInfo.Environment["CODY_ADMIN_USERNAME"] = Environment.UserName.ToLowerInvariant();
        }
        var generatedDir = Path.Combine(InstalledRoot, ".cody", "generated");
        if (Directory.Exists(generatedDir)) startInfo.Environment["CODY_CONFIG_DIR"] = generatedDir;
        // Each child gets a fresh random 32-byte password, written as 64 hex characters. It is not
        // returned to the caller.
        startInfo.Environment["CODY_SERVER_PASSWORD"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Process did not start.");
        // Tracking the process here is what lets StopWorkspaces kill it on close.
        ownedProcesses.Add(process);
        return process;
    }
    async Task<CoreWebView2Environment> LiveEnvironmentAsync(string kind)
    {
        // Each kind gets its own profile folder under local app data, kept between runs.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soldetix-WorkspacePreview", kind);
        return await CoreWebView2Environment.CreateAsync(null, folder);
    }

    async Task<FrameworkElement> CreateLiveTerminalAsync()
    {
        // In installed mode the runtime is prepared on a worker thread and can be cancelled
        // through the window's lifetime token.
        var root = sourceWorkspace ? SourceRoot() : await Task.Run(WorkspaceRuntime.Ensure, lifetime.Token);
        var assets = sourceWorkspace ? Path.Combine(root, ".cody", "workspace-preview", "terminal") : Path.Combine(root, "terminal");
        if (!File.Exists(Path.Combine(assets, "index.html"))) throw new FileNotFoundException("Run bun run script/build-workspace-assets.ts first.");
        var browser = new WebView2CompositionControl { Focusable = true, IsTabStop = true };
        liveBrowsers.Add(browser);
        // In terminal mode the control is shown before WebView2 initialises, so it takes the view
        // while loading.
        if (mode == "tui") SetView(browser);
        await browser.EnsureCoreWebView2Async(await LiveEnvironmentAsync("Terminal"));
        var web = browser.CoreWebView2;
        web.Settings.AreHostObjectsAllowed = false; web.Settings.AreBrowserAcceleratorKeysEnabled = false; web.Settings.AreDefaultContextMenusEnabled = false;
        // The assets folder is served under a virtual host. Together with the navigation filter
        // below, this keeps the page on that folder over https.
        web.SetVirtualHostNameToFolderMapping("soldetix-terminal.local", assets, CoreWebView2HostResourceAccessKind.DenyCors);
        web.NavigationStarting += (_, e) => e.Cancel = !Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "soldetix-terminal.local";
        web.NewWindowRequested += (_, e) => e.Handled = true;
        web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        web.DownloadStarting += (_, e) => e.Cancel = true;
        // The helper receives the script, the root, and the bun path in source mode. In installed
        // mode it gets the working root, the compiled CLI, and a "compiled" flag.
        Process helper = sourceWorkspace ? StartOwnedProcess(Executable("node"), Path.Combine(root, "script", "workspace-pty.mjs"), root, Executable("bun")) : StartOwnedProcess(Path.Combine(root, "node.exe"), Path.Combine(root, "workspace-pty.mjs"), WorkingRoot, CompiledCLI, "compiled");
        web.WebMessageReceived += (_, e) =>
        {
            if (!int.TryParse(e.TryGetWebMessageAsString() ?? "", out var columns) || columns < 20) return;
            helper.StandardInput.WriteLine(columns.ToString());
        };
        // Both readers start before navigation and are not awaited, so output is consumed as soon
        // as the helper writes it.
        _ = PumpTerminalAsync(helper, web); _ = DrainLogAsync(helper.StandardError, "Terminal");
        web.Navigate("https://soldetix-terminal.local/index.html");
        return browser;
    }
}
