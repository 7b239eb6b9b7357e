/*
 * Publishes live iRacing timing through TimingHub. Each frame passes a licence gate that is
 * rechecked at most once a minute, then checks for a running iRacing game. Data comes from the raw
 * reader first and, if that yields nothing, from SimHub's opponent data. SourceState records why
 * the last frame stopped or where its data came from, for the settings page. Demo mode skips all
 * of this, so it keeps working while locked.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using LanreTia.Licensing;
using LanreTia.SimHubTiming.Core;

namespace LanreTia.SimHubTiming
{
    [PluginDescription("LanreTia Time Overlay for SimHub: sector deltas and last laps for you, the car ahead, the car behind and the leader in iRacing (properties DrabetiaTiming.*). 24-hour trial, then a SimHub Pro Dash Set licence key.")]
    [PluginAuthor("LanreTia")]
    [PluginName("LanreTia Timing")]
    public class DrabetiaTiming : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        public PluginManager PluginManager { get; set; }
        public System.Windows.Media.ImageSource PictureIcon => null;
        public string LeftMenuTitle => "LanreTia Timing";

        internal DrabetiaTimingSettings Settings;
        internal readonly TimingHub Hub = new TimingHub();
        private readonly IRacingRawReader _raw = new IRacingRawReader();
        private readonly OpponentsReader _fallback = new OpponentsReader();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Text for the settings page, overwritten on every frame that gets past the demo check.
        /// </summary>
        internal string SourceState = "Waiting for iRacing...";
        /// <summary>
        /// Makes sure the switch to the opponents fallback is logged once for the plugin's
        /// lifetime, not on every frame.
        /// </summary>
        private bool _warned;

        internal CwrLicence Licence;
        internal const string BuyUrl = "https://www.dashstore.example/dashboards.html#simhub-pro-dash-set";
        /// <summary>
        /// Far in the past, so the very first DataUpdate rechecks the licence.
        /// </summary>
        private double _licCheckedAt = -1e9;

        /// <summary>
        /// A null LicenceLock lets timing run; non-null text blocks it. An exception from the
        /// status check leaves timing unlocked and is logged as a warning.
        /// </summary>
        internal void RecheckLicence()
        {
            try
            {
                var st = Licence.Status();
                Hub.LicenceBadge = st.Badge;
                Hub.LicenceLock = st.AllowsFull ? null
                    : "LICENCE NEEDED - SimHub > LanreTia Timing > Licence";
            }
            catch (System.Exception ex)
            {
                Hub.LicenceLock = null; // fail open
                SimHub.Logging.Current.Warn("LanreTia Timing licence check: " + ex.Message);
            }
        }

        public void Init(PluginManager pluginManager)
        {
            SimHub.Logging.Current.Info("LanreTia Timing plugin starting");
            Settings = this.ReadCommonSettings<DrabetiaTimingSettings>("GeneralSettings",
                () => new DrabetiaTimingSettings());
            // Saved JSON can carry a null Timing; a new one is stored back into Settings, so the
            // hub and the saved file share one object.
            Hub.Settings = Settings.Timing ?? (Settings.Timing = new TimingSettings());

            foreach (var kv in PropertyTable.Build(Hub))
                this.AttachDelegate(kv.Key, kv.Value);
            // Demo state is restored from the saved settings before any frame arrives.
            Hub.SetDemo(Settings.DemoMode);

            Licence = new CwrLicence(5,
                "SimHub Pro Dash Set", "SimHubProDashSet", BuyUrl,
                "Enter your SimHub Pro Dash Set licence key to keep live timing (Demo data still works).");
            // Sets the badge and lock before the first frame, so a locked state applies from the
            // start.
            RecheckLicence();
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Returns before the licence gate, which is why demo data stays available after the
            // trial ends.
            if (Hub.DemoRunning) return;

            var nowT = _clock.Elapsed.TotalSeconds;
            // Stopwatch time, so the recheck runs once per 60 s of plugin uptime.
            if (nowT - _licCheckedAt > 60) { _licCheckedAt = nowT; RecheckLicence(); }

            if (Hub.LicenceLock != null)
            {
                SourceState = "Trial ended - enter a licence key below (Demo data still works).";
                return;
            }
            if (data == null || !data.GameRunning || data.NewData == null)
            { SourceState = "Waiting for iRacing..."; return; }
            if (!string.Equals(data.GameName, "IRacing", StringComparison.OrdinalIgnoreCase))
            { SourceState = "Running game is " + data.GameName + " - this plugin is for iRacing."; return; }

            TickInput t = null;
            try { t = _raw.Read(data.NewData.GetRawDataObject(), _clock.Elapsed.TotalSeconds); }
            catch (System.Exception ex) { _raw.LastError = ex.Message; }

            if (t == null)
            {
                if (!_warned) { SimHub.Logging.Current.Warn("LanreTia Timing: raw iRacing data unreadable, using SimHub opponents: " + _raw.LastError); _warned = true; }
                // SimHub's own opponent list is used, keyed by the session id as text.
                try { t = _fallback.Read(data.NewData, data.SessionId.ToString()); }
                catch (System.Exception ex) { SourceState = "Error: " + ex.Message; }
            }
            if (t == null) { SourceState = "iRacing running, waiting for car data..."; return; }
            // The source label tells the page which reader produced this frame.
            SourceState = t.SourceLabel;
            Hub.Tick(t);
        }

        public void End(PluginManager pluginManager)
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
            // Settings are saved first, then the hub is disposed.
            Hub.Dispose();
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        { return new SettingsControl(this); }

        internal void Save() { this.SaveCommonSettings("GeneralSettings", Settings); }
        /// <summary>
        /// Keeps the saved flag and the hub in step, then saves at once.
        /// </summary>
        internal void ApplyDemo(bool on) { Settings.DemoMode = on; Hub.SetDemo(on); Save(); }
        internal string RawError => _raw.LastError;
    }

    /// <summary>
    /// Demo mode is stored here, beside the timing settings rather than inside them.
    /// </summary>
    public class DrabetiaTimingSettings
    {
        public bool DemoMode { get; set; }
        public TimingSettings Timing { get; set; } = new TimingSettings();
    }
}
