/*
 * Owns one live TimingEngine and, while demo mode is on, a second engine driven by a timer, and
 * publishes the latest TimingView to readers on any thread. Tick, BuildNow, SetDemo and DemoStep
 * all take _lock because the engines hold mutable tracker state; readers only load the volatile
 * _view reference. View building is throttled by ViewIntervalS through a _lastViewAt shared by
 * live and demo. A live view is replaced by a blank one once ticks have stopped for longer than
 * StaleAfterS.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace LanreTia.SimHubTiming.Core
{
    /// <summary>
    /// Thread-safe latest-state hub. Write side (SimHub DataUpdate) builds & caches _view;
    /// read side (WPF UI, any thread) dereferences _view lock-free. ONE engine.
    /// </summary>
    public class TimingHub : IDisposable
    {
        public const double ViewIntervalS = 0.1;
        public const double StaleAfterS = 2.0;

        private readonly TimingEngine _engine = new TimingEngine();
        /// <summary>
        /// The demo engine gets the same settings object, so changes reach both.
        /// </summary>
        public TimingSettings Settings { get { return _engine.Settings; } set { _engine.Settings = value; if (_demoEngine != null) _demoEngine.Settings = value; } }

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _lastViewAt = -1.0, _lastTickAt = -1e9;
        private volatile TimingView _view = new TimingView();
        private readonly object _lock = new object();
        public string LastError = "";
        public volatile string LicenceBadge = "";
        public volatile string LicenceLock;
        public long Ticks;

        // demo
        private TimingEngine _demoEngine;
        private DemoSource _demo;
        private Timer _demoTimer;
        private double _demoLast;
        public bool DemoRunning { get { return _demo != null; } }

        private double Now { get { return _clock.Elapsed.TotalSeconds; } }

        public TimingView View
        {
            get
            {
                var v = _view;
                // Only a connected live view can go stale; the demo view is exempt.
                if (!DemoRunning && v.Connected && (Now - _lastTickAt) > StaleAfterS) return new TimingView();
                return v;
            }
        }

        public void Tick(TickInput t)
        {
            // While the demo runs, live ticks are dropped and the live tracker does not advance.
            if (t == null || DemoRunning) return;
            lock (_lock)
            {
                Ticks++;
                _engine.Feed(t);
                double now = Now; _lastTickAt = now;
                // Every tick is fed so that no crossing is missed; only view building is
                // throttled.
                if (now - _lastViewAt >= ViewIntervalS) { _lastViewAt = now; _view = _engine.BuildView(t); }
            }
        }

        /// <summary>Build a view synchronously (settings changed mid-tick, demo frames).</summary>
        public TimingView BuildNow(TickInput t)
        {
            // Ignores the throttle and replaces the cached view at once.
            lock (_lock) { _view = _engine.BuildView(t); return _view; }
        }

        /// <summary>Engine handle for settings sync (mode/classes) performed under the hub lock.</summary>
        public TimingEngine Engine { get { return _engine; } }

        public void SetDemo(bool on)
        {
            lock (_lock)
            {
                if (on && _demo == null)
                {
                    _demo = new DemoSource(7, 12);
                    _demoEngine = new TimingEngine { Settings = _engine.Settings };
                    // Warm up: feed 4 min so gaps and sectors populate before the first frame.
                    for (int i = 0; i < 4800; i++) _demoEngine.Feed(_demo.Step(0.05));
                    _demoLast = Now;
                    // The timer fires at once and then every 50 ms on a thread-pool thread, which
                    // is why DemoStep takes the lock.
                    _demoTimer = new Timer(_ => DemoStep(), null, 0, 50);
                }
                else if (!on && _demo != null)
                {
                    // Publishes a blank view until the next live build.
                    _demoTimer?.Dispose(); _demoTimer = null; _demo = null; _demoEngine = null; _view = new TimingView();
                }
            }
        }

        private void DemoStep()
        {
            try
            {
                lock (_lock)
                {
                    // A callback already queued when the demo was switched off finds _demo null
                    // and exits.
                    if (_demo == null) return;
                    // Steps use the real elapsed time, so late timer callbacks do not slow the
                    // demo.
                    double now = Now, dt = now - _demoLast; _demoLast = now;
                    var s = _demo.Step(dt);
                    _demoEngine.Feed(s);
                    if (now - _lastViewAt >= ViewIntervalS)
                    {
                        _lastViewAt = now;
                        var v = _demoEngine.BuildView(s); v.Demo = true;
                        _view = v;
                    }
                }
            }
            catch (Exception ex) { LastError = "demo: " + ex.Message; }
        }

        /// <summary>
        /// Disposing only stops the demo; the live engine needs no cleanup.
        /// </summary>
        public void Dispose() { SetDemo(false); }
    }
}
