using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Size = System.Windows.Size;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    readonly Border sidebar;
    readonly ContentControl viewport;
    readonly Border logDrawer;
    readonly TextBlock logPreview, title;
    readonly TextBox fullLog;
    readonly RowDefinition workspaceToolbarRow;
    readonly Border workspaceToolbar;
    readonly TextBlock dimensions, status;
    readonly List<UIElement> expandedOnly = new();
    readonly List<string> events = new();
    readonly StackPanel sessionInfo;
    readonly Dictionary<string,FrameworkElement> views = new();
    readonly Button tui, web, collapse, externalWeb, externalTerminal, connectPC;
    bool compact, logsOpen, settingDefaultChannel;
    string mode = "web";
    int transition;
    /// <summary>
    /// Calls the Desktop Window Manager to set a window attribute on the native handle; the handle
    /// only exists once the window has a source, so a caller needs it created first.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    readonly bool liveWorkspace;
    readonly bool setupMode; readonly bool sourceWorkspace; readonly Grid brand; readonly Image brandImage; readonly ColumnDefinition logoColumn; readonly DispatcherTimer updateTimer;
    /// <summary>
    /// The lifetime token source lets background work started by the window observe cancellation
    /// tied to the window's lifetime.
    /// </summary>
    readonly CancellationTokenSource lifetime = new(); readonly ComboBox channel; readonly TextBlock updateState; Button updateButton, installUpdate; bool checkingUpdate, applicationUpdateAvailable; readonly List<string> sessions = new();
    readonly TranslateTransform bannerSweep; readonly List<TranslateTransform> brandHighlights; bool runningDoctor;
    string activeSession; int sessionNumber; WebView2CompositionControl siteBrowser; FrameworkElement siteView; Task browserInitialization;
    /// <summary>
    /// Follows the system's client-area animation setting, so transitions should be skipped when
    /// the user has turned animations off.
    /// </summary>
    static bool MotionEnabled => SystemParameters.ClientAreaAnimation;
    string pendingPage;
    /// <summary>
    /// Processes and live views started by the window are kept here so they can be found again and
    /// cleaned up when the window goes away.
    /// </summary>
    readonly Dictionary<string,Task<FrameworkElement>> liveViews = new(); readonly List<Process> ownedProcesses = new();
    /// <summary>
    /// Holds one slot, so writes to a terminal are serialized and input from concurrent callers
    /// does not interleave.
    /// </summary>
    readonly List<WebView2CompositionControl> liveBrowsers = new(); readonly SemaphoreSlim terminalInput = new(1,1); bool cleanupRegistered;
    Process localPC; bool pairingPC; Task<string> localWebServerTask; Process localWebServer; bool openingExternalWeb, openingPCSettings, pendingPCSettings;
    CoreWebView2 workspaceWeb; string workspaceWebOrigin;
    /// <summary>
    /// The stopwatch and timer pair lets the model progress panel show elapsed time that refreshes
    /// independently of progress reports.
    /// </summary>
    readonly Border modelProgressPanel; readonly ProgressBar modelProgress; readonly TextBlock modelProgressTitle, modelProgressDetails, modelProgressElapsed; readonly Stopwatch modelProgressClock = new(); readonly DispatcherTimer modelProgressTimer = new(); string modelProgressStage; bool modelProgressActive;
    bool modelSetupCancelled, modelSetupVerified, onlineModelPrimary;
    Process modelSetupProcess; Task modelSetupTask; Uri openRouterSignIn; Button modelResumeSignIn, modelUseKey; PasswordBox openRouterKey; TextBlock modelMessage, engineMessage;
    ComboBox localModelChoice, installedModelChoice; CheckBox localBackup; StackPanel localModelGroups;
    readonly List<Button> localInventoryCommands=new(), modelCommands=new(); Button modelContinue, modelCancel;
    InstallerWindow setupInstaller; FrameworkElement setupView; TextBlock setupStage; bool setupRepair; bool finishingUpgrade; readonly List<string> updateStages = new();
}
