/*
 * Turns a stream of per-car lap-distance fractions and session timestamps into sector and lap
 * times. Update passes every car to UpdateCar, which filters out implausible samples and asks
 * FindCrossings which boundaries were passed since the previous sample. OnBoundary then closes the
 * finished sector and, at boundary 0, the lap. Per-car state in Cars lasts between calls until
 * SetSectors, Reset or a backward jump in session time clears it. The static helpers hold no state
 * and are reused by the view code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanreTia.SimHubTiming.Core
{
    /// <summary>
    /// Detects sector boundary crossings from lap-distance %.
    /// Feed one snapshot at a time with the session clock.
    /// </summary>
    public class SectorTracker
    {
        /// <summary>
        /// Limits that UpdateCar uses to reject samples: forward speed above one lap per 15 s, a
        /// sample gap over 2 s, and the largest backward drift tolerated without a reset.
        /// </summary>
        public const double MinPlausibleLapS = 15.0;
        public const double MaxSampleGapS = 2.0;
        public const double MaxBackwardPct = 0.05;

        /// <summary>
        /// Stays sorted ascending with 0.0 first, because it is only ever set through Normalise;
        /// SectorIndexFor and the modular maths in OnBoundary rely on that.
        /// </summary>
        public List<double> Boundaries { get; private set; } = new List<double> { 0.0 };

        private double? _lastSessionTime;
        public readonly Dictionary<int, CarTiming> Cars = new Dictionary<int, CarTiming>();

        public SectorTracker(IEnumerable<double> starts) { SetSectors(starts); }

        public int NumSectors { get { return Boundaries.Count; } }

        /// <summary>Deduplicated, sorted, clamped boundaries; 0.0 always first.</summary>
        public static List<double> Normalise(IEnumerable<double> starts)
        {
            // SortedSet sorts and drops duplicates, and rounding to 6 places first merges
            // near-equal inputs; e.g. {0.5, 0.3333333333, 1.0, -0.1} gives [0.0, 0.333333, 0.5].
            var set = new SortedSet<double>();
            if (starts != null)
                foreach (var s in starts)
                    if (!double.IsNaN(s) && s >= 0.0 && s < 1.0)
                        set.Add(Math.Round(s, 6));
            var b = set.ToList();
            // An empty or null input yields [0.0], which is a single sector covering the whole
            // lap.
            if (b.Count == 0 || b[0] != 0.0) b.Insert(0, 0.0);
            return b;
        }

        /// <summary>Index of the sector a distance-% falls in.</summary>
        public static int SectorIndexFor(double pct, IList<double> bounds)
        {
            int idx = 0;
            // Picks the last boundary not above pct, so bounds must be ascending; e.g. bounds [0,
            // 0.33, 0.66] and pct 0.5 give 1.
            for (int i = 0; i < bounds.Count; i++) if (pct >= bounds[i]) idx = i;
            return idx;
        }

        /// <summary>
        /// Sector the player's car is currently INSIDE, or null when there's nothing
        /// sensible to show (no telemetry, replay, pit road, off track).
        /// </summary>
        public static int? PlayerCurrentSector(double? lapPct, IList<double> bounds,
                                               bool onPitRoad, bool? onTrack, bool isReplay,
                                               bool hasTelemetry)
        {
            // A null onTrack counts as on track; only an explicit false hides the sector.
            bool live = hasTelemetry && !isReplay && !onPitRoad && onTrack != false;
            if (!live || lapPct == null) return null;
            double pct = lapPct.Value;
            if (double.IsNaN(pct) || pct < 0.0 || pct > 1.0) return null;
            // Exactly 1.0 is the start/finish line, so it is folded to 0.0 and falls in the first
            // sector.
            if (pct >= 1.0) pct = 0.0;
            var bds = Normalise(bounds);
            return SectorIndexFor(pct, bds);
        }

        /// <summary>(boundaryIndex, timeCrossed) for each boundary in (prevPct, curPct].</summary>
        public static List<KeyValuePair<int, double>> FindCrossings(
            double prevPct, double curPct, double prevT, double curT, IList<double> bounds)
        {
            var res = new List<Tuple<double, int, double>>();
            // span is the forward distance travelled, wrapping past the line; zero movement yields
            // no crossings.
            double span = curPct - prevPct;
            if (span < 0) span += 1.0;
            if (span <= 0) return new List<KeyValuePair<int, double>>();
            double dt = curT - prevT;
            // Each boundary is tested at its own position and one lap later so line crossings are
            // caught. With bounds [0, 0.5], prev 0.95 at t=100 and cur 0.05 at t=101, span is 0.1
            // and only 1.0 lies in (0.95, 1.05], timed at 100 + 0.05/0.1 × 1 = 100.5.
            foreach (double offset in new[] { 0.0, 1.0 })
                for (int i = 0; i < bounds.Count; i++)
                {
                    double b = bounds[i] + offset;
                    if (prevPct < b && b <= prevPct + span)
                        res.Add(Tuple.Create(b, i, prevT + (b - prevPct) / span * dt));
                }
            // Sorting by unwrapped position returns the crossings in the order they were passed
            // when one step covers several boundaries.
            return res.OrderBy(r => r.Item1).Select(r => new KeyValuePair<int, double>(r.Item2, r.Item3)).ToList();
        }

        public void SetSectors(IEnumerable<double> starts)
        {
            Boundaries = Normalise(starts);
            // Car state holds indices into the old boundary list, so it is cleared along with it.
            Reset();
        }

        public void Reset()
        {
            Cars.Clear();
            _lastSessionTime = null;
        }

        public CarTiming Car(int idx)
        {
            CarTiming c;
            if (!Cars.TryGetValue(idx, out c)) { c = new CarTiming { CarIdx = idx }; Cars[idx] = c; }
            return c;
        }

        /// <summary>
        /// One snapshot. lapPcts / onPitRoad are indexed by carIdx. A timestamp that
        /// jumps BACKWARDS means a replay rewind / session restart; reset and resync.
        /// </summary>
        public void Update(double sessionTime, double[] lapPcts, bool[] onPitRoad)
        {
            // Half a second of backward slack tolerates clock jitter; a larger rewind clears every
            // car.
            if (_lastSessionTime != null && sessionTime < _lastSessionTime.Value - 0.5) Reset();
            _lastSessionTime = sessionTime;
            for (int i = 0; i < lapPcts.Length; i++)
            {
                bool pit = onPitRoad != null && i < onPitRoad.Length && onPitRoad[i];
                UpdateCar(i, sessionTime, lapPcts[i], pit);
            }
        }

        public void UpdateCar(int idx, double t, double pct, bool onPit)
        {
            if (pct < 0.0 || pct > 1.0 || double.IsNaN(pct))
            {
                CarTiming tracked;
                // An out-of-range fraction only affects a car that is already tracked and never
                // creates one.
                if (Cars.TryGetValue(idx, out tracked)) tracked.ForgetPosition();
                return;
            }
            var c = Car(idx);
            if (pct >= 1.0) pct = 0.0;
            // The first valid sample only seeds position, sector and pit flags, so crossings are
            // counted from the next sample onward.
            if (c.PrevPct == null || c.PrevTime == null)
            {
                c.PrevPct = pct; c.PrevTime = t;
                c.CurrentSector = SectorIndexFor(pct, Boundaries);
                c.SectorPit = onPit; c.LapPit = onPit;
                return;
            }
            double dt = t - c.PrevTime.Value;
            if (dt <= 0) return;                            // duplicate snapshot
            // A gap over MaxSampleGapS invalidates the car's timing and reseeds it from this
            // sample instead of interpolating across the gap.
            if (dt > MaxSampleGapS) { c.Invalidate(); c.PrevPct = pct; c.PrevTime = t; c.CurrentSector = SectorIndexFor(pct, Boundaries); return; }

            double step = pct - c.PrevPct.Value;
            // Only the time is refreshed, so the car must pass the higher PrevPct again before any
            // progress counts.
            if (step < 0 && -step <= MaxBackwardPct) { c.PrevTime = t; return; }   // rewinding car
            double impliedFwd = step >= 0 ? step : step + 1.0;
            // A backward step between 0.05 and 0.5 of a lap counts as a jump, and so does forward
            // progress faster than one lap per 15 s. For example, 0.1 of a lap in 1 s is 0.1
            // lap/s, above 1/15 ≈ 0.067, so it is rejected. A wrap from 0.98 to 0.02 counts as
            // 0.04 forward.
            if (step < 0 && -step < 0.5 || impliedFwd / dt > 1.0 / MinPlausibleLapS)   // teleport
            { c.Invalidate(); c.PrevPct = pct; c.PrevTime = t; c.CurrentSector = SectorIndexFor(pct, Boundaries); return; }

            // The pit flags are set before the crossings are processed, so a sector or lap that
            // touched pit road is marked; OnBoundary restarts them from the current sample.
            if (onPit) { c.SectorPit = true; c.LapPit = true; }
            foreach (var x in FindCrossings(c.PrevPct.Value, pct, c.PrevTime.Value, t, Boundaries))
                OnBoundary(c, x.Key, x.Value, onPit);
            c.PrevPct = pct; c.PrevTime = t;
        }

        private void OnBoundary(CarTiming c, int bIdx, double tc, bool onPit)
        {
            int n = NumSectors;
            // This is the sector that boundary bIdx closes, wrapping so boundary 0 closes the last
            // one; with 3 sectors, bIdx 0 gives 2.
            int prevSector = ((bIdx - 1) % n + n) % n;

            // A sector is timed only when a start time exists and the car was last placed in
            // exactly that sector.
            if (c.SectorStart != null && c.CurrentSector == prevSector)
            {
                double st = tc - c.SectorStart.Value;
                if (st > 0)
                {
                    c.LastSectors[prevSector] = new SectorResult { Time = st, Lap = c.LapsCompleted, Pit = c.SectorPit };
                    if (!c.SectorPit)
                    {
                        double b;
                        if (!c.BestSectors.TryGetValue(prevSector, out b) || st < b) c.BestSectors[prevSector] = st;
                    }
                    c.LapValidSectors++;
                }
            }
            if (bIdx == 0)
            {
                // A lap time is kept only if every sector of the lap was timed; LapsCompleted
                // rises either way.
                if (c.LapStart != null && c.LapValidSectors >= n)
                {
                    double lapT = tc - c.LapStart.Value;
                    c.LastLap = lapT; c.LastLapPit = c.LapPit;
                    if (!c.LapPit && (c.BestLap == null || lapT < c.BestLap.Value)) c.BestLap = lapT;
                }
                c.LapsCompleted++;
                c.LapStart = tc; c.LapPit = onPit; c.LapValidSectors = 0;
            }
            c.SectorStart = tc; c.CurrentSector = bIdx; c.SectorPit = onPit;
        }
    }
}
