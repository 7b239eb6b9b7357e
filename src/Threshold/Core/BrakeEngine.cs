/*
 * Records a lap as fixed bins of brake, throttle, speed and elapsed time, detects braking zones
 * with a three-state machine, and compares each finished zone with the nearest zone of the
 * reference lap, `Best`. `Feed` is the entry point for every sample. It skips bad timing, splits a
 * start/finish crossing at an interpolated instant so `CompleteLap` can close one lap and open the
 * next, fills bins, steps the zone machine and rebuilds `View` at most every 0.1 s. `SetReference`
 * installs a stored best, and `CompleteLap` can replace it later. `CoachView` is the snapshot the
 * panel reads.
 */
using System;
using System.Collections.Generic;

namespace LanreTia.Threshold.Core
{
    /// Records the braking zones of every lap and judges each one against the same
    /// zone of the reference lap.
    public class BrakeEngine
    {
        /// <summary>
        /// Column count of every trace array; `CoachView` sizes its arrays from it.
        /// </summary>
        public const int TraceN = 48;
        /// <summary>
        /// Caps the rows of the zone table in `RefreshView`.
        /// </summary>
        public const int MaxZones = 12;

        /// <summary>
        /// Thresholds are read on every sample, so a changed setting applies from the next one.
        /// </summary>
        public CoachSettings Settings = new CoachSettings();
        /// <summary>
        /// Values of 100 or less make `Len` fall back to 4000 m.
        /// </summary>
        public double TrackLengthM;
        /// <summary>
        /// Raised by `CompleteLap` for a faster valid lap, and by `Finalise` when a late zone joins
        /// the best lap.
        /// </summary>
        public System.Action<LapRecord> OnNewBest;
        /// Whether laps are judged against a prepared reference.
        public bool UseReference = true;

        /// <summary>
        /// `Idle` waits for the brake to rise through `BrakeOnPct`. `Braking` accumulates peak and
        /// time over thresholds. `Recovering` starts once the brake has stayed below `BrakeOffPct`
        /// for the hold time, and pressing again returns to the same zone.
        /// </summary>
        enum ZState { Idle, Braking, Recovering }

        /// <summary>
        /// Lap being recorded, with its zones; both are replaced, not cleared, at each line
        /// crossing, so the finished lap keeps its own lists.
        /// </summary>
        private LapRecord _cur = new LapRecord();
        private List<ZoneStats> _curZones = new List<ZoneStats>();
        /// <summary>
        /// False until the first line crossing, so the partial lap after joining records nothing.
        /// </summary>
        private bool _curStarted;
        /// <summary>
        /// Marks the lap invalid: set by time gaps, position jumps and pit samples.
        /// </summary>
        private bool _curDirty;
        private double _curStartT;

        public LapRecord Last;
        public LapRecord Best;
        public LapRecord SessionBest;
        public int LapsCompleted;
        public int ValidLaps;
        public double LastLapTimeS;

        /// Most recently completed zone, for the short recap after release.
        public ZoneStats LastZone;
        /// <summary>
        /// Negative infinity keeps `BuildTrace` from showing a recap before any zone has finished.
        /// </summary>
        public double LastZoneT = double.NegativeInfinity;
        /// <summary>
        /// Tells `BuildTrace` to draw the recap from `Last`; set true at every line crossing
        /// because the last zone then belongs to the closed lap.
        /// </summary>
        private bool _lastZoneInPrevLap;

        // zone in progress
        private ZState _zs = ZState.Idle;
        private ZoneStats _z;
        private double _zStartT;
        /// <summary>
        /// Seconds the brake has stayed continuously below `BrakeOffPct`.
        /// </summary>
        private double _offTimer;
        /// <summary>
        /// Last time the brake was within 90% of the peak; release timing starts here.
        /// </summary>
        private double _lastHighT;
        private double _endBrakeT;
        private double _recStartT;
        /// <summary>
        /// Interpolated moment the brake fell through `BrakeOnPct` after leaving the high region;
        /// null while still high.
        /// </summary>
        private double? _relEndT;

