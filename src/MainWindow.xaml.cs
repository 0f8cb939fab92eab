/*
 * Runs the setup window's page flow for the install, update and uninstall modes, with Start
 * choosing from the mode either a first page or immediate work. RunInstall and Uninstall_Click
 * share the _busy flag, so only one operation runs at a time and Close_Click is ignored meanwhile.
 * Both pass Installer progress reports to SetProgress, which splits "main|detail" status text and
 * turns the main text into a step number. ShowPage keeps one of the five pages visible at a time.
 * Decorative animations, the progress sweep and the background video start once the window has
 * loaded, and failures in the video or sweep are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CrateBlitzSetup;

/// <summary>
/// Passed in by the caller and fixed for the window's lifetime; Start and Retry_Click branch on it.
/// </summary>
public enum SetupMode { Install, Update, Uninstall }

public partial class MainWindow
{
    /// <summary>
    /// SetProgress matches these exactly against the main part of a status report to number steps;
    /// with a bundled payload the two entries starting "Download" and "Checking" are dropped, so 9
    /// steps become 7.
    /// </summary>
    static readonly string[] Steps =
    {
        "Preparing your PC…",
        "Downloading Crate Blitz…",
        "Checking the download…",
        "Unpacking game files…",
        "Installing runtime components…",
        "Setting up services…",
        "Copying game assets…",
        "Finishing up…",
        "Creating shortcuts…",
    };

    readonly SetupMode _mode;
    /// <summary>
    /// True while RunInstall or Uninstall_Click is running; repeated clicks return early and
    /// Close_Click does nothing.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Called only from StyleWindowFrame, which ignores the returned result.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public MainWindow(SetupMode mode)
    {
        _mode = mode;
        InitializeComponent();

        // Without a payload this placeholder stays until ShowLatestVersionAsync replaces it with
        // the fetched version or an error.
        VersionText.Text = Installer.HasPayload ? "VERSION " + Installer.Version : "CHECKING THE LATEST VERSION…";
        LocationText.Text = "Installs for you only (no admin needed) to " + Installer.InstallDir;

        // For an existing install the checkbox starts from the current desktop shortcut state, so
        // an update keeps it unless the user changes it.
        if (Installer.IsInstalled)
        {
            InstallLabel.Text = "UPDATE";
            DesktopShortcut.IsChecked = Installer.DesktopShortcutExists;
        }

        // StyleWindowFrame needs a native window handle, which exists only once SourceInitialized
        // has fired.
        SourceInitialized += (_, _) => StyleWindowFrame();

        // Start waits for Loaded so that named elements and the progress bar's template are ready
        // to animate.
        Loaded += (_, _) => Start();
    }

    void Start()
    {
        StartAmbientAnimations();
        StartVideo();
        TintGlows();
        StartSweep();

        if (_mode == SetupMode.Uninstall)
        {
            // If this returns true the window closes at once; the command-line arguments are
            // passed on without the executable path.
            if (Installer.RelaunchFromTempIfNeeded(Environment.GetCommandLineArgs().Skip(1).ToArray()))
            {
                Close();
                return;
            }

            CaptionText.Text = "Uninstall Crate Blitz";
            ShowPage(UninstallPage);
            return;
        }

        if (_mode == SetupMode.Update)
        {
            // Update mode skips the welcome page; the task is not awaited, but RunInstall catches
            // its own errors.
            RunInstall(update: true);
            return;
        }

        ShowPage(WelcomePage, animate: false);
        // Fire-and-forget; ShowLatestVersionAsync returns at once when a payload is bundled and
        // catches its own errors.
        _ = ShowLatestVersionAsync();
    }

    /// <summary>Builds without a bundled payload fetch the release info only to
    /// show which version will be installed; the download itself happens in
    /// <see cref="Installer.InstallAsync"/>. Best-effort.</summary>
    async Task ShowLatestVersionAsync()
    {
        if (Installer.HasPayload) return;
        try
        {
            VersionText.Text = "VERSION " + (await Installer.GetReleaseAsync()).Version;
        }
        catch (Exception ex)
        {
            Installer.Log("latest.json: " + ex.Message);
            // The install button is not disabled here, so the user can still try to install.
            VersionText.Text = "CAN'T REACH PLAYONLINE.EXAMPLE RIGHT NOW";
            VersionText.Foreground = (Brush)FindResource("DangerBrush");
        }
    }

    void Install_Click(object sender, RoutedEventArgs e) => RunInstall(update: false);

    async Task RunInstall(bool update)
    {
        if (_busy) return;
        _busy = true;
        // The title reads "Updating" in update mode or when an install already exists.
        ProgressTitle.Text = update || Installer.IsInstalled ? "Updating" : "Installing";
        ShowPage(ProgressPage);
        // Read before any await, so the value is the one at click time.
        var desktop = DesktopShortcut.IsChecked == true;

        try
        {
            // Progress<T> created on the UI thread posts each report back to it, so SetProgress
            // can update controls directly.
            await Installer.InstallAsync(desktop, new Progress<(double, string)>(p => SetProgress(p.Item1, p.Item2)));
            // Gives the 240 ms bar animation time to reach its final value before the page
            // changes.
            await Task.Delay(350);

            if (!Installer.WebView2Installed())
                WebViewNote.Visibility = Visibility.Visible;

            // Update mode always launches and then closes after 500 ms without showing the done
            // page; install mode launches only when the box is checked and still shows the done
            // page.
            if (update || LaunchAfter.IsChecked == true)
            {
                Installer.Launch();
                if (update) { await Task.Delay(500); Close(); return; }
            }

            DoneTitle.Text = "You're all set";
            DoneText.Text = "Crate Blitz is in your Start menu" + (desktop ? " and on your desktop." : ".");
            ShowPage(DonePage);
        }
        catch (Exception ex)
        {
            Installer.Log("install failed: " + ex);
            // The error page's retry button leads back to the starting page through Retry_Click.
            ShowError("Setup couldn't finish: " + ex.Message + "\n\nDetails are in " + Installer.LogFile);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// async void because it is an event handler; every exception is caught below so none escapes.
    /// </summary>
    async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        ProgressTitle.Text = "Removing";
        ShowPage(ProgressPage);
        try
        {
            await Installer.UninstallAsync(RemoveData.IsChecked == true, new Progress<(double, string)>(p => SetProgress(p.Item1, p.Item2)));
            await Task.Delay(300);
            DoneTitle.Text = "Crate Blitz was removed";
            DoneText.Text = "Thanks for playing. You can still play any time at playonline.example.";
            // Hidden because there is nothing left to launch after removal.
            PlayButton.Visibility = Visibility.Collapsed;
            ShowPage(DonePage);
        }
        catch (Exception ex)
        {
            Installer.Log("uninstall failed: " + ex);
            ShowError("Couldn't remove everything: " + ex.Message + "\n\nDetails are in " + Installer.LogFile);
        }
        finally { _busy = false; }
    }

    void Play_Click(object sender, RoutedEventArgs e) { Installer.Launch(); Close(); }
    void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Update mode also returns to the welcome page, because it has no starting page of its
        // own.
        if (_mode == SetupMode.Uninstall) ShowPage(UninstallPage);
        else ShowPage(WelcomePage);
    }
    void Close_Click(object sender, RoutedEventArgs e) { if (!_busy) Close(); }
    void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void Link_Navigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute opens the address in the default handler; setting Handled stops the
        // hyperlink's own navigation.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    void ShowPage(FrameworkElement page, bool animate = true)
    {
        // Collapses every other page; a page outside this list would be shown after all five are
        // hidden.
        foreach (var p in new FrameworkElement[] { WelcomePage, ProgressPage, DonePage, UninstallPage, ErrorPage })
            if (!ReferenceEquals(p, page)) p.Visibility = Visibility.Collapsed;
        page.Visibility = Visibility.Visible;
        if (!animate) return;

        // Fade in and slide 24px in from the right.
        var slide = new TranslateTransform(24, 0);
        // A fresh transform each call replaces any transform from an earlier slide.
        page.RenderTransform = slide;
        var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(480)) { EasingFunction = ease });
    }

    void SetProgress(double fraction, string status)
    {
        // Values are clamped to 0–1 and scaled, so 0.456 gives 45.6, the text "46%", and 1.3 gives
        // 100.
        var value = Math.Clamp(fraction, 0, 1) * 100;
        Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new DoubleAnimation(value, TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        Percent.Text = $"{value:0}%";
        // "Copying game assets…|file.pak" splits into the status "Copying game assets…" and the
        // detail "file.pak"; with no bar the detail becomes a single space.
        var sep = status.IndexOf('|');
        var mainText = sep < 0 ? status : status[..sep];
        ProgressStatus.Text = mainText;
        ProgressDetail.Text = sep < 0 ? " " : status[(sep + 1)..];
        var steps = Installer.HasPayload ? Steps.Where(s => !s.StartsWith("Download") && !s.StartsWith("Checking")).ToArray() : Steps;
        // With a payload "Copying game assets…" sits at index 4 of 7, giving "Step 5 of 7";
        // without one it is "Step 7 of 9". Unmatched text clears the label.
        var idx = Array.IndexOf(steps, mainText);
        ProgressStep.Text = idx < 0 ? "" : $"Step {idx + 1} of {steps.Length}";
    }

    /// <summary>Plays the embedded background video in a loop. It is copied
    /// to a temp file first and fades in once it has opened.</summary>
    async void StartVideo()
    {
        try
        {
            using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("background.mp4");
            if (res == null) return;
            // The resource length in the name lets a temp file from a previous run be reused when
            // its length matches.
            var path = Path.Combine(Path.GetTempPath(), $"CrateBlitzSetup-bg-{res.Length}.mp4");
            if (!File.Exists(path) || new FileInfo(path).Length != res.Length)
            {
                // Copying to ".part" and then moving means an interrupted copy never sits under
                // the final name.
                var tmp = path + ".part";
                await using (var f = File.Create(tmp)) await res.CopyToAsync(f);
                File.Move(tmp, path, overwrite: true);
            }

            // Handlers are attached before Source is set, so the open event cannot be missed.
            Bg.MediaOpened += (_, _) =>
            {
                var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                VideoLayer.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(900)) { EasingFunction = ease });
                Scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(600)) { EasingFunction = ease });
                // The ambient blobs give way to the video.
                Blob1.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(900)));
                Blob2.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(900)));
            };
            // Looping is done by rewinding to zero and playing again when the media ends.
            Bg.MediaEnded += (_, _) => { Bg.Position = TimeSpan.Zero; Bg.Play(); };
            // On failure the video layer is hidden and the ambient blobs stay as the background.
            Bg.MediaFailed += (_, _) => VideoLayer.Visibility = Visibility.Collapsed;
            Bg.Source = new Uri(path);
            Bg.Play();
        }
        catch
        {
            // No video available -> the ambient blobs remain the
            // background; never block the install.
        }
    }

    void ShowError(string text)
    {
        ErrorText.Text = text;
        ShowPage(ErrorPage);
    }

    void StartAmbientAnimations()
    {
        // Logo: a continuous 2.4s sine float, translateY(-5) <-> translateY(5)
        // and scale(1) <-> scale(1.04).
        var t = (TransformGroup)Logo.RenderTransform;
        // The casts require Logo's RenderTransform to be a group with a ScaleTransform first and a
        // TranslateTransform second; any other layout throws here.
        var scale = (ScaleTransform)t.Children[0];
        var slide = (TranslateTransform)t.Children[1];
        var flow = new SineEase { EasingMode = EasingMode.EaseInOut };
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-5, 5, TimeSpan.FromSeconds(2.4))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = flow });
        var breathe = new DoubleAnimation(1.0, 1.04, TimeSpan.FromSeconds(2.4))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = flow };
        // One shared animation drives both axes, so the logo always scales uniformly.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, breathe);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, breathe);

        Drift(Blob1, 60, 40, 9.0);
        Drift(Blob2, -70, -50, 11.0);

        // Window entrance: the content fades in.
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500)) { EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut } };
        ((Border)Content).BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>The progress bar's white sweep: an idle glide that runs
    /// endlessly; the percentage text is the progress read.</summary>
    void StartSweep()
    {
        try
        {
            // The template must be applied before FindName can find its parts; without a "Sweep"
            // rectangle the method quietly does nothing.
            Bar.ApplyTemplate();
            var sweep = Bar.Template?.FindName("Sweep", Bar) as System.Windows.Shapes.Rectangle;
            if (sweep == null) return;
            var move = new TranslateTransform(-120, 0);
            sweep.RenderTransform = move;
            // It moves from -120 to 640 every 2.2 s and jumps back to -120 each cycle, since
            // AutoReverse is not set.
            move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-120, 640, new Duration(TimeSpan.FromSeconds(2.2)))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        }
        catch (Exception ex)
        {
            Installer.Log("sweep: " + ex.Message);
        }
    }

    // The glows take the current accent colour.
    void TintGlows()
    {
        // The resource must hold a Color or the cast throws; frozen brushes are skipped because
        // they cannot be changed.
        var accent = (Color)Application.Current.Resources["AccentColor"];
        foreach (var blob in new[] { Blob1, Blob2, LogoGlow })
            if (blob.Fill is RadialGradientBrush rg && !rg.IsFrozen)
            {
                // The logo glow's centre uses alpha 0x88 and the blobs' centres are opaque; the
                // outer stop is fully transparent, so each glow fades to nothing.
                rg.GradientStops[0].Color = Color.FromArgb(
                    ReferenceEquals(blob, LogoGlow) ? (byte)0x88 : (byte)0xff,
                    accent.R, accent.G, accent.B);
                rg.GradientStops[1].Color = Color.FromArgb(0, accent.R, accent.G, accent.B);
            }
    }

    /// <summary>
    /// The Y period is 1.3 times the X period, so the two axes drift out of phase; Blob1 moves over
    /// 9 s on X and 11.7 s on Y.
    /// </summary>
    static void Drift(FrameworkElement blob, double dx, double dy, double seconds)
    {
        var t = (TranslateTransform)blob.RenderTransform;
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, dx, TimeSpan.FromSeconds(seconds))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, dy, TimeSpan.FromSeconds(seconds * 1.3))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
    }

    void StyleWindowFrame()
    {
        // The handle is valid here because this runs from SourceInitialized.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var cap = 2; DwmSetWindowAttribute(hwnd, 33, ref cap, 4); // rounded corners
        var dark = 1; DwmSetWindowAttribute(hwnd, 20, ref dark, 4); // dark title bar
    }
}
