using System;

namespace LanreTia.Threshold.Core
{
    /// Settings persisted with the profile.
    public class ThresholdSettings
    {
        public CoachSettings Coach { get; set; } = new CoachSettings();
        /// Licence key.
        public string LicenseKey { get; set; } = "";
        /// Synthetic telemetry standing in for a game, so the panel works with
        /// no session running.
        public bool DemoMode { get; set; }

        /// Whether VS FASTEST is recorded, enabled by default.
        public bool FastEnabled { get; set; } = true;
        /// Compensation in seconds handed to FastestTracker.
        public double FastCompensateS { get; set; }
    }

    /// Wires the recorder, the licence and the best-lap store together. This class
    /// holds no SimHub or WPF dependency: the plugin wrapper feeds it telemetry and
    /// pushes its View to the panel.
    public class CoachHub
    {
        public const string Product = "threshold";

        public ThresholdSettings Settings = new ThresholdSettings();
        public BrakeEngine Live = new BrakeEngine();
        /// Non-null while the synthetic driver stands in for a game.
        public BrakeEngine Demo;
        private SynthDriver _demoDriver;
        public ILicenseProvider LicenseProvider;
        public BestLapStore Store;
        public LicenseResult License = new LicenseResult { Reason = "Free version" };

        public string Game = "";
        public string Car = "";
        public string Track = "";
        public long Ticks;
        public string Status = "Waiting for a game...";
        public string LastError = "";
        public double TrackLengthM;

        /// VS FASTEST recorder fed from the live session.
        public FastestTracker Fast = new FastestTracker();
        /// <summary>
        /// While the demo runs, the synthetic field's tracker is shown in place of the live one.
        /// </summary>
        public FastestTracker ShownTracker => DemoRunning && _demoFast != null ? _demoFast : Fast;
        private FastestTracker _demoFast;
        private FastWorld _demoWorld;
        public FastView FView = new FastView();
        public string FastStatus = "VS FASTEST: iRacing only, waiting for data";
        /// Rebuilds the VS FASTEST view when the tracker or the licence state changed.
        public void RefreshFast(bool force = false)
        {
            var t = ShownTracker;
            // Nothing is rebuilt unless the tracker revision or the licence state changed; force
            // bypasses this check.
            if (!force && t.Revision == _fastRev && Pro == _fastPro) return;
            _fastRev = t.Revision;
            _fastPro = Pro;
            string st = DemoRunning ? "DEMO DATA · synthetic cars, modelled network" : FastStatus;
            if (!Pro) st = "VS FASTEST needs a licence";
            FView = FastView.Build(t, Pro, st);
            // Each new fastest reference lap is reported once.
            if (!DemoRunning && t.RefProfile != null && t.RefLapS != _refLapSeen)
            {
                // A new reference is recognised only by a change in RefLapS.
                _refLapSeen = t.RefLapS;
                OnNewFastRef?.Invoke(t);
            }
        }
        private int _fastRev = -1;
        private bool _fastPro;
        private double _refLapSeen;
        /// Raised when the live tracker holds a new fastest reference lap.
        public System.Action<FastestTracker> OnNewFastRef;

        public void FastTick(CarsFrame f)
        {
            if (!Settings.FastEnabled || f == null) return;
            // Copied on every tick, so a change in settings takes effect without a restart.
            Fast.CompensateS = Settings.FastCompensateS;
            Fast.Feed(f);
            FastStatus = Fast.RefProfile == null ? "Waiting for a clean lap by any car in your class" : "Live";
            RefreshFast();
        }

        public bool DemoRunning => Settings.DemoMode;

        /// Key the best lap is stored under.
        private string CarKey => (Game.Length > 0 ? Game + " " : "") + Car;

        /// Coaching against a recorded lap needs a licence; the demo unlocks it for
        /// trying out.
        public bool Pro => License.Valid || DemoRunning;

        /// The engine the panel should show: the demo while it runs.
        public BrakeEngine ShownEngine => DemoRunning && Demo != null ? Demo : Live;

        public void Init(ILicenseProvider lic, BestLapStore store)
        {
            LicenseProvider = lic;
            Store = store;
            Live.Settings = Settings.Coach;
            Live.OnNewBest = lap =>
            {
                // Saving needs a valid licence and a known car. The demo engine never gets this
                // handler, so demo laps are never stored.
                if (License.Valid && Store != null && Car.Length > 0)
                    Store.Save(BestLapFile.From(lap, CarKey, Track, TrackLengthM));
            };
            CheckLicense();
            SetDemo(Settings.DemoMode);
        }

