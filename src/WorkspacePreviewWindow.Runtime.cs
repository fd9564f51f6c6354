/*
 * Runs the preview window's local helpers: it starts a local web server on a free loopback port
 * and polls it until it answers, hosts it in a WebView2 locked to that origin, bridges a page call
 * that launches a PC connector process, relays terminal helper output to a web view, and drives
 * the model setup progress panel. Helper output is read line by line in background loops and
 * handed to the UI thread through the Dispatcher. Each loop stops when the shared lifetime token
 * is cancelled. The server start is cached as one task, so callers share it until it fails or its
 * process exits.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    /// <summary>
    /// Reads the helper's stdout until end of stream or cancellation and forwards each line to the
    /// page as a JSON web message on the UI thread. An "exit" message drops the cached "tui" view
    /// so it is created again next time.
    /// </summary>
    async Task PumpTerminalAsync(Process helper, CoreWebView2 core)
    {
        try
        {
            while (await helper.StandardOutput.ReadLineAsync(lifetime.Token) is { } line)
                await Dispatcher.InvokeAsync(() =>
                {
                    // Checked again inside the callback because cancellation can happen between
                    // the read and the UI-thread run.
                    if (lifetime.IsCancellationRequested) return;
                    try
                    {
                        core.PostWebMessageAsJson(line);
                        using var document = JsonDocument.Parse(line);
                        if (document.RootElement.GetProperty("type").GetString() == "exit")
                        {
                            liveViews.Remove("tui");
                            if (mode == "tui") status.Text = "Terminal exited. Select Terminal to reopen.";
                        }
                    }
                    // Each line is forwarded as raw JSON first; a line that is not JSON is dropped,
                    // one with no string "type" is no exit, and the pump goes on to the next line.
                    catch (Exception ex) when (ex is ArgumentException or JsonException or KeyNotFoundException or InvalidOperationException) { }
                });
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidOperationException) { }
    }

    /// <summary>
    /// Copies a process stream into the activity log one prefixed line at a time, skipping blank
    /// lines, and ends quietly at end of stream, on cancellation or when the reader is disposed.
    /// </summary>
    async Task DrainLogAsync(StreamReader reader, string label)
    {
        try
        {
            while (await reader.ReadLineAsync(lifetime.Token) is { } line)
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // Strips ANSI CSI escape sequences, so "\x1b[32mready\x1b[0m" is recorded as
                    // "ready".
                    var clean = Regex.Replace(line, @"\x1b\[[0-?]*[ -/]*[@-~]", "");
                    await Dispatcher.InvokeAsync(() => Record($"{label}: {clean}"));
                }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Returns the shared server's origin, starting the server only when no usable start is cached.
    /// A cached task is dropped when it faulted, was cancelled, or completed but its process has
    /// since exited; the "web" view is dropped with it so it is rebuilt against the new server.
    /// </summary>
    Task<string> EnsureLocalWebAsync()
    {
        if (localWebServerTask?.IsFaulted == true || localWebServerTask?.IsCanceled == true ||
            (localWebServerTask?.IsCompleted == true && localWebServer?.HasExited == true))
        {
            localWebServerTask = null;
            liveViews.Remove("web");
        }
        // The task is stored before anything is awaited, so concurrent callers share one start
        // instead of launching two servers.
        return localWebServerTask ?? (localWebServerTask = StartLocalWebAsync());
    }

    async Task<string> StartLocalWebAsync()
    {
        var root = sourceWorkspace ? SourceRoot() : InstalledRoot;
        // The source workspace serves the built app, so a missing dist/index.html is reported
        // before any process is launched.
        if (sourceWorkspace && !File.Exists(Path.Combine(root, "packages", "app", "dist", "index.html")))
            throw new FileNotFoundException("Build the local Web UI first: bun run --cwd packages/app build");
        // Port 0 lets the OS pick a free loopback port; the listener is stopped right away so the
        // server can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var origin = "http://127.0.0.1:" + port;
        var server = sourceWorkspace
            ? StartOwnedProcess(Executable("bun"), "run", "--conditions=browser", Path.Combine(root, "packages", "soldetix", "src", "index.ts"), "serve", "--hostname", "127.0.0.1", "--port", port.ToString())
            : StartOwnedProcess(CompiledCLI, "serve", "--hostname", "127.0.0.1", "--port", port.ToString());
        localWebServer = server;
        _ = DrainLogAsync(server.StandardOutput, "Web");
        _ = DrainLogAsync(server.StandardError, "Web");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var ready = false;
        // Polls the status endpoint up to 60 times, 500 ms apart with a 2 s timeout per request,
        // and stops early if the server process exits.
        for (var i = 0; i < 60 && !server.HasExited; i++)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            // A request timeout surfaces as TaskCanceledException and only counts as not ready,
            // while cancellation of the lifetime token propagates.
            try
            {
                using var response = await http.GetAsync(origin + "/api/auth/status", lifetime.Token);
                ready = response.IsSuccessStatusCode;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!lifetime.IsCancellationRequested) { }
            if (ready) break;
            await Task.Delay(500, lifetime.Token);
        }
        if (!ready)
        {
            // A server that never answered is killed with its process tree; the cached task then
            // faults, so the next EnsureLocalWebAsync starts over.
            if (!server.HasExited) server.Kill(true);
            throw new InvalidOperationException("Local server did not become ready. See Activity for details.");
        }
        Record("Local Web UI: " + origin);
        return origin;
    }

    /// <summary>
    /// Waits for the server, registers the control and shows it at once if Web mode is current,
    /// then initialises WebView2 and keeps it on the server's origin.
    /// </summary>
    async Task<FrameworkElement> CreateLiveWebAsync()
    {
        var origin = await EnsureLocalWebAsync();
        var browser = new WebView2CompositionControl();
        liveBrowsers.Add(browser);
        if (mode == "web") SetView(browser);
        await browser.EnsureCoreWebView2Async(await LiveEnvironmentAsync("App"));
        var core = browser.CoreWebView2!;
        // With host objects off, the page reaches the window only through web messages.
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsWebMessageEnabled = true;
        // The bridge is registered before the first Navigate so the first document already gets
        // window.soldetixLocalPC.
        await ConfigureLocalPCBridgeAsync(core, origin);
        workspaceWeb = core;
        workspaceWebOrigin = origin;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.NavigationStarting += (_, e) =>
        {
            // Navigation stays only when scheme, host and port equal the origin; other URLs are
            // cancelled and, if the user started them, opened externally.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.GetLeftPart(UriPartial.Authority) == origin) return;
            e.Cancel = true;
            if (e.IsUserInitiated) OpenExternal(e.Uri);
        };
        core.NewWindowRequested += (_, e) => { e.Handled = true; if (e.IsUserInitiated) OpenExternal(e.Uri); };
        // The handler is an async event lambda, so failures of the PC settings request are caught
        // and logged here rather than thrown.
        core.NavigationCompleted += async (_, e) =>
        {
            if (!e.IsSuccess) return;
            try { await SendPCSettingsRequestAsync(); }
            catch (Exception ex) { Record("Could not open PC connection settings: " + ex.Message); }
        };
        core.Navigate(origin);
        return browser;
    }

    /// <summary>
    /// Injects window.soldetixLocalPC.connect(code) into top-level documents of the origin and
    /// answers its requests. The script posts a message with a random id and waits up to 15 s for a
    /// "local-pc-result" carrying that id, rejecting with its error text.
    /// </summary>
    async Task ConfigureLocalPCBridgeAsync(CoreWebView2 core, string origin)
    {
        // The origin is inserted as a JSON string literal, so quotes in it cannot break the
        // script.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("""
if (window === window.top && location.origin === ORIGIN) {
  Object.defineProperty(window, "soldetixLocalPC", { value: Object.freeze({
    connect(code) {
      return new Promise((resolve, reject) => {
        const id = crypto.randomUUID();
        const finish = (error) => { clearTimeout(timer); chrome.webview.removeEventListener("message", receive); error ? reject(new Error(error)) : resolve(); };
        const receive = (event) => { if (event.data?.type === "local-pc-result" && event.data.id === id) finish(event.data.error); };
        const timer = setTimeout(() => finish("Local connector did not respond"), 15000);
        chrome.webview.addEventListener("message", receive);
        chrome.webview.postMessage({ type: "connect-local-pc", id, code });
      });
    }
  }) });
}
""".Replace("ORIGIN", JsonSerializer.Serialize(origin)));
        core.WebMessageReceived += async (_, e) =>
        {
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var uri) || uri.GetLeftPart(UriPartial.Authority) != origin) return;
            string? id = null, error = null;
            var starting = false;
            try
            {
                // Oversized messages, other types and ids that are not GUIDs get no reply, because
                // no valid id is known to answer.
                if (e.WebMessageAsJson.Length > 1024) return;
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                if (document.RootElement.GetProperty("type").GetString() != "connect-local-pc") return;
                id = document.RootElement.GetProperty("id").GetString();
                if (!Guid.TryParse(id, out Guid _)) return;
                var code = document.RootElement.GetProperty("code").GetString() ?? "";
                // Codes must be exactly six characters from A–Z and 2–9, e.g. "K7M2QX"; anything
                // else is answered with an error.
                if (!Regex.IsMatch(code, "^[A-Z2-9]{6}$")) throw new InvalidOperationException("Invalid pairing code");
                // pairingPC blocks a second request while the first still awaits the runtime; a
                // live connector blocks it too.
                if (pairingPC || localPCConnector is { HasExited: false }) throw new InvalidOperationException("This PC already has a connector running. Disconnect it before pairing again.");
                pairingPC = true;
                // Marks that this call set pairingPC, so the finally clears it only then and not a
                // flag held by another pending request.
                starting = true;
                var endpoint = new UriBuilder(origin) { Scheme = "ws", Path = "/ws/agent" }.Uri.AbsoluteUri;
                if (sourceWorkspace)
                    localPCConnector = StartOwnedProcess(Executable("bun"),
                        Path.Combine(SourceRoot(), "packages", "soldetix", "src", "server", "agent", "connect.mjs"), code, "--ws", endpoint);
                else
                {
                    // Resolves the runtime folder off the UI thread, then launches node.exe and
                    // connect.mjs from it.
                    var node = await Task.Run(WorkspaceRuntime.Ensure, lifetime.Token);
                    localPCConnector = StartOwnedProcess(Path.Combine(node, "node.exe"), Path.Combine(node, "connect.mjs"), code, "--ws", endpoint);
                }
                _ = DrainLogAsync(localPCConnector.StandardOutput, "PC");
                _ = DrainLogAsync(localPCConnector.StandardError, "PC");
                Record("Starting local PC connector with current user permissions");
            }
            catch (Exception ex) { error = ex.Message; }
            finally { if (starting) pairingPC = false; }
            // Once the id is known, the page gets a result, with error null on success, so its
            // promise settles without waiting for the timeout.
            if (id is not null)
                core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "local-pc-result", id, error }));
        };
    }

    /// <summary>
    /// Builds the panel as title, bar, then a row with elapsed time on the right and details
    /// filling the rest, and docks it to the top of the log drawer; automation ids name each part.
    /// </summary>
    void InitializeModelProgress(DockPanel logBody)
    {
        AutomationProperties.SetAutomationId(modelProgress, "model-setup-progress");
        AutomationProperties.SetName(modelProgress, "Model setup progress");
        AutomationProperties.SetAutomationId(modelProgressTitle, "model-setup-progress-title");
        AutomationProperties.SetAutomationId(modelProgressDetails, "model-setup-progress-details");
        AutomationProperties.SetAutomationId(modelProgressElapsed, "model-setup-elapsed");
        var content = new StackPanel();
        content.Children.Add(modelProgressTitle);
        content.Children.Add(modelProgress);
        var timings = new DockPanel();
        modelProgressElapsed.Margin = new Thickness(12, 0, 0, 0);
        // Docked children go first because the last child fills the remaining space.
        DockPanel.SetDock(modelProgressElapsed, Dock.Right);
        timings.Children.Add(modelProgressElapsed);
        timings.Children.Add(modelProgressDetails);
        content.Children.Add(timings);
        modelProgressPanel.Child = content;
        DockPanel.SetDock(modelProgressPanel, Dock.Top);
        logBody.Children.Add(modelProgressPanel);
        modelProgressTimer.Tick += (_, _) => UpdateModelElapsed();
    }

    /// <summary>
    /// Resets a run: indeterminate bar, no stage, cleared cancel flag, restarted clock and timer;
    /// an open drawer grows to 240 to fit the panel.
    /// </summary>
    void BeginModelProgress(string message)
    {
        status.Text = "Model setup in progress";
        modelSetupCancelled = false;
        modelProgressActive = true;
        modelProgressStage = null;
        modelProgress.Value = 0;
        modelProgress.IsIndeterminate = true;
        modelProgressTitle.Text = message;
        modelProgressDetails.Text = "Waiting for progress";
        AutomationProperties.SetHelpText(modelProgressDetails, "");
        modelProgressPanel.Visibility = Visibility.Visible;
        modelProgressClock.Restart();
        UpdateModelElapsed();
        modelProgressTimer.Start();
        if (logsOpen) AnimateSize(logDrawer, HeightProperty, 240);
    }

    void UpdateModelElapsed()
    {
        var elapsed = modelProgressClock.Elapsed;
        // 75 s shows "Elapsed 01:15"; 3725 s shows "Elapsed 1:02:05".
        modelProgressElapsed.Text = elapsed.TotalHours >= 1
            ? $"Elapsed {(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"Elapsed {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
    }

    void UpdateModelProgress(JsonElement data, string message)
    {
        // Only a finite, non-negative number counts; anything else is treated as not reported.
        double? Number(JsonElement source, string name) =>
            source.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number &&
            element.TryGetDouble(out var value) && double.IsFinite(value) && value >= 0 ? value : null;
        // Updates after the run ended or was cancelled are ignored.
        if (!modelProgressActive || modelSetupCancelled) return;
        var stage = data.TryGetProperty("phase", out var phase) && phase.ValueKind == JsonValueKind.String
            ? phase.GetString()
            : null;
        stage ??= message;
        // The log gets one line per stage change, the stage being "phase" or else the message.
        if (modelProgressStage != stage)
        {
            modelProgressStage = stage;
            Record(message);
        }
        modelProgressTitle.Text = message;
        var completed = Number(data, "completedBytes");
        var total = Number(data, "totalBytes");
        // E.g. completedBytes 52428800 and totalBytes 209715200 without percent give "25% · 50 MiB
        // / 200 MiB"; a percent over 100 is recomputed from bytes, and with neither the bar goes
        // indeterminate.
        var byteTransfer = completed is not null && total is > 0 && completed <= total;
        var percent = Number(data, "percent");
        if (percent is > 100) percent = null;
        percent ??= byteTransfer ? completed / total * 100 : null;
        modelProgress.IsIndeterminate = percent is null;
        modelProgress.Value = percent ?? 0;
        var display = percent is null ? "Progress not reported" : $"{percent.Value:0.#}%";
        if (byteTransfer) display += " · " + ProgressBytes(completed!.Value) + " / " + ProgressBytes(total!.Value);
        else if (completed is not null) display += " · " + ProgressBytes(completed.Value) + " received";
        modelProgressDetails.Text = display;
        // Exact counts go into help text in invariant culture, independent of the localised
        // display.
        AutomationProperties.SetHelpText(modelProgressDetails, byteTransfer ? FormattableString.Invariant($"completedBytes={completed:0};totalBytes={total:0}") : "");
        UpdateModelElapsed();
    }

    /// <summary>
    /// Binary units with at most one decimal, e.g. 1536 gives "1.5 KiB".
    /// </summary>
    static string ProgressBytes(double bytes) =>
        bytes >= 1073741824 ? (bytes / 1073741824).ToString("0.#", CultureInfo.CurrentCulture) + " GiB" :
        bytes >= 1048576 ? (bytes / 1048576).ToString("0.#", CultureInfo.CurrentCulture) + " MiB" :
        bytes >= 1024 ? (bytes / 1024).ToString("0.#", CultureInfo.CurrentCulture) + " KiB" :
        bytes.ToString("0", CultureInfo.CurrentCulture) + " bytes";

    /// <summary>
    /// Runs only once per run; status comes from success, a verified model and cancellation, and on
    /// failure the bar and details keep their last values.
    /// </summary>
    void EndModelProgress(string message, bool success = false)
    {
        if (!modelProgressActive) return;
        modelProgressActive = false;
        modelProgressClock.Stop();
        modelProgressTimer.Stop();
        UpdateModelElapsed();
        modelProgress.IsIndeterminate = false;
        modelProgressTitle.Text = message;
        status.Text = success
            ? modelSetupVerified ? "Ready to chat" : "Model setup complete"
            : modelSetupCancelled ? "Model setup cancelled" : "Model setup needs attention";
        if (success)
        {
            modelProgress.Value = 100;
            modelProgressDetails.Text = "Complete";
            AutomationProperties.SetHelpText(modelProgressDetails, "");
        }
    }

    /// <summary>
    /// Either an unfinished setup task or a live setup process alone keeps setup busy.
    /// </summary>
    bool ModelSetupBusy => modelSetupTask is { IsCompleted: false } || modelSetupProcess is { HasExited: false };

}
