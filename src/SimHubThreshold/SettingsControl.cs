/*
 * Builds the settings page in code: a licence key box, demo and VS FASTEST switches, and a
 * best-lap reset. Every control writes to the hub's settings and saves straight away. A 500 ms
 * timer refreshes the licence line and status text, but only while the page is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LanreTia.Threshold.Core;

namespace LanreTia.SimHubThreshold
{
    public class SettingsControl : UserControl
    {
        private readonly ThresholdCoach _plugin;
        /// <summary>
        /// Shows the licence result, coloured green when valid and orange otherwise.
        /// </summary>
        private readonly TextBlock _licence = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _msg = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Polls hub state twice a second; started on Loaded and stopped on Unloaded, so a hidden
        /// page does no work.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        /// <summary>
        /// Shared look for the page's buttons: padded and left-aligned.
        /// </summary>
        private static Button Btn(string text)
        {
            return new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 6, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        }

        public SettingsControl(ThresholdCoach plugin)
        {
            _plugin = plugin;
            var hub = plugin.Hub;
            var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(new TextBlock { Text = "LanreTia THRESHOLD", FontSize = 20, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 12),
                Text = "Brake coach: every brake zone judged lap by lap. A licence key adds the comparison with your " +
                       "best lap (saved per car and track) and VS FASTEST, each corner against the fastest lap in your class (iRacing)."
            });

            panel.Children.Add(new TextBlock { Text = "Licence key:" });
            // Multi-line and accepting Return, so a key pasted with line breaks still fits.
            var key = new TextBox { Text = hub.Settings.LicenseKey, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Height = 60, FontFamily = new FontFamily("Consolas") };
            panel.Children.Add(key);
            var check = Btn("Check key");
            // The order matters: the trimmed key must be in settings before CheckLicense reads it,
            // then it is saved, then Refresh shows the result without waiting for the timer.
            check.Click += (s, e) => { hub.Settings.LicenseKey = key.Text.Trim(); hub.CheckLicense(); _plugin.Save(); Refresh(); };
            panel.Children.Add(check);
            panel.Children.Add(_licence);

            var demo = new CheckBox { Content = "Demo data (synthetic laps and cars to try every panel without a game)", IsChecked = hub.Settings.DemoMode, Margin = new Thickness(0, 14, 0, 0) };
            // Demo goes through SetDemo so the hub can start or stop its synthetic data; VS
            // FASTEST below is only a settings flag.
            demo.Checked += (s, e) => { hub.SetDemo(true); _plugin.Save(); };
            demo.Unchecked += (s, e) => { hub.SetDemo(false); _plugin.Save(); };
            panel.Children.Add(demo);
            var fast = new CheckBox { Content = "VS FASTEST (iRacing): compare each corner with the fastest lap in your class", IsChecked = hub.Settings.FastEnabled, Margin = new Thickness(0, 6, 0, 0) };
            fast.Checked += (s, e) => { hub.Settings.FastEnabled = true; _plugin.Save(); };
            fast.Unchecked += (s, e) => { hub.Settings.FastEnabled = false; _plugin.Save(); };
            panel.Children.Add(fast);

            var reset = Btn("Reset best lap");
            reset.Click += (s, e) =>
            {
                // ResetBest reports failure as false, and the store's LastError explains why. The
                // message names the car and track current at the moment of the click.
                _msg.Text = hub.ResetBest() ? "Best lap reset for " + hub.Car + " @ " + hub.Track + "."
                                            : "The best lap could not be deleted: " + hub.Store.LastError;
            };
            panel.Children.Add(reset);
            panel.Children.Add(_msg);
            panel.Children.Add(_status);

            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _timer.Tick += (o, e) => Refresh();
            // Refreshing on Loaded fills the page at once rather than half a second later.
            Loaded += (o, e) => { Refresh(); _timer.Start(); };
            Unloaded += (o, e) => _timer.Stop();
        }

        private void Refresh()
        {
            var hub = _plugin.Hub;
            _licence.Text = hub.License.Display;
            _licence.Foreground = hub.License.Valid ? Brushes.LimeGreen : Brushes.Orange;
            // While demo runs, its notice replaces the live status, but the VS FASTEST status line
            // is always shown.
            string text = (hub.DemoRunning ? "DEMO DATA running (untick Demo data for your own laps)." : hub.Status) + "\n" + hub.FastStatus;
            if (!string.IsNullOrEmpty(hub.LastError)) text += "\nError: " + hub.LastError;
            // A rising tick count shows that frames are still arriving.
            _status.Text = text + "\nTicks: " + hub.Ticks;
        }
    }
}