        private Sample _prev;
        private bool _hasPrev;
        /// <summary>
        /// Throttles `RefreshView` to about 10 Hz of sample time.
        /// </summary>
        private double _lastViewT = double.NegativeInfinity;

        public double Now;
        public Sample Current;
        private double Len => TrackLengthM > 100 ? TrackLengthM : 4000;
        /// <summary>
        /// Clamps, so `pct` 1 lands in the last bin and negatives in bin 0.
        /// </summary>
        private static int Bin(double pct) { int i = (int)(pct * LapRecord.Bins); return i < 0 ? 0 : i > LapRecord.Bins - 1 ? LapRecord.Bins - 1 : i; }
        private static double Lerp(double a, double b, double f) { return a + (b - a) * f; }
        /// <summary>
        /// Signed shortest difference on the unit lap: `Circ(0.02, 0.98)` is 0.04 and `Circ(0.98,
        /// 0.02)` is -0.04.
        /// </summary>
        private static double Circ(double a, double b) { double d = a - b; if (d > 0.5) d -= 1; if (d < -0.5) d += 1; return d; }

        public CoachView View = new CoachView();

        /// <summary>
        /// Numbering the zones first lets `Find` and `Label` match rows to reference positions.
        /// </summary>
        public void SetReference(LapRecord best)
        {
            Best = best;
            Index(best);
        }
        private static void Index(LapRecord l)
        {
            if (l?.Zones == null) return;
            for (int i = 0; i < l.Zones.Count; i++) l.Zones[i].RefIndex = i;
        }

        /// <summary>
        /// Keeps `Best` and `TrackLengthM`, so a loaded reference survives a session reset.
        /// </summary>
        public void ResetSession()
        {
            _cur = new LapRecord();
            _curStarted = false;
            _curZones.Clear();
            _zs = ZState.Idle;
            _hasPrev = false;
            Last = null;
            SessionBest = null;
            LastZone = null;
            _lastViewT = double.NegativeInfinity;
            LapsCompleted = 0;
            ValidLaps = 0;
        }

        public void Feed(Sample s)
        {
            Now = s.T;
            Current = s;
            // The first sample only primes `_prev`; there is no interval yet.
            if (!_hasPrev) { _prev = s; _hasPrev = true; return; }
            double dt = s.T - _prev.T;
            // Repeated or backward timestamps are dropped without moving `_prev`.
            if (dt <= 0) return;
            // A gap over one second invalidates the lap and drops any zone in progress unfinished,
            // since only `Recovering` can finalise.
            if (dt > 1.0)
            {
                _curDirty = true;
                _zs = ZState.Idle;
                _prev = s;
                return;
            }
            // A jump from the top of the lap to its start counts as a line crossing rather than a
            // teleport.
            bool wrapped = _prev.Pct > 0.85 && s.Pct < 0.15;
            if (wrapped)
            {
                // Time fraction at which `Pct` reaches 1: `prev` at 0.98 and `s` at 0.02 give
                // 0.02/0.04 = 0.5, halfway between the two samples.
                double frac = (1.0 - _prev.Pct) / ((1.0 - _prev.Pct) + s.Pct);
                double tc = Lerp(_prev.T, s.T, frac);
                Sample cross = new Sample
                {
                    T = tc,
                    Pct = 1,
                    Brake = Lerp(_prev.Brake, s.Brake, frac),
                    Throttle = Lerp(_prev.Throttle, s.Throttle, frac),
                    SpeedKmh = Lerp(_prev.SpeedKmh, s.SpeedKmh, frac),
                };
                // Finishes the old lap up to `Pct` 1, then closes it, then starts the new lap from
                // `Pct` 0, so no bin spans two laps.
                Fill(_prev, cross);
                CompleteLap(tc);
                Sample wrap0 = cross;
                wrap0.Pct = 0;
                Fill(wrap0, s);
            }
            else if (s.Pct < _prev.Pct - 0.02 || s.Pct - _prev.Pct > 0.05)
            {
                _curDirty = true;
                _zs = ZState.Idle;
            }
            else Fill(_prev, s);

            if (s.InPit) _curDirty = true;
            // `wrapped` lets a zone starting across the line take `s.Pct` instead of interpolating
            // across 1→0.
            StepZone(_prev, s, dt, wrapped);
            _prev = s;

            if (s.T - _lastViewT >= 0.1)
            {
                _lastViewT = s.T;
                RefreshView();
            }
        }