        public void CheckLicense()
        {
            try { License = LicenseProvider != null ? LicenseProvider.Check(Settings.LicenseKey, Product, DateTime.UtcNow) : new LicenseResult { Reason = "Free version" }; }
            catch (Exception e) { License = new LicenseResult { Reason = "Licence error: " + e.Message }; }
            // Without a licence, live laps are recorded but not judged against a reference.
            Live.UseReference = License.Valid;
            RefreshFast(true);
            // A licence that arrives mid-session loads the stored best at once.
            if (License.Valid && Live.Best == null && Car.Length > 0) LoadBest();
        }

        /// Demo driver: runs the recorder on a synthetic lap at 60 Hz so the panel
        /// can be exercised without a game.
        public void SetDemo(bool on)
        {
            Settings.DemoMode = on;
            if (on)
            {
                var track = new SynthTrack();
                Demo = new BrakeEngine { Settings = Settings.Coach, TrackLengthM = track.LengthM, UseReference = true };
                _demoDriver = new SynthDriver(track, 7);
                // Run ahead so the panel opens with a reference rather than empty.
                for (int i = 0; i < 9000; i++) Demo.Feed(_demoDriver.Step(1.0 / 60));
                // A synthetic field run until the player starts lap 3, so a fastest
                // reference exists.
                _demoWorld = new FastWorld(NetSim.TestModels()[2], 9);
                _demoFast = new FastestTracker();
                while (_demoWorld.You.Lap < 3) _demoFast.Feed(_demoWorld.Step60());
            }
            else { Demo = null; _demoDriver = null; _demoWorld = null; _demoFast = null; }
            RefreshFast(true);
        }

        /// Advances the demo clock by dt seconds (at most half a second), in
        /// substeps of about 1/60 s so the timing does not depend on how often it
        /// is called.
        public void DemoTick(double dt)
        {
            if (Demo == null) return;
            if (dt > 0.5) dt = 0.5;
            // The cap on dt limits this to 30 substeps; 0.05 s gives 3 substeps of 1/60 s.
            int substeps = Math.Max(1, (int)Math.Round(dt * 60.0));
            for (int i = 0; i < substeps; i++) Demo.Feed(_demoDriver.Step(dt / substeps));
            if (_demoWorld != null)
            {
                // The field advances one Step60 per substep, so it keeps pace with the driver by
                // count rather than by dt.
                for (int i = 0; i < substeps; i++) _demoFast.Feed(_demoWorld.Step60());
                RefreshFast();
            }
            Ticks++;
        }

        /// Feeds one sample and handles track/car changes.
        public void Tick(Sample s, string game, string car, string track, double lengthM)
        {
            // Null names are compared as empty, so a missing name does not count as a change on
            // every tick.
            if ((game ?? "") != Game || (car ?? "") != Car || (track ?? "") != Track)
            {
                Game = game ?? ""; Car = car ?? ""; Track = track ?? ""; TrackLengthM = lengthM;
                Live.ResetSession();
                // A stored best belongs to the previous car and track, so it is dropped before a
                // new one is loaded.
                Live.Best = null;
                Live.TrackLengthM = lengthM;
                Fast.Reset();
                RefreshFast(true);
                if (License.Valid) LoadBest();
            }
            // The length is updated mid-session only when the reported value is above 100 m and
            // differs by more than 1 m.
            if (lengthM > 100 && Math.Abs(lengthM - Live.TrackLengthM) > 1)
            { Live.TrackLengthM = lengthM; TrackLengthM = lengthM; }
            Live.Feed(s);
            Ticks++;
            Status = "Live: " + Car + " @ " + Track;
        }

        private void LoadBest()
        {
            if (Store == null) return;
            var f = Store.Load(CarKey, Track);
            if (f != null)
            {
                Live.SetReference(f.ToLap());
                // The stored length is used only while the live length is still unknown.
                if (f.TrackLengthM > 100 && Live.TrackLengthM < 100) Live.TrackLengthM = f.TrackLengthM;
            }
        }

        public bool ResetBest()
        {
            Live.Best = null;
            Live.SessionBest = null;
            // With no store there is nothing to delete, which counts as success.
            return Store == null || Store.Delete(CarKey, Track);
        }
    }
}
