/*
 * Sets up and starts the installer UI: it registers a handler that logs and shows unhandled
 * UI-thread exceptions, swaps theme colors by date, passes command-line arguments to Installer,
 * then opens MainWindow in uninstall, update or install mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CrateBlitzSetup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Setting Handled keeps setup running after an error is logged and shown.
        DispatcherUnhandledException += (_, ex) =>
        {
            Installer.Log("unhandled: " + ex.Exception);
            MessageBox.Show("Setup hit a problem:\n\n" + ex.Exception.Message,
                "Crate Blitz Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            ex.Handled = true;
        };

        // Runs before MainWindow is created, so the window is built with the seasonal resources.
        ApplySeason();
        Installer.Configure(e.Args);
        // If both flags are given, --uninstall wins; with neither, the mode is Install.
        var mode = e.Args.Contains("--uninstall") ? SetupMode.Uninstall
                 : e.Args.Contains("--update") ? SetupMode.Update
                 : SetupMode.Install;
        new MainWindow(mode).Show();
    }

    // The AccentColor / GoldBrush / AccentGradient resources follow the in-game
    // season; outside a season the defaults stay.
    private void ApplySeason()
    {
        var now = DateTime.Now;
        // Arm order matters: October 1 through November 2 take the first colors, and from November
        // 3 the second arm applies. March through September give null.
        var season = (now.Month, now.Day) switch
        {
            (10, _) or (11, <= 2) => ("#FF8A1F", "#B46BFF", "#1C0B00"),
            (11, _) or (12, _) or (1, _) or (2, _) => ("#8FD3FF", "#C4ECFF", "#0B1A2B"),
            _ => ((string, string, string)?)null,
        };
        if (season is not { } s)
            return;

        var accent = (Color)ColorConverter.ConvertFromString(s.Item1);
        var second = (Color)ColorConverter.ConvertFromString(s.Item2);
        var onAccent = (Color)ColorConverter.ConvertFromString(s.Item3);
        Resources["AccentColor"] = accent;
        Resources["GoldBrush"] = new SolidColorBrush(accent);
        Resources["AccentGradient"] = new LinearGradientBrush(accent, second, 0);
        Resources["OnAccentBrush"] = new SolidColorBrush(onAccent);
    }
}