        /// <summary>
        /// Writes each bin whose start boundary lies in (`a.Pct`, `b.Pct`], with values
        /// interpolated at that boundary and time relative to lap start.
        /// </summary>
        private void Fill(Sample a, Sample b)
        {
            if (!_curStarted) return;
            int ia = Bin(a.Pct), ib = Bin(b.Pct);
            double dpct = b.Pct - a.Pct;
            for (int i = ia + 1; i <= ib; i++)
            {
                // Zero progress would divide by zero, so `f` falls back to 1.
                double f = dpct > 1e-9 ? (((double)i / LapRecord.Bins) - a.Pct) / dpct : 1;
                if (f < 0) f = 0; if (f > 1) f = 1;
                Set(i, Lerp(a.Brake, b.Brake, f), Lerp(a.Throttle, b.Throttle, f),
                    Lerp(a.SpeedKmh, b.SpeedKmh, f), Lerp(a.T, b.T, f) - _curStartT);
            }
            // When both samples fall in one bin no boundary is crossed, so only a higher brake
            // value is kept, preserving short peaks.
            if (ib == ia && _cur.Filled[ib] && b.Brake > _cur.Brake[ib]) _cur.Brake[ib] = (float)b.Brake;
        }
        private void Set(int i, double br, double th, double sp, double t)
        { _cur.Brake[i] = (float)br; _cur.Throttle[i] = (float)th; _cur.Speed[i] = (float)sp; _cur.Time[i] = (float)t; _cur.Filled[i] = true; }

        private void CompleteLap(double tc)
        {
            if (_curStarted)
            {
                _cur.LapTimeS = tc - _curStartT;
                _cur.Zones = _curZones;
                // A lap counts only if nothing made it dirty and `Coverage()` reports at least
                // 950.
                _cur.Valid = !_curDirty && _cur.Coverage() >= 950;
                Last = _cur;
                LapsCompleted++;
                LastLapTimeS = _cur.LapTimeS;
                if (_cur.Valid)
                {
                    ValidLaps++;
                    if (SessionBest == null || _cur.LapTimeS < SessionBest.LapTimeS) SessionBest = _cur;
                    // `Best` may be a stored lap, so a session lap replaces it only when faster.
                    if (Best == null || _cur.LapTimeS < Best.LapTimeS)
                    {
                        Best = _cur;
                        Index(_cur);
                        OnNewBest?.Invoke(_cur);
                    }
                }
            }
            _cur = new LapRecord();
            _curZones = new List<ZoneStats>();
            // Runs even when nothing was recorded, so the first crossing starts the first full
            // lap.
            _curStarted = true;
            _curDirty = false;
            _curStartT = tc;
            _lastZoneInPrevLap = true;
        }

