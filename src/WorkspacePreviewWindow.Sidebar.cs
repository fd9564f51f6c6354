/*
 * Builds the sidebar parts of the preview window and runs its update check and repair dialog.
 * Small factories make icon buttons, wrapping labels, parsed brushes and one shared button style.
 * The banner and the brand shimmer brushes each register a TranslateTransform that AnimateBanner
 * starts, or stops when MotionEnabled is false. CheckUpdatesAsync compares the selected channel's
 * release with the installed marker file and the launcher hash, and writes the outcome to the
 * status text. It is guarded by the checkingUpdate flag and the lifetime token. ShowRepair opens a
 * modal dialog whose commands run diagnostics, open the repair installer or save a report.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Animation;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Soldetix.EndUserInstaller;

public sealed partial class WorkspacePreviewWindow : Window
{
    /// <summary>
    /// Puts a 22-pixel glyph column before the text, so labels line up across a list of commands.
    /// The text also becomes the tooltip and the automation name, so assistive tools announce the
    /// words rather than the icon-font character.
    /// </summary>
    static Button Command(string icon, string text, Action action)
    { var content = new StackPanel { Orientation = Orientation.Horizontal }; content.Children.Add(new TextBlock { Text = icon, FontFamily = new("Segoe MDL2 Assets"), FontSize = 16, Width = 22, VerticalAlignment = VerticalAlignment.Center }); content.Children.Add(new TextBlock { Text = text, Margin = new(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }); var button = new Button { Content = content, Height = 40, Padding = new(12, 0, 12, 0), ToolTip = text }; AutomationProperties.SetName(button, text); button.Click += (_, _) => action(); return button; }
    /// <summary>
    /// Draws a 36x36 glyph-only button. Because no text is visible, the name argument supplies both
    /// the tooltip and the automation name.
    /// </summary>
    static Button IconButton(string icon, string name, Action action)
    { var button = new Button { Content = new TextBlock { Text = icon, FontFamily = new("Segoe MDL2 Assets"), FontSize = 14 }, Width = 36, Height = 36, Padding = new(0), ToolTip = name }; AutomationProperties.SetName(button, name); button.Click += (_, _) => action(); return button; }
    /// <summary>
    /// Always wraps text and centres it vertically. Weight defaults to Normal and margin to zero
    /// when the arguments are omitted.
    /// </summary>
    internal static TextBlock Label(string text, double size, Brush brush, FontWeight? weight = null, Thickness? margin = null) => new() { Text = text, FontSize = size, Foreground = brush, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = margin ?? new(0) };
    /// <summary>
    /// Parses any colour string the BrushConverter accepts, such as "#303336". A string it cannot
    /// parse makes the call throw.
    /// </summary>
    static Brush ColorBrush(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;
    /// <summary>
    /// Holds the start value for the first 50 ms, then eases to the target along the spline, so the
    /// total length is ms + 50. For example, Animation(0, 1, 300) stays at 0 until 50 ms, reaches 1
    /// at 350 ms, and HoldEnd keeps it at 1 afterwards.
    /// </summary>
    static DoubleAnimationUsingKeyFrames Animation(double from, double to, int ms)
    { return new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(ms + 50), FillBehavior = FillBehavior.HoldEnd, KeyFrames = [new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)), new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(50))), new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms + 50)), new KeySpline(.3, 0, .15, 1))] }; }
    /// <summary>
    /// Replaces the whole Button template, so the default chrome is gone and every visual state
    /// comes from the triggers below. The border is named "Frame" so those triggers can target it.
    /// </summary>
    internal static Style MakeButtonStyle()
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, ColorBrush("#303336")));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        var frame = new FrameworkElementFactory(typeof(Border)) { Name = "Frame" };
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        // Template bindings let a Background or Padding set on a single button flow into the
        // border instead of being fixed by the style.
        frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        frame.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // A transparent 1-pixel border reserves space, so the hover and focus borders change
        // colour without shifting the layout.
        frame.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        frame.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = frame };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Muted, "Frame"));
        template.Triggers.Add(hover);
        // This trigger is added after the hover trigger and sets the same property, so it wins
        // when both apply. A focused button stays green even under the mouse.
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, Green, "Frame"));
        template.Triggers.Add(focused);
        var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
        // Pressing dims the whole frame, including its content, rather than only changing a
        // colour.
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7, "Frame"));
        template.Triggers.Add(pressed);
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }
    FrameworkElement BuildPreviewBanner()
    {
        // ClipToBounds hides the sweep rectangle whenever it has moved outside the 54-pixel
        // banner.
        var banner = new Grid { Height = 54, Margin = new(0, 0, 0, 12), ClipToBounds = true, Background = ColorBrush("#25342B") };
        // A 140-wide, left-aligned band runs transparent, then green, then transparent
        // horizontally. It is moved only through the shared bannerSweep transform.
        banner.Children.Add(new Rectangle { Width = 140, HorizontalAlignment = HorizontalAlignment.Left, RenderTransform = bannerSweep, Fill = new LinearGradientBrush([new(Color.FromArgb(0, 40, 210, 120), 0), new(Color.FromArgb(100, 40, 210, 120), .5), new(Color.FromArgb(0, 40, 210, 120), 1)], 0) });
        var title = Label("Soldetix-Orchestrator", 17, Ink, FontWeights.SemiBold); title.HorizontalAlignment = HorizontalAlignment.Center;
        banner.Children.Add(title);
        return banner;
    }
    void AnimateBanner()
    {
        foreach (var sheen in brandHighlights)
        {
            // Clearing the animation first stops repeated calls from stacking and leaves the
            // shimmer still when motion is off.
            sheen.BeginAnimation(TranslateTransform.XProperty, null);
            // The transform is relative to the brush, so -1 to 1 shifts the gradient by a full
            // width each way over 6 seconds.
            if (MotionEnabled) sheen.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(6)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        // Resetting X to -140 parks the 140-wide band just left of the banner, where clipping
        // hides it when motion is disabled.
        bannerSweep.BeginAnimation(TranslateTransform.XProperty, null); bannerSweep.X = -140; if (!MotionEnabled) return;
        // Sweeps from fully hidden at -140 to 300 every 4.2 seconds, easing at both ends.
        bannerSweep.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-140, 300, TimeSpan.FromSeconds(4.2)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
    }
    Brush BrandShimmer(bool author = false)
    {
        // Each call adds another transform to brandHighlights, so every brush created here is
        // animated by AnimateBanner.
        var transform = new TranslateTransform(); brandHighlights.Add(transform);
        var stops = author
            ? new GradientStopCollection { new(Colors.White, 0), new(Colors.White, .12), new(Color.FromRgb(255, 108, 128), .30), new(Color.FromRgb(239, 119, 207), .45), new(Color.FromRgb(180, 144, 255), .60), new(Color.FromRgb(111, 179, 255), .75), new(Colors.White, .90), new(Colors.White, 1) }
            : new GradientStopCollection { new(Color.FromRgb(238, 245, 238), 0), new(Color.FromRgb(46, 204, 113), .35), new(Color.FromRgb(255, 245, 170), .50), new(Color.FromRgb(130, 225, 180), .65), new(Color.FromRgb(238, 245, 238), 1) };
        // Reflect mirrors the gradient past its edges, so the shifted shimmer keeps cycling
        // colours instead of clamping to the end colours.
        return new LinearGradientBrush(stops, 0) { RelativeTransform = transform, SpreadMethod = GradientSpreadMethod.Reflect };
    }
    FrameworkElement LinkLabel(string name, string url)
    {
        var brush = new SolidColorBrush(Color.FromRgb(112, 184, 255));
        var link = new Hyperlink(new Run(name)) { Foreground = brush, TextDecorations = null, NavigateUri = new(url) };
        // The automation id is the lower-cased name, so "Docs" becomes "link-docs".
        AutomationProperties.SetAutomationId(link, $"link-{name.ToLowerInvariant()}");
        AttachLinkAnimation(link, url, brush);
        return new TextBlock { FontSize = 12, Margin = new(6, 5, 12, 5), Inlines = { link } };
    }
    static string InstalledRoot => InstallerWindow.InstalledRoot;
    async Task CheckUpdatesAsync()
    {
        // Skips the check if one is already running or the window is closing. The finally block
        // clears the flag again.
        if (checkingUpdate || lifetime.IsCancellationRequested) return;
        ShowActivity();
        Record("Checking " + (channel.SelectedIndex == 1 ? "Beta" : "Stable") + " releases...");
        // The channel index is captured before any await, so a channel change during the check can
        // be detected afterwards.
        checkingUpdate = true; updateButton.IsEnabled = false; var selected = channel.SelectedIndex; updateState.Text = "Checking releases...";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) }; http.DefaultRequestHeaders.UserAgent.ParseAdd("Soldetix-Workspace-Preview/1.0");
            using var selectedManifest = InstallerWindow.ManifestSource(selected == 1 ? "beta" : "prod") is { } source ? await ReleaseManifest.ReadAsync(http, source, selected == 1 ? "beta" : "prod", lifetime.Token) : null;
            var version = selectedManifest is null ? null : selectedManifest.RootElement.GetProperty("version").GetString();
            if (selectedManifest is null)
            {
                // With no manifest source for the channel, the version comes from the listed
                // releases instead.
                version = await InstallerWindow.ListedReleaseAsync(http, selected, lifetime.Token);
            }
            string? installed = null; var marker = Path.Combine(InstalledRoot, InstallerWindow.MarkerName);
            if (File.Exists(marker)) try { using var document = JsonDocument.Parse(await File.ReadAllTextAsync(marker, lifetime.Token)); installed = document.RootElement.GetProperty("compiledInstall").GetProperty("version").GetString(); } catch (JsonException) { } catch (KeyNotFoundException) { }
            // Both sides drop a leading "v" and compare case-insensitively, so "v1.4.0" matches
            // "1.4.0". A missing marker counts as different.
            var different = installed is null || !version.TrimStart('v').Equals(installed.TrimStart('v'), StringComparison.OrdinalIgnoreCase);
            // Flags an application update only when something is installed and its version
            // differs.
            applicationUpdateAvailable = installed is not null && different;
            // For a matching version in a live, non-source workspace, the installed launcher is
            // also checked against the manifest hash.
            if (!different && liveWorkspace && !sourceWorkspace)
            {
                var json = selectedManifest is null ? await http.GetStringAsync(InstallerWindow.ListedManifest(version), lifetime.Token) : selectedManifest.RootElement.GetRawText();
                using var manifest = JsonDocument.Parse(json);
                var launcher = manifest.RootElement.GetProperty("assets").EnumerateArray().FirstOrDefault(asset => asset.GetProperty("id").GetString() == "installer.windows-x64");
                // If no asset has the launcher id, FirstOrDefault yields a default element whose
                // kind is Undefined, and the hash check is skipped.
                if (launcher.ValueKind != JsonValueKind.Undefined)
                {
                    // A missing launcher file counts as a difference and shows the install button.
                    if (!File.Exists(InstalledLauncher)) different = true;
                    else different = !await ReleaseManifest.MatchesAsync(InstalledLauncher, launcher.GetProperty("sha256").GetString(), lifetime.Token);
                }
            }
            var result = installed is null ? $"Available: {version}" : different ? $"Channel release available: {version}" : $"Installed v{installed}";
            // Updates the UI only if the user has not switched channel meanwhile. Otherwise the
            // finally block runs a new check.
            if (selected == channel.SelectedIndex) { updateState.Text = $"Launcher: {ReleaseStatus.LauncherVersion}\nApplication: {installed ?? "not installed"}\nChannel: {(selected == 1 ? "Beta" : "Stable")}\n{result}\nNext check {DateTime.Now.AddHours(4):HH:mm}"; installUpdate.Visibility = different ? Visibility.Visible : Visibility.Collapsed; Record(result); }
        }
        catch (OperationCanceledException) { if (!lifetime.IsCancellationRequested) { updateState.Text = "Check timed out - try again"; Record("Update check timed out"); } }
        catch (Exception exception) { updateState.Text = "Check failed - try again"; Record("Update check: " + exception.Message); }
        finally
        {
            // The flag is cleared before the recursive call below, so the guard at the top lets
            // that call through.
            checkingUpdate = false; updateButton.IsEnabled = true;
            // Restarting the timer counts the next periodic check from now. Nothing restarts while
            // the window is closing.
            if (!lifetime.IsCancellationRequested) { updateTimer.Stop(); updateTimer.Start(); if (selected != channel.SelectedIndex) await CheckUpdatesAsync(); }
        }
    }
    void ShowRepair()
    {
        ShowActivity(); Record("Checking installation health...");
        var panel = new StackPanel(); panel.Children.Add(Label("Installation health", 21, Ink, FontWeights.SemiBold));
        panel.Children.Add(Label("Run diagnostics, then repair release files if needed. The repair installer will ask you to confirm before making changes.", 13, Muted, margin: new(0, 14, 0, 18)));
        var result = Label("No diagnostic run yet.", 13, Muted, margin: new(0, 0, 0, 16)); panel.Children.Add(result);
        var dialog = MakeDialog("Fix installation", panel);
        // The command gets an empty action because the async handler below needs a reference to
        // the button itself.
        var diagnose = Command("\uE9D9", "Run doctor", () => { });
        AutomationProperties.SetAutomationId(diagnose, "run-doctor");
        diagnose.Click += async (_, _) => await RunDoctorAsync(diagnose, result);
        // Inserting before the last child keeps the result label at the bottom. The buttons end up
        // in the order doctor, repair, save.
        panel.Children.Insert(panel.Children.Count - 1, diagnose);
        // The repair opens the embedded installer, where the user confirms it.
        var repair = Command("\uE90F", "Open repair installer", () => Repair(dialog));
        repair.Margin = new(0, 10, 0, 0); AutomationProperties.SetAutomationId(repair, "open-repair-installer");
        panel.Children.Insert(panel.Children.Count - 1, repair);
        // The report holds versions, flags and update stages, saved where the user chooses.
        var save = Command("\uE74E", "Save diagnostic report", () => SaveReport(result));
        AutomationProperties.SetAutomationId(save, "save-diagnostic-report");
        panel.Children.Insert(panel.Children.Count - 1, save);
        // ShowDialog blocks until the user closes the dialog.
        dialog.ShowDialog();
    }
}
