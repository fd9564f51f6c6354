/*
 * Holds the state of a WPF window that hosts a WebView2 composition control, with buttons for
 * switching and opening views, flags for compact layout, logs, updates and model setup, handles to
 * child processes, and the controls of a model-setup panel.
 */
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
    readonly Button tui, web, collapse, externalWeb, externalTerminal, connectPC;
    bool compact, logsOpen, settingDefaultChannel;
    /// <summary>
    /// The view mode starts as "web".
    /// </summary>
    string mode = "web";
    int transition;
    /// <summary>
    /// Declares the native Desktop Window Manager attribute call, which takes the window handle, an
    /// attribute id, a reference to an int value and that value's size in bytes, and returns an
    /// HRESULT.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    readonly bool setupMode; readonly bool sourceWorkspace;
    Button updateButton, installUpdate; bool checkingUpdate, applicationUpdateAvailable;
    bool runningDoctor;
    int sessionNumber; WebView2CompositionControl siteBrowser; FrameworkElement siteView; Task browserInitialization;
    /// <summary>
    /// This is read from the system's client-area animation setting on each access, so a change
    /// made while the window is open is picked up.
    /// </summary>
    static bool MotionEnabled => SystemParameters.ClientAreaAnimation;
    bool cleanupRegistered;
    Process localPCConnector; bool pairingPC; Task<string> localWebServerTask; Process localWebServer; bool openingExternalWeb, openingPCSettings, pendingPCSettings;
    CoreWebView2 workspaceWeb; string workspaceWebOrigin;
    string modelProgressStage; bool modelProgressActive;
    bool modelSetupCancelled, modelSetupVerified, onlineModelPrimary;
    Process modelSetupProcess; Task modelSetupTask; Uri openRouterSignIn; Button modelResumeSignIn, modelUseKey; PasswordBox openRouterKey; TextBlock modelMessage, engineMessage;
    ComboBox localModelChoice, installedModelChoice; CheckBox localBackup; StackPanel localModelGroups;
    Button modelContinue, modelCancel;
    InstallerWindow setupInstaller; FrameworkElement setupView; TextBlock setupStage; bool setupRepair; bool finishingUpgrade;
}