        // ----- zone state machine -----
        private void StepZone(Sample p, Sample s, double dt, bool wrapped)
        {
            double thr = Settings.BrakeOnPct;
            switch (_zs)
            {
                case ZState.Idle:
                    if (p.Brake < thr && s.Brake >= thr)
                    {
                        // Interpolated crossing: `thr` 10, `p` 4 and `s` 16 give `f` 0.5, so start
                        // point, entry speed and start time sit halfway.
                        double f = (thr - p.Brake) / (s.Brake - p.Brake);
                        double pct = wrapped ? s.Pct : Lerp(p.Pct, s.Pct, f);
                        _z = new ZoneStats
                        {
                            StartPct = pct,
                            EntryKmh = Lerp(p.SpeedKmh, s.SpeedKmh, f),
                            PeakPct = s.Brake,
                            MinKmh = s.SpeedKmh,
                        };
                        _zStartT = Lerp(p.T, s.T, f);
                        _lastHighT = s.T;
                        _relEndT = null;
                        _offTimer = 0;
                        _z.PeakAtS = s.T - _zStartT;
                        _zs = ZState.Braking;
                        // Counts the part of this first interval already above the thresholds.
                        AddAbove(p, s, dt);
                    }
                    break;
                case ZState.Braking:
                    if (s.Brake > _z.PeakPct) { _z.PeakPct = s.Brake; _z.PeakAtS = s.T - _zStartT; }
                    AddAbove(p, s, dt);
                    if (s.SpeedKmh < _z.MinKmh) _z.MinKmh = s.SpeedKmh;
                    // Returning within 90% of peak cancels any release crossing seen so far, so
                    // `ReleaseS` measures only the final release.
                    if (s.Brake >= _z.PeakPct * 0.9) { _lastHighT = s.T; _relEndT = null; }
                    else if (_relEndT == null && p.Brake >= thr && s.Brake < thr)
                        _relEndT = Lerp(p.T, s.T, (p.Brake - thr) / (p.Brake - s.Brake));
                    if (s.Brake < Settings.BrakeOffPct) _offTimer += dt; else _offTimer = 0;
                    if (_offTimer >= Settings.BrakeOffHoldS)
                    {
                        // Backs off the accumulated hold time to the first sample below
                        // `BrakeOffPct`.
                        _endBrakeT = s.T - _offTimer;  // first sample below OffPct
                        _recStartT = s.T;
                        _zs = ZState.Recovering;
                    }
                    break;
                case ZState.Recovering:
                    if (s.SpeedKmh < _z.MinKmh) _z.MinKmh = s.SpeedKmh;
                    // Re-pressing resumes the same zone; `_endBrakeT` is overwritten at the next
                    // release.
                    if (s.Brake >= thr) { _zs = ZState.Braking; _offTimer = 0; break; }
                    // Ends on throttle of at least 30 after 0.1 s, speed 3 km/h above the minimum,
                    // or 4 s of recovery, whichever comes first.
                    if ((s.Throttle >= 30 && s.T - _recStartT > 0.1) || s.SpeedKmh > _z.MinKmh + 3 || s.T - _recStartT > 4)
                    {
                        _z.EndPct = s.Pct;
                        _z.DurationS = _endBrakeT - _zStartT;
                        // Without a recorded release crossing, release is measured to
                        // `_endBrakeT`; it is never negative.
                        _z.ReleaseS = Math.Max(0, (_relEndT ?? _endBrakeT) - _lastHighT);
                        _zs = ZState.Idle;
                        // Light or short zones are dropped without touching `LastZone`.
                        if (_z.PeakPct >= Settings.MinPeakPct && _z.DurationS >= Settings.MinZoneS) Finalise(_z, s.T);
                    }
                    break;
            }
        }
        private void AddAbove(Sample p, Sample s, double dt)
        {
            _z.TimeOver90 += Portion(p.Brake, s.Brake, 90.0) * dt;
            // Uses the configurable `OverPeakPct`, not a fixed 95.
            _z.TimeOver95 += Portion(p.Brake, s.Brake, Settings.OverPeakPct) * dt;
        }
        /// Fraction of one interval spent at or above a threshold, crossings
        /// interpolated linearly.
        private static double Portion(double a, double b, double th)
        {
            bool ia = a >= th, ib = b >= th;
            if (ia && ib) return 1;
            if (!ia && !ib) return 0;
            // `a` 80, `b` 100 at 90 gives `f` 0.5, so half the interval counts; falling from 100
            // to 80 also gives 0.5.
            double f = (th - a) / (b - a);
            return ia ? f : 1 - f;
        }

