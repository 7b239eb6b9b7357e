/*
 * Feeds every game frame to a brake coach hub and, in iRacing only, also builds a per-car frame
 * for the VS FASTEST tracker. Init loads the saved settings, hands them to the hub along with a
 * licence check and a best-lap store under the roaming application-data folder, then attaches
 * every property that PropertyTable lists. DataUpdate keeps its own stopwatch time and tick
 * interval. When demo is running, no game data is read at all. Settings are written back under the
 * same "GeneralSettings" key at End and whenever the settings page calls Save.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using GameReaderCommon;
using SimHub.Plugins;
using LanreTia.Threshold.Core;
using TimingCore = LanreTia.SimHubTiming.Core;

namespace LanreTia.SimHubThreshold
{
    [PluginDescription("LanreTia THRESHOLD for SimHub: brake zones judged lap by lap against your best lap, and VS FASTEST corner by corner in iRacing (properties ThresholdCoach.*). Best-lap comparison needs a licence key.")]
    [PluginAuthor("LanreTia")]
    [PluginName("LanreTia THRESHOLD")]
    public class ThresholdCoach : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        public PluginManager PluginManager { get; set; }
        public System.Windows.Media.ImageSource PictureIcon => null;
        public string LeftMenuTitle => "LanreTia THRESHOLD";

        /// <summary>
        /// Loaded in Init and given to the hub by reference, so whatever the hub or the settings
        /// page changes in it is what Save writes.
        /// </summary>
        internal ThresholdSettings Settings;
        internal readonly CoachHub Hub = new CoachHub();
        private readonly TimingCore.IRacingRawReader _raw = new TimingCore.IRacingRawReader();
        /// <summary>
        /// Started when the plugin is constructed; its seconds are the time base for coach samples
        /// and for the raw iRacing reader.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Starts at 0, so the first tick interval is the whole time since construction.
        /// </summary>
        private double _lastT;

        public void Init(PluginManager pluginManager)
        {
            SimHub.Logging.Current.Info("LanreTia THRESHOLD plugin starting");
            Settings = this.ReadCommonSettings<ThresholdSettings>("GeneralSettings", () => new ThresholdSettings());
            Hub.Settings = Settings;
            // Only writes a log line; callers may wrap this delegate and call it from their own.
            Hub.OnNewFastRef = t => SimHub.Logging.Current.Info("THRESHOLD VS FASTEST: new reference " + PropertyTable.LapText(t.RefLapS) + " by " + t.RefName);
            string bestLaps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanreTia-Threshold", "BestLaps");
            Hub.Init(new OfflineKeyLicense(PublicKey.Value), new BestLapStore(bestLaps));

            // Each property is attached as a delegate, so SimHub reads the hub's current value
            // whenever it asks rather than a copy taken here.
            foreach (var kv in PropertyTable.Build(Hub))
                this.AttachDelegate(kv.Key, kv.Value);
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // The interval and _lastT are updated before any early return, so the next interval
            // never spans frames that were skipped.
            double now = _clock.Elapsed.TotalSeconds, dt = now - _lastT;
            _lastT = now;
            // Demo advances by real elapsed time and ignores the game entirely, even a null or
            // empty frame.
            if (Hub.DemoRunning) { Hub.DemoTick(dt); return; }
            if (data == null || !data.GameRunning || data.NewData == null) return;

            var d = data.NewData;
            // Every game reaches the brake coach; car, track and track length travel with each
            // sample.
            Hub.Tick(new Sample { T = now, Pct = d.TrackPositionPercent, Brake = d.Brake, Throttle = d.Throttle, SpeedKmh = d.SpeedKmh, InPit = d.IsInPitLane },
                data.GameName, d.CarModel, d.TrackName, d.TrackLength);
            // Only iRacing exposes the raw per-car arrays that VS FASTEST needs.
            if (!string.Equals(data.GameName, "IRacing", StringComparison.OrdinalIgnoreCase)) return;

            TimingCore.TickInput t = null;
            // A read failure is kept as LastError instead of being thrown; t stays null and the
            // frame is skipped.
            try { t = _raw.Read(d.GetRawDataObject(), now); }
            catch (Exception ex) { _raw.LastError = ex.Message; }
            if (t == null) return;
            // Car indices with no driver entry give null, so their class falls back to 0 and their
            // name to null.
            Func<int, TimingCore.DriverInfo> driver = i => t.Drivers.TryGetValue(i, out var di) ? di : null;
            // Doubles from the reader become float arrays. ClassId is sized from LapPct, so every
            // array lines up by car index.
            Hub.FastTick(new CarsFrame
            {
                T = t.SessionTime,
                Pct = t.LapPct.Select(x => (float)x).ToArray(),
                LastLapS = t.LastLapTime.Select(x => (float)x).ToArray(),
                ClassId = Enumerable.Range(0, t.LapPct.Length).Select(i => driver(i)?.ClassId ?? 0).ToArray(),
                OnPit = t.OnPitRoad,
                Player = t.PlayerIdx,
                TrackLengthM = d.TrackLength,
                Name = i => driver(i)?.Name
            });
        }

        public void End(PluginManager pluginManager) { Save(); }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        { return new SettingsControl(this); }

        /// <summary>
        /// Same key that Init reads, so the file round-trips as &lt;class
        /// name&gt;.GeneralSettings.json in the settings folder.
        /// </summary>
        internal void Save() { this.SaveCommonSettings("GeneralSettings", Settings); }
    }
}
