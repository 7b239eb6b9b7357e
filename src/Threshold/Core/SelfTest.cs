using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanreTia.Threshold.Core
{
    /// <summary>Simulates how a car position looks after travelling over a network: packets sent at a fixed
    /// rate, delayed, jittered and sometimes lost, then either predicted forward or interpolated.</summary>
    public class NetSim
    {
        struct Pk { public double SendT, ArriveT, S, V; }
        readonly List<Pk> _arrived = new List<Pk>(), _inFlight = new List<Pk>();
        readonly NetModel _m; readonly Random _r;
        double _nextSend, _truthT, _truthS, _truthV;
        Pk _newest; bool _have;
        double _offset, _offsetT;

        public NetSim(NetModel m, int seed) { _m = m; _r = new Random(seed); }
        /// <summary>
        /// Box-Muller. 1 - NextDouble keeps u1 in (0, 1], so Log never sees zero.
        /// </summary>
        double Gauss() { double u1 = 1 - _r.NextDouble(), u2 = _r.NextDouble(); return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2); }

        public void Truth(double t, double s, double v)
        {
            _truthT = t; _truthS = s; _truthV = v;
            if (_m.Direct) return;
            if (t >= _nextSend)
            {
                // The next send is timed from this step, not from the last schedule, and a lost
                // packet still uses up its slot.
                _nextSend = t + 1.0 / _m.RateHz;
                if (_r.NextDouble() >= _m.Loss)
                    _inFlight.Add(new Pk { SendT = t, S = s, V = v,
                        ArriveT = t + _m.LatencyS + _m.JitterS * (2 * _r.NextDouble() - 1) });
            }
        }

        /// <summary>The position shown at time t: either a direct local read,
        /// or the newest state that has arrived, extrapolated forward at its own speed.</summary>
        public double Shown(double t)
        {
            if (_m.Direct) return _truthS + (_m.NoiseM > 0 ? Gauss() * _m.NoiseM : 0);
            // Iterates backwards so RemoveAt does not skip the next element.
            for (int i = _inFlight.Count - 1; i >= 0; i--)
                if (_inFlight[i].ArriveT <= t)
                {
                    Pk p = _inFlight[i]; _inFlight.RemoveAt(i);
                    // Jitter can make packets arrive out of send order, so only a later SendT
                    // replaces the newest state; older ones still go into the buffer.
                    if (!_have || p.SendT > _newest.SendT)
                    {
                        if (_have && !_m.Interpolate)
                        {
                            // Catch up gradually rather than snapping, so the position does not jump.
                            double was = Predict(_newest, t) + CurrentOffset(t);
                            // The offset is the old shown position minus the new packet's
                            // prediction, so the shown value is unchanged at the moment of
                            // arrival; CurrentOffset then fades it out.
                            _offset = was - Predict(p, t); _offsetT = t;
                        }
                        _newest = p; _have = true;
                    }
                    _arrived.Add(p);
                }
            // NaN until the first packet has arrived.
            if (!_have) return double.NaN;
            double s;
            if (_m.Interpolate)
            {
                // Sorted by send time because arrival order can differ; only the 50 newest are
                // kept.
                _arrived.Sort((a, b) => a.SendT.CompareTo(b.SendT));
                while (_arrived.Count > 50) _arrived.RemoveAt(0);
                // The delay keeps the target inside the buffer. At 30 Hz with 60 ms latency, the
                // newest packet was sent at most about 93 ms ago, so a 100 ms delay is usually
                // bracketed by two packets.
                double target = t - _m.InterpDelayS;
                s = double.NaN;
                for (int i = _arrived.Count - 1; i > 0; i--)
                {
                    Pk a = _arrived[i - 1], b = _arrived[i];
                    if (a.SendT <= target && target <= b.SendT) { s = Hermite(a, b, target); break; }
                }
                // s stays NaN when the target is before the oldest packet or after the newest one.
                if (double.IsNaN(s))
                    // Buffer ran out: extrapolate the newest packet to the delayed time.
                    s = Predict(_newest, target);
            }
            else
            {
                s = Predict(_newest, t) + CurrentOffset(t);
            }
            return s + (_m.NoiseM > 0 ? Gauss() * _m.NoiseM : 0);
        }

        double CurrentOffset(double t)
        {
            // A non-positive BlendS snaps straight to the new packet and also avoids dividing by
            // zero.
            if (_m.BlendS <= 0) return 0;
            // Linear fade to zero over BlendS. For example, with BlendS 0.2 and a 1.5 m offset,
            // 0.1 s later 0.75 m of it remains.
            double f = 1 - (t - _offsetT) / _m.BlendS;
            return f <= 0 ? 0 : _offset * f;
        }

        static double Predict(Pk p, double t) { return p.S + p.V * (t - p.SendT); }

        /// <summary>Cubic Hermite over the two packets, with the speeds as the slopes.</summary>
        static double Hermite(Pk a, Pk b, double t)
        {
            double h = b.SendT - a.SendT;
            // Equal send times would divide by zero.
            if (h <= 0) return b.S;
            double u = (t - a.SendT) / h;
            double h00 = 2 * u * u * u - 3 * u * u + 1;
            double h10 = u * u * u - 2 * u * u + u;
            double h01 = -2 * u * u * u + 3 * u * u;
            double h11 = u * u * u - u * u;
            // Slopes are multiplied by h because V is per second while u runs from 0 to 1 across
            // the packet gap.
            return h00 * a.S + h10 * h * a.V + h01 * b.S + h11 * h * b.V;
        }

        public static List<NetModel> TestModels()
        {
            return new List<NetModel>
            {
                new NetModel { Name = "A local (AI/offline, no network)", Direct = true },
                new NetModel { Name = "B smoothed: 30 Hz, 60 ms, shown 100 ms late", RateHz = 30, LatencyS = 0.06, Interpolate = true, InterpDelayS = 0.1, NoiseM = 0.05 },
                new NetModel { Name = "C predicted: 20 Hz, 100 ms", RateHz = 20, LatencyS = 0.10, NoiseM = 0.05 },
                new NetModel { Name = "D predicted: 10 Hz, 200 ms, jitter, 5% loss", RateHz = 10, LatencyS = 0.20, JitterS = 0.03, Loss = 0.05, NoiseM = 0.2 },
                new NetModel { Name = "E poor: 5 Hz, 300 ms, 10% loss, 0.5 m noise", RateHz = 5, LatencyS = 0.30, JitterS = 0.05, Loss = 0.10, NoiseM = 0.5 },
            };
        }
    }

    /// <summary>Builds named properties over the hub.</summary>
    public static class PropertyTable
    {
        /// <summary>
        /// These fix how many row and trace properties are registered; the trace arrays are indexed
        /// up to TraceN - 1.
        /// </summary>
        const int MaxRows = 12, TraceN = 48;

        /// <summary>
        /// Negative deltas (faster) are green and positive ones red. Anything within ±0.005 is
        /// grey, since it would print as 0.00.
        /// </summary>
        static string DColor(double d) { return d <= -0.005 ? "#FF36D67E" : d >= 0.005 ? "#FFFF4D4D" : "#FF8A9099"; }
        static string F(double v, string fmt) { return v.ToString(fmt, IC); }
        static string Signed(double v, string fmt)
        {
            // dp is the number of digits after the point, for example 2 for "0.00". A value such
            // as -0.004 rounds to zero and prints "±0.00".
            int dp = fmt.Contains(".") ? fmt.Length - fmt.IndexOf('.') - 1 : 0;
            v = Math.Round(v, dp);               // a change that rounds away must read as "same", not "−0"
            string sign = v > 0 ? "+" : v < 0 ? "−" : "±";
            return sign + Math.Abs(v).ToString(fmt, IC);
        }

        public static string LapText(double s)
        {
            if (s <= 0) return "-:--.---";
            // Rounded as ToString rounds, but before the split, so 59.9996 reads 1:00.000.
            s = (double)Math.Round((decimal)s, 3, MidpointRounding.AwayFromZero);
            // For example, 83.456 s gives m = 1 and rem = 23.456, which prints "1:23.456"; 65.2 s
            // prints "1:05.200".
            int m = (int)(s / 60.0); double rem = s - m * 60;
            return m + ":" + (rem < 10 ? "0" : "") + rem.ToString("0.000", IC);
        }

        public static List<KeyValuePair<string, Func<object>>> Build(CoachHub hub)
        {
            var L = new List<KeyValuePair<string, Func<object>>>();
            Action<string, Func<object>> add = (n, f) => L.Add(new KeyValuePair<string, Func<object>>(n, f));
            // Each property reads hub.E.View when evaluated, so it follows the current view.
            Func<CoachView> V = () => hub.E.View;
            Func<bool> Pro = () => hub.Pro;
            Func<ZoneStats> Z = () => V().LastZone;

            add("Demo", () => (object)hub.DemoRunning);
            add("Pro", () => (object)hub.Pro);
            add("Licensed", () => (object)hub.License.Valid);
            add("LicenseText", () => hub.DemoRunning ? "DEMO DATA" : (hub.License.Valid ? hub.License.Display : "Free version · best-lap comparison needs a licence"));
            add("Status", () => hub.DemoRunning ? "DEMO DATA · synthetic F4-style laps" : hub.Status);
            add("Car", () => hub.DemoRunning ? "Demo F4" : hub.Car);
            add("Track", () => hub.DemoRunning ? "Demo Raceway" : hub.Track);
            add("HasBest", () => (object)V().HasBest);
            add("BestLap", () => V().HasBest ? LapText(V().BestLapS) : "-:--.---");
            add("LastLap", () => LapText(V().LastLapS));
            add("ValidLaps", () => (object)V().ValidLaps);
            add("Live.Brake", () => (object)Math.Round(V().LiveBrake, 1));
            add("Zone.Active", () => (object)V().Active);
            add("Zone.Label", () => V().Active ? (V().ActiveLabel ?? "") : "");
            add("Header", () => { string c = hub.DemoRunning ? "Demo F4" : hub.Car, t = hub.DemoRunning ? "Demo Raceway" : hub.Track;
                return (c.Length == 0 ? "" : c.Trim() + " · " + t) + (V().LapsCompleted > 0 ? " · " + V().ValidLaps + (V().ValidLaps == 1 ? " clean lap" : " clean laps") : ""); });
            add("Upsell", () => Pro() ? "" : "Free version: zone numbers for this session. A licence adds best-lap comparison, the best-lap trace and saved best laps.");

            add("Last.Title", () => Z() == null ? "LAST ZONE" : "LAST ZONE · " + V().LastLabel);
            add("Trace.Title", () => { string tl = V().TraceLabel ?? ""; return (tl.Length > 0 ? tl + " · " : "") + "BRAKE TRACE" + (V().TraceHasBest && Pro() ? " VS YOUR BEST LAP" : ""); });
            add("Zone.Peak", () => (object)(V().Active ? Math.Round(V().ActivePeak) : 0d));
            add("Last.Has", () => (object)(Z() != null));
            add("Last.Label", () => V().LastLabel ?? "");
            add("Last.Peak", () => (object)(Z() == null ? 0d : Math.Round(Z().PeakPct)));
            add("Last.PeakText", () => Z() == null ? "--" : F(Z().PeakPct, "0") + "%");
            add("Last.PeakSub", () => { ZoneStats z = Z(); return z == null ? "" : F(z.TimeOver95, "0.00") + " s over " + F(hub.E.S.OverPeakPct, "0") + "%"; });
            add("Last.PeakSubColor", () => { ZoneStats z = Z(); return z != null && z.TimeOver95 >= hub.E.S.OverPeakWarnS ? "#FFFF4D4D" : "#FF8A9099"; });
            add("Last.Over90Text", () => Z() == null ? "--" : F(Z().TimeOver90, "0.00") + " s");
            add("Last.ReleaseText", () => Z() == null ? "--" : F(Z().ReleaseS, "0.00") + " s");
            add("Last.ReleaseSub", () => { ZoneStats z = Z(); if (z == null || !Pro() || !z.ReleaseDeltaS.HasValue) return "";
                // Differences under 0.02 s read as "same as best".
                double d = z.ReleaseDeltaS.Value; return Math.Abs(d) < 0.02 ? "same as best" : (F(Math.Abs(d), "0.00") + " s " + (d > 0 ? "longer" : "shorter") + " than best"); });
            add("Last.MinKmhText", () => Z() == null ? "--" : F(Z().MinKmh, "0") + " km/h");
            add("Last.MinKmhSub", () => { ZoneStats z = Z(); return z == null || !Pro() || z.MinKmhDelta == null ? "" : Signed(Math.Round(z.MinKmhDelta.Value), "0") + " vs best"; });
            // Red only when more than 0.5 km/h slower than best.
            add("Last.MinKmhSubColor", () => { ZoneStats z = Z(); return z == null || z.MinKmhDelta == null ? "#FF8A9099" : (z.MinKmhDelta.Value < -0.5 ? "#FFFF4D4D" : "#FF36D67E"); });
            add("Last.EntryKmhText", () => Z() == null ? "--" : F(Z().EntryKmh, "0") + " km/h");
            // The free version shows absolute position, StartPct times track length; 0.25 on a
            // 3200 m track gives "800 m". A track length of 100 m or less counts as unknown.
            add("Last.PointText", () => { ZoneStats z = Z(); if (z == null) return "--"; if (Pro() && z.PointDeltaM.HasValue) return Signed(Math.Round(z.PointDeltaM.Value), "0") + " m"; return F(z.StartPct * (hub.E.TrackLengthM > 100 ? hub.E.TrackLengthM : 0), "0") + " m"; });
            // Within 1 m reads as "same as best"; a positive delta means braking later.
            add("Last.PointSub", () => { ZoneStats z = Z(); if (z == null) return ""; if (Pro() && z.PointDeltaM.HasValue) { double d = z.PointDeltaM.Value; return Math.Abs(d) < 1 ? "same as best" : ((d > 0 ? "later" : "earlier") + " than best"); } return hub.E.TrackLengthM > 100 ? "lap distance" : ""; });
            add("Last.PointSubColor", () => { ZoneStats z = Z(); return z == null || !z.PointDeltaM.HasValue || !Pro() ? "#FF8A9099" : (Math.Abs(z.PointDeltaM.Value) <= hub.E.S.PointToleranceM ? "#FF36D67E" : "#FFFFB02E"); });
            add("Last.TimeText", () => { ZoneStats z = Z(); return z == null || !Pro() || !z.TimeDeltaS.HasValue ? "" : Signed(z.TimeDeltaS.Value, "0.00") + " s"; });
            add("Last.TimeColor", () => { ZoneStats z = Z(); return z == null || !z.TimeDeltaS.HasValue ? "#FFE8EAED" : DColor(z.TimeDeltaS.Value); });
            add("Last.Verdict", () => Z() == null ? "" : Z().Verdict);
            add("Last.VerdictColor", () => Z() == null ? "#FF3A414B" : Z().VerdictColor);
            add("Last.Advice", () => Advice(Z()));

            // One row of properties per zone of the lap, up to a fixed number of rows.
            for (int i = 0; i < MaxRows; i++)
            {
                // A for loop shares one variable across iterations, so each lambda needs its own
                // copy of the index.
                int idx = i;
                string k = "Row." + idx.ToString("00") + ".";
                // Rows beyond the zones in the view read null and show as hidden and blank.
                Func<ZoneStats> R = () => idx < V().Rows.Count ? V().Rows[idx] : null;
                add(k + "Visible", () => (object)(R() != null));
                // Labels are 1-based. A zone with RefIndex 0 or above is labelled by that index,
                // otherwise by its Order.
                add(k + "Label", () => { ZoneStats z = R(); return z == null ? "" : "Z" + ((z.RefIndex >= 0 ? z.RefIndex : z.Order) + 1); });
                add(k + "Peak", () => { ZoneStats z = R(); return z == null || z.PeakPct < 0 ? "--" : F(z.PeakPct, "0") + "%"; });
                add(k + "MinKmh", () => { ZoneStats z = R(); return z == null || z.PeakPct < 0 ? "--" : F(z.MinKmh, "0"); });
                add(k + "Delta", () => { ZoneStats z = R(); return z == null || !Pro() || !z.TimeDeltaS.HasValue ? "" : Signed(z.TimeDeltaS.Value, "0.00"); });
                add(k + "DeltaColor", () => { ZoneStats z = R(); return z == null || !z.TimeDeltaS.HasValue ? "#FFE8EAED" : DColor(z.TimeDeltaS.Value); });
                add(k + "Verdict", () => { ZoneStats z = R(); return z == null ? "" : z.Verdict; });
                add(k + "VerdictColor", () => { ZoneStats z = R(); return z == null || z.Verdict == "" ? "#FF3A414B" : z.VerdictColor; });
                // Reference comparison: only the row holding the same object as LastZone is
                // marked.
                add(k + "IsLast", () => { ZoneStats z = R(); return z != null && z == V().LastZone; });
            }

            // Brake trace: live, throttle and best-lap values at evenly spaced points.
            add("Trace.Label", () => V().TraceLabel ?? "");
            add("Trace.HasBest", () => (object)(V().TraceHasBest && Pro()));
            add("Trace.SpanText", () => V().TraceSpanM > 0 ? F(V().TraceSpanM, "0") + " m" : "");
            for (int i = 0; i < TraceN; i++)
            {
                int idx = i;
                string k = "Trace." + idx.ToString("00");
                // Negative live values show as 0, while throttle and best keep -1 as the no-value
                // marker.
                add(k + ".Live", () => { float v = V().TraceLive[idx]; return (object)(v < 0 ? 0d : Math.Round(v, 1)); });
                add(k + ".Thr", () => { float v = V().TraceThr[idx]; return (object)(v < 0 ? -1d : Math.Round(v, 1)); });
                // The free version gets -1, the same as a missing best value.
                add(k + ".Best", () => { if (!Pro()) return (object)(-1d); float v = V().TraceBest[idx]; return (object)(v < 0 ? -1d : Math.Round(v, 1)); });
            }

            FastProps.AddTo(add, () => hub.FView);
            return L;
        }

        public static string Advice(ZoneStats z)
        {
            if (z == null) return "Brake into a corner to see your first zone.";
            // Verdicts must match these strings exactly; any other value gives no advice.
            switch (z.Verdict)
            {
                case "OVER-PEAK": return "Over 95% too long: lock-up risk with no ABS. Ease the peak.";
                case "SOFT PEAK": return "Low peak for a fast entry: try a firmer first hit.";
                case "EARLY BRAKE": return "Earlier than your best and slower: try braking later.";
                case "OVERSHOT": return "Later than your best but slower: try a touch earlier.";
                case "SNAP RELEASE": return "Very quick release: try easing off into the turn.";
                case "CLEAN": return "Good zone.";
                default: return "";
            }
        }
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    }

    public class SynthCorner
    {
        public double ApexM;          // position along the lap
        public double ApexKmh;        // minimum speed at the apex
        public SynthCorner(double a, double k) { ApexM = a; ApexKmh = k; }
    }

    public class SynthTrack
    {
        public string Name = "Demo Raceway";
        public double LengthM = 3200;
        public List<SynthCorner> Corners = new List<SynthCorner>
        {
            new SynthCorner(470, 85), new SynthCorner(960, 140), new SynthCorner(1420, 72),
            new SynthCorner(1980, 175), new SynthCorner(2500, 110), new SynthCorner(3050, 95)
        };
    }

    public class SynthChoice
    {
        public double OffsetM;        // start earlier (+) or later (-)
        public double Peak = 92;      // peak brake pedal percentage
        public double ReleaseS = 0.9;
        public double ApexScale = 1.0; // scale on the corner's apex speed
        public double ExitRampS = 1.2; // seconds from the apex to full throttle
    }

    /// <summary>Synthetic driver: produces the sample stream the coach consumes and records where it
    /// actually started braking and picked up the throttle, so the coach's findings can be checked
    /// against what it really did.</summary>
    public class SynthDriver
    {
        public readonly SynthTrack Track;
        readonly Random _rnd;
        /// <summary>
        /// Speeds are in m/s here and converted to km/h only in the sample.
        /// </summary>
        double _s, _v = 55;
        int _lap;
        public double T;
        public bool InPit;
        public Func<int, int, SynthChoice> Choose; // given a lap number and a corner index

        int _corner;
        string _phase = "free";
        double _phaseT, _brake, _thr = 100, _over95T;
        SynthChoice _ch;

        public List<double> TruthBrakePctThisLap = new List<double>();
        public List<List<double>> TruthBrakePct = new List<List<double>>();
        public List<double> TruthPickupM = new List<double>();   // lap distance at throttle pickup after each corner

        public SynthDriver(SynthTrack track, int seed) { Track = track; _rnd = new Random(seed); _s = 5; }

        public double S { get { return _s; } }
        public double V { get { return _v; } }

        double Gauss()
        {
            double u1 = 1 - _rnd.NextDouble(), u2 = _rnd.NextDouble();
            return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }

        SynthChoice Default()
        {
            // A good driver's natural variation, so the demo learns rather than jumping straight to the best.
            return new SynthChoice { OffsetM = Gauss() * 4, Peak = Math.Max(70, Math.Min(99, 92 + Gauss() * 3)), ReleaseS = Math.Max(0.4, 0.9 + Gauss() * 0.12) };
        }

        public int Lap { get { return _lap; } }
        double _lastBrake;

        public Sample Step(double dt)
        {
            T += dt;
            SynthCorner l = Track.Corners[_corner];
            if (_ch == null && _phase == "free") _ch = Choose != null ? Choose(_lap, _corner) : Default();
            double apex = l.ApexKmh / 3.6 * (_ch != null ? _ch.ApexScale : 1);
            double distToApex = l.ApexM - _s;
            // Wraps distances across the start line. For example, an apex at 470 m seen from 3100
            // m gives -2630, which becomes 570.
            if (distToApex < -Track.LengthM / 2) distToApex += Track.LengthM;

            double need, peak;
            switch (_phase)
            {
                case "free":
                    _brake = 0; _thr = Math.Min(100, _thr + 100 * dt / 0.8);
                    if (_ch == null) _ch = (Choose != null ? Choose(_lap, _corner) : Default());
                    // Expected deceleration uses the same formula as the physics below, at the
                    // mean of current and apex speed, with a 0.88 margin.
                    peak = 0.88 * (_ch.Peak / 100.0) * (12 + 0.0045 * Math.Pow((_v + apex) / 2, 2));
                    // Braking distance to the apex at full force, and how much earlier the pedal must start
                    // to allow for both the fade over the lift-off and the point where the slowing begins.
                    need = (_v * _v - apex * apex) / (2 * peak) + 0.85 * _ch.ReleaseS * apex;
                    // Braking starts once the remaining distance drops to need minus OffsetM, so a
                    // positive OffsetM shortens the trigger distance and a negative one lengthens
                    // it.
                    if (distToApex > 0 && distToApex <= need + _ch.OffsetM * -1 + 0) // start when the offset says
                    {
                        _phase = "ramp";
                        _phaseT = 0; _thr = 0;
                    }
                    break;
                case "ramp":
                    _phaseT += dt; _brake = Math.Min(_ch.Peak, _ch.Peak * _phaseT / 0.08);
                    if (_phaseT >= 0.08) { _phase = "hold"; _phaseT = 0; }
                    break;
                case "hold":
                    _brake = _ch.Peak;
                    // Release begins within 22% of apex speed, or when the apex is nearer than 0.6
                    // of the release time at the current speed.
                    if (_v <= apex * 1.22 || distToApex < 0.6 * _ch.ReleaseS * _v) { _phase = "release"; _phaseT = 0; }
                    break;
                case "release":
                    _phaseT += dt; _brake = Math.Max(0, _ch.Peak * (1 - _phaseT / _ch.ReleaseS));
                    if (_brake <= 0) { _phase = "coast"; _phaseT = 0; }
                    break;
                case "coast":
                    _phaseT += dt; _brake = 0; _thr = 0;
                    // The throttle pickup position is recorded as the exit ramp starts.
                    if (distToApex <= 0 || _phaseT > 1.5) { _phase = "exit"; _phaseT = 0; TruthPickupM.Add(_s); }
                    break;
                case "exit":
                    _phaseT += dt; _brake = 0;
                    double exitTime = _ch != null ? _ch.ExitRampS : 1.2;
                    _thr = Math.Min(100, 100 * _phaseT / exitTime);
                    // The choice is cleared so the next corner gets a fresh one.
                    if (_phaseT > exitTime) { _phase = "free"; _ch = null; _corner = (_corner + 1) % Track.Corners.Count; }
                    break;
            }

            // A fresh entry: the first pressure of each braking section, recorded against its lap position.
            if (_lastBrake < 10 && _brake >= 10) TruthBrakePctThisLap.Add(_s / Track.LengthM);
            _lastBrake = _brake;

            // Physics: drag and rolling arise from speed; power falls with speed; lockup above 95% pedal held too long.
            double drag = _v * _v;
            double brakeDecel = (_brake / 100.0) * (12 + 0.0045 * drag);
            _over95T = _brake > 95 ? _over95T + dt : 0;
            // Holding over 95% for more than 0.2 s cuts braking force to 70%.
            if (_over95T > 0.2) brakeDecel *= 0.70;
            // Despite the name, this is net acceleration: throttle thrust falls with speed, a drag
            // term applies only off throttle, and braking subtracts.
            double thrDecel = (_thr / 100.0) * Math.Max(0, 8.5 - 0.0017 * drag) - 0.0004 * drag * (_thr <= 0 ? 1 : 0) - brakeDecel;
            // Speed never drops below 8 m/s.
            _v = Math.Max(8, _v + thrDecel * dt);
            // Still above apex speed past the apex while coasting: the excess is mirrored below
            // apex. An apex of 20 with a speed of 22 gives 19.4.
            if (_phase == "coast" && distToApex <= 0 && _v > apex) _v = apex - 0.3 * (_v - apex);
            _s += _v * dt;
            bool crossed = _s >= Track.LengthM;
            // The finished lap's entries move to TruthBrakePct, so its index matches the lap
            // number. Only one wrap per step is handled.
            if (crossed) { _s -= Track.LengthM; _lap++; TruthBrakePct.Add(TruthBrakePctThisLap); TruthBrakePctThisLap = new List<double>(); }

            return new Sample { T = T, Pct = _s / Track.LengthM, Brake = _brake, Throttle = _thr, SpeedKmh = _v * 3.6, InPit = InPit };
        }
    }
}