        private void Finalise(ZoneStats z, double t)
        {
            // A zone begun before the line crossing belongs to the closed lap and is appended
            // there; with no closed lap it is dropped.
            bool inPrev = _zStartT < _curStartT;
            if (inPrev && (Last == null || Last.Zones == null)) return;
            var list = inPrev ? Last.Zones : _curZones;
            z.Order = list.Count;
            Compare(z, inPrev ? Last : _cur);
            list.Add(z);
            LastZone = z;
            LastZoneT = t;
            _lastZoneInPrevLap = inPrev;

            // A zone closing on the lap that is the best lap becomes part of the
            // reference: its deltas are cleared and the best lap is reported again.
            if (inPrev && Last == Best && Last.Valid)
            {
                // Matching its list position keeps it consistent with how `Index` numbers the
                // reference zones.
                z.RefIndex = list.Count - 1;
                z.PointDeltaM = null;
                z.PeakDelta = null;
                z.ReleaseDeltaS = null;
                z.MinKmhDelta = null;
                z.TimeDeltaS = null;
                Judge(z);
                OnNewBest?.Invoke(Last);
            }
        }

        // ----- comparison -----
        /// The reference zone a zone corresponds to.
        public ZoneStats MatchRef(double startPct)
        {
            if (Best == null || !UseReference) return null;
            // The match window as a lap fraction: 60 m on a 4000 m track gives 0.015.
            double wPct = Settings.MatchWindowM / Len;
            double bestD = double.MaxValue;
            ZoneStats mt = null;
            for (int i = 0; i < Best.Zones.Count; i++)
            {
                double d = Math.Abs(Circ(startPct, Best.Zones[i].StartPct));
                // Nearest start within the window wins; ties keep the earlier zone. `RefIndex` is
                // written onto the reference zone as it is found.
                if (d < wPct && d < bestD) { bestD = d; mt = Best.Zones[i]; mt.RefIndex = i; }
            }
            return mt;
        }

        private void Compare(ZoneStats z, LapRecord lap)
        {
            ZoneStats mt = MatchRef(z.StartPct);
            if (mt != null)
            {
                z.RefIndex = mt.RefIndex;
                // Positive means this zone began later than the reference, in metres.
                z.PointDeltaM = Circ(z.StartPct, mt.StartPct) * Len;
                z.PeakDelta = z.PeakPct - mt.PeakPct;
                z.ReleaseDeltaS = z.ReleaseS - mt.ReleaseS;
                z.MinKmhDelta = z.MinKmh - mt.MinKmh;

                // A time delta is only meaningful measured from a common starting
                // point, so start a little earlier than whichever zone began first.
                double d0 = Math.Min(z.StartPct, mt.StartPct) - 30.0 / Len;
                // `d0` sits 30 m before the earlier start; the delta needs both bins filled on
                // both laps, a window not crossing the line, and a lap other than `Best`.
                int b0 = Bin(d0), be = Bin(z.EndPct);
                if (d0 > 0 && be > b0 && lap.Filled[b0] && lap.Filled[be]
                    && Best.Filled[b0] && Best.Filled[be] && !object.ReferenceEquals(lap, Best))
                    z.TimeDeltaS = (lap.Time[be] - lap.Time[b0]) - (Best.Time[be] - Best.Time[b0]);
            }
            Judge(z);
        }

