/*
 * Builds the plugin's settings page: a mode selector and checkboxes bound to
 * plugin.Settings.Timing, a demo toggle, a status line and a licence panel. Each timing option
 * change is written into the settings object and saved at once through the plugin. While the page
 * is loaded, a half-second timer rebuilds the status text from the plugin's hub; unloading stops
 * the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LanreTia.SimHubTiming.Core;
using LanreTia.Licensing;

namespace LanreTia.SimHubTiming
{
    public class SettingsControl : UserControl
    {
        private readonly DrabetiaTiming _plugin;
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Runs only between Loaded and Unloaded, so a hidden page does no refresh work.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        /// <summary>
        /// The setter and Save both run on check and on uncheck, so each toggle is stored
        /// immediately.
        /// </summary>
        private CheckBox Box(string text, bool value, Action<bool> set)
        {
            var c = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 6, 0, 0) };
            c.Checked += (s, e) => { set(true); _plugin.Save(); };
            c.Unchecked += (s, e) => { set(false); _plugin.Save(); };
            return c;
        }

        public SettingsControl(DrabetiaTiming plugin)
        {
            _plugin = plugin;
            var s = plugin.Settings.Timing;
            var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(new TextBlock { Text = "LanreTia Timing", FontSize = 20, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 12),
                Text = "The Time Overlay inside SimHub. It reads iRacing through SimHub by itself - " +
                       "the LanreTia Time Overlay app does not need to be running. Sector columns " +
                       "show your time minus theirs: green = you were faster, red = slower, amber = that " +
                       "sector included pit road. Pick the \"LanreTia Timing\" dashboard in Dash Studio."
            });

            var mode = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
            mode.Items.Add("Ahead/behind by race position");
            mode.Items.Add("Ahead/behind on track (relative)");
            // Any stored mode other than "relative" shows as index 0, and the next selection
            // change then stores "position".
            mode.SelectedIndex = s.Mode == "relative" ? 1 : 0;
            mode.SelectionChanged += (k, e) => { s.Mode = mode.SelectedIndex == 1 ? "relative" : "position"; _plugin.Save(); };
            panel.Children.Add(mode);

            panel.Children.Add(Box("Same class only", s.SameClassOnly, v => s.SameClassOnly = v));
            panel.Children.Add(Box("Show the leader row", s.ShowLeader, v => s.ShowLeader = v));
            panel.Children.Add(Box("Show the car ahead", s.ShowAhead, v => s.ShowAhead = v));
            panel.Children.Add(Box("Show the car behind", s.ShowBehind, v => s.ShowBehind = v));
            panel.Children.Add(Box("Highlight the sector you are in", s.HighlightSector, v => s.HighlightSector = v));
            var demo = new CheckBox { Content = "Demo data (made-up race to check the dashboard without iRacing)", IsChecked = plugin.Settings.DemoMode, Margin = new Thickness(0, 14, 0, 0) };
            // The demo toggle calls ApplyDemo and, unlike the other boxes, makes no Save call
            // here.
            demo.Checked += (k, e) => plugin.ApplyDemo(true);
            demo.Unchecked += (k, e) => plugin.ApplyDemo(false);
            panel.Children.Add(demo);
            panel.Children.Add(_status);
            // The change callback re-checks the licence through the plugin; it also fires once
            // while the panel is being built.
            panel.Children.Add(new LicencePanel(plugin.Licence, "Licence",
                "Part of the LanreTia SimHub Pro Dash Set. Free for 24 hours, then one licence key " +
                "(locked to this PC) unlocks Timing and THRESHOLD. Buy at dashstore.example, paste the " +
                "machine code below at checkout and the key is emailed to you.",
                () => plugin.RecheckLicence()));

            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _timer.Tick += (o, e) => Refresh();
            // Refresh runs at once on load, so the status is not blank for the first 500 ms.
            Loaded += (o, e) => { Refresh(); _timer.Start(); };
            Unloaded += (o, e) => _timer.Stop();
        }

        private void Refresh()
        {
            var hub = _plugin.Hub;
            var v = hub.View;
            // Demo takes precedence over connection state; when neither applies, only the source
            // state is shown.
            string text = hub.DemoRunning
                ? "DEMO DATA running (untick Demo data for real iRacing data)."
                : (v.Connected
                    ? "Live: " + v.Title + " - " + v.SectorCount + " sectors - source: " + _plugin.SourceState
                    : _plugin.SourceState);
            // The raw error note is added only for live, non-demo data, while the hub's last error
            // and the tick count are appended in any mode.
            if (!string.IsNullOrEmpty(_plugin.RawError) && !hub.DemoRunning && v.Connected)
                text += "\nNote: " + _plugin.RawError;
            if (!string.IsNullOrEmpty(hub.LastError)) text += "\nError: " + hub.LastError;
            _status.Text = text + "\nTicks: " + hub.Ticks;
            // Green while demo data runs or a connection is live, orange otherwise.
            _status.Foreground = (hub.DemoRunning || v.Connected) ? Brushes.LimeGreen : Brushes.Orange;
        }
    }
}
