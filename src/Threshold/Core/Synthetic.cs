using System;
using System.Collections.Generic;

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
            SynthCorner corner = Track.Corners[_corner];
            if (_ch == null && _phase == "free") _ch = Choose != null ? Choose(_lap, _corner) : Default();
            double apex = corner.ApexKmh / 3.6 * (_ch != null ? _ch.ApexScale : 1);
            double distToApex = corner.ApexM - _s;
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
                    if (distToApex > 0 && distToApex <= need - _ch.OffsetM) // start when the offset says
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
            // Net acceleration: throttle thrust falls with speed, a drag
            // term applies only off throttle, and braking subtracts.
            double netAccel = (_thr / 100.0) * Math.Max(0, 8.5 - 0.0017 * drag) - 0.0004 * drag * (_thr <= 0 ? 1 : 0) - brakeDecel;
            // Speed never drops below 8 m/s.
            _v = Math.Max(8, _v + netAccel * dt);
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