        /// Verdict against the same zone of the reference lap.
        public void Judge(ZoneStats z)
        {
            // Checks run in order and the first match wins, so over-peak outranks everything.
            if (z.TimeOver95 >= Settings.OverPeakWarnS) { z.Verdict = "OVER-PEAK"; z.VerdictColor = Colors.Red; return; }
            if (z.PeakPct < Settings.SoftPeakPct && z.EntryKmh >= Settings.SoftPeakMinEntryKmh)
            { z.Verdict = "SOFT PEAK"; z.VerdictColor = Colors.Amber; return; }
            if (z.PointDeltaM != null && z.MinKmhDelta != null)
            {
                // Early means braking more than the tolerance before the reference and carrying
                // over 2 km/h less minimum speed; overshoot needs later braking and over 3 km/h
                // less.
                if (z.PointDeltaM < -Settings.PointToleranceM && z.MinKmhDelta < -2)
                { z.Verdict = "EARLY BRAKE"; z.VerdictColor = Colors.Amber; return; }
                if (z.PointDeltaM > Settings.PointToleranceM && z.MinKmhDelta < -3)
                { z.Verdict = "OVERSHOT"; z.VerdictColor = Colors.Red; return; }
            }
            // Last on the list so a costly point error still outranks a quick release.
            if (z.ReleaseS < Settings.SnapReleaseS && z.PeakPct >= 80) { z.Verdict = "SNAP RELEASE"; z.VerdictColor = Colors.Amber; return; }
            z.Verdict = "CLEAN"; z.VerdictColor = Colors.Green;
        }

        /// <summary>
        /// One-based reference number when matched, else position in its lap: `RefIndex` 2 gives
        /// "Z3".
        /// </summary>
        public string Label(ZoneStats z) => z != null ? "Z" + ((z.RefIndex >= 0 ? z.RefIndex : z.Order) + 1) : "";

        public void RefreshView()
        {
            // A fresh object is filled and then swapped in, so readers never see a half-built
            // view.
            var v = new CoachView();
            v.Active = _zs != ZState.Idle;
            v.HasBest = Best != null && UseReference;
            v.BestLapS = v.HasBest ? Best.LapTimeS : 0;
            v.LastLapS = LastLapTimeS;
            v.LapsCompleted = LapsCompleted;
            v.ValidLaps = ValidLaps;
            v.LiveBrake = Current.Brake;
            v.LastZone = LastZone;
            if (LastZone != null) v.LastLabel = Label(LastZone);
            if (v.Active && _z != null)
            {
                v.ActivePeak = _z.PeakPct;
                var m = MatchRef(_z.StartPct);
                // Unmatched active zones are numbered as the next zone of the current lap.
                v.ActiveLabel = m != null ? "Z" + (m.RefIndex + 1) : "Z" + (_curZones.Count + 1);
            }

            // One row per reference zone, otherwise the zones of the current or last lap.
            var rows = new List<ZoneStats>();
            if (v.HasBest)
            {
                for (int i = 0; i < Best.Zones.Count && rows.Count < MaxZones; i++)
                {
                    // Prefers the current lap's zone for each reference position, then the last
                    // lap's, then a placeholder with `PeakPct` -1.
                    ZoneStats z = Find(_curZones, i) ?? (Last != null ? Find(Last.Zones, i) : null);
                    rows.Add(z ?? new ZoneStats { RefIndex = i, Order = i, Verdict = "", PeakPct = -1 });
                }
            }
            else
            {
                // Without a reference, shows whichever of the current and last lap has more zones.
                var src = (Last != null && _curZones.Count < Last.Zones.Count) ? Last.Zones : _curZones;
                for (int i = 0; i < src.Count && rows.Count < MaxZones; i++) rows.Add(src[i]);
            }
            v.Rows = rows;

            BuildTrace(v);
            View = v;
        }

        private static ZoneStats Find(List<ZoneStats> l, int refIdx)
        {
            // Searches backwards so the latest zone with that reference index wins.
            for (int i = l.Count - 1; i >= 0; i--) if (l[i].RefIndex == refIdx) return l[i];
            return null;
        }

        /// The trace window: TraceN bins from 25 m before the zone to 40 m past its
        /// end, kept between 150 and 700 m long.
        private void BuildTrace(CoachView v)
        {
            LapRecord shownLap = _cur;
            ZoneStats setFor = null;
            ZoneStats matched = null;
            // Priority: the active zone, then a zone finished under 4 s ago, then the next
            // reference zone ahead, else an empty trace.
            if (_zs != ZState.Idle && _z != null) setFor = _z;
            else if (LastZone != null && Now - LastZoneT < 4.0)
            {
                setFor = LastZone;
                if (_lastZoneInPrevLap) shownLap = Last ?? _cur;
            }
            double centre;
            if (setFor != null)
            {
                centre = setFor.StartPct;
                matched = MatchRef(setFor.StartPct);
                v.TraceLabel = v.Active && setFor == _z ? (v.ActiveLabel ?? "") : Label(setFor);
            }
            else if (v.HasBest && Best.Zones.Count > 0)
            {
                // Nothing active at this moment: show the next reference zone ahead.
                double p = Current.Pct;
                // Start distance 2 exceeds any distance ahead, which is under 1, so the first zone
                // always sets it.
                matched = Best.Zones[0]; double sd = 2;
                for (int i = 0; i < Best.Zones.Count; i++)
                {
                    // Distance ahead wraps past the line: a zone at 0.1 seen from 0.9 is 0.2
                    // ahead.
                    double d = Best.Zones[i].StartPct - p; if (d < 0) d++;
                    if (d < sd) { sd = d; matched = Best.Zones[i]; matched.RefIndex = i; }
                }
                centre = matched.StartPct;
                v.TraceLabel = "Z" + (matched.RefIndex + 1) + " next";
                // With no live lap, the live and throttle columns stay at -1.
                shownLap = null;
            }
            else { v.TraceLabel = ""; return; }

            if (matched != null) centre = Math.Min(centre, matched.StartPct);
            double trackM = Len;
            double start = centre - 25.0 / trackM;
            // Span runs from `start` to the matched end plus 40 m: start 0.5 and end 0.53 on 4000
            // m gives 120 + 40 = 160 m, inside the 150–700 clamp.
            double spanM = Circ(matched != null ? matched.EndPct : (setFor != null && setFor.EndPct > 0 ? setFor.EndPct : centre + 200.0 / trackM), start) * trackM + 40;
            if (spanM < 150) spanM = 150;
            if (spanM > 700) spanM = 700;
            double span = spanM / trackM;
            v.TraceSpanM = spanM;
            v.TraceHasBest = matched != null;
            for (int col = 0; col < TraceN; col++)
            {
                // Samples the centre of each column and wraps the position into [0, 1) before
                // binning.
                double pct = start + (col + 0.5) / TraceN * span;
                int bin = Bin(pct - Math.Floor(pct));
                v.TraceLive[col] = shownLap != null && shownLap.Filled[bin] ? shownLap.Brake[bin] : -1;
                v.TraceThr[col] = shownLap != null && shownLap.Filled[bin] ? shownLap.Throttle[bin] : -1;
                // The reference trace appears only when a reference zone was matched.
                v.TraceBest[col] = Best != null && matched != null && Best.Filled[bin] ? Best.Brake[bin] : -1;
            }
        }
    }

    /// What the panel reads, rebuilt at 10Hz. In the traces a negative value means
    /// no data recorded.
    public class CoachView
    {
        /// <summary>
        /// -1 marks an empty column.
        /// </summary>
        private static float[] Fill() { var a = new float[BrakeEngine.TraceN]; for (int i = 0; i < a.Length; i++) a[i] = -1; return a; }
        public bool Active;
        public bool HasBest;
        public double BestLapS;
        public double LastLapS;
        public int LapsCompleted;
        public int ValidLaps;
        public double LiveBrake;
        /// <summary>
        /// Set only while a zone is active; otherwise it stays 0.
        /// </summary>
        public double ActivePeak;
        public string ActiveLabel;
        public ZoneStats LastZone;
        public string LastLabel = "";
        public List<ZoneStats> Rows = new List<ZoneStats>();
        public string TraceLabel = "";
        public double TraceSpanM;
        public bool TraceHasBest;
        /// <summary>
        /// Each view gets its own arrays of -1, so an unfilled trace draws nothing.
        /// </summary>
        public float[] TraceLive = Fill();
        public float[] TraceBest = Fill();
        public float[] TraceThr = Fill();

    }
}
