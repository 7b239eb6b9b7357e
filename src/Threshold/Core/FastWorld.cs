/*
 * Runs a two-car test world on one synthetic track: the player driver and a reference driver whose
 * brake offset and apex speed are randomised for each choice. Step60 advances one 60 Hz frame in
 * sub-steps and feeds the reference car's total distance into the network simulator. It then
 * returns a CarsFrame in which the reference position is what the simulator shows, not the true
 * one. Lap times are published 0.25 s after the line crossing. With CaptureTruth on, each
 * completed lap is also stored as a TruthLap, giving exact times and speeds to compare with what
 * the frames let a reader measure.
 */
using System;
using System.Collections.Generic;

namespace LanreTia.Threshold.Core
{
    /// <summary>Exact record of one simulated lap, one slot per half metre.</summary>
    public class TruthLap
    {
        /// <summary>
        /// A slot index is distance over Bin, rounded, so 100.2 m lands in slot 200.
        /// </summary>
        public const double Bin = 0.5;
        public int Lap;
        public double LapTimeS;
        public double[] T, V;
        public List<double> BrakeM = new List<double>();
        public List<double> PickupM = new List<double>();

        public TruthLap(int lap, double len)
        {
            Lap = lap;
            // Two spare slots absorb rounding at the end of the lap, so a 4000 m track gets 8002
            // slots.
            int n = (int)Math.Ceiling(len / Bin) + 2;
            T = new double[n]; V = new double[n];
            // NaN marks slots the car never reached, which keeps them distinct from a recorded
            // zero.
            for (int i = 0; i < n; i++) T[i] = V[i] = double.NaN;
        }
        public double TimeAt(double m)
        {
            // An index out of range returns NaN instead of throwing.
            int i = (int)Math.Round(m / Bin);
            return (i < 0 || i >= T.Length) ? double.NaN : T[i];
        }
        public double SpeedAt(double m)
        {
            int i = (int)Math.Round(m / Bin);
            return (i < 0 || i >= V.Length) ? double.NaN : V[i];
        }
        public double MinSpeed(double fromM, double toM)
        {
            // If no slot in the range holds a speed, the result stays double.MaxValue.
            double min = double.MaxValue;
            for (double m = fromM; m <= toM; m += Bin)
            {
                double v = SpeedAt(m);
                if (!double.IsNaN(v) && v < min) min = v;
            }
            return min;
        }
    }

    /// <summary>
    /// VS FASTEST test: me (You) on the road + a synthetic fastest driver with
    /// their own brake, apex and throttle points, seen through a simulated network.
    /// </summary>
    public class FastWorld
    {
        /// <summary>
        /// Each 60 Hz frame is split into this many sub-steps of 1/600 s.
        /// </summary>
        const int Sub = 10;
        public double T;
        public SynthTrack Track = new SynthTrack();
        public SynthDriver You;
        public SynthDriver Fast;
        public NetSim Net;

        /// <summary>
        /// Index 0 is You and index 1 is the reference car, matching the c argument of StepOne and
        /// all the paired arrays below.
        /// </summary>
        public readonly List<TruthLap>[] Truth = new[] { new List<TruthLap>(), new List<TruthLap>() };
        public bool CaptureTruth;
        public string[] Names = new[] { "You", "DEMO Fast Driver" };

        /// <summary>
        /// Starts at -1, which is reported as LastLapS until the first lap completes.
        /// </summary>
        readonly float[] _last = new float[] { -1f, -1f };
        readonly double[] _lapStart = new double[] { double.NaN, double.NaN };
        /// <summary>
        /// A value of -1 means nothing is pending; otherwise it is the time at which _pendingVal
        /// becomes the published lap time.
        /// </summary>
        readonly double[] _pendingAt = new double[] { -1, -1 };
        readonly float[] _pendingVal = new float[] { -1f, -1f };
        readonly int[] _lap = new int[2];
        readonly TruthLap[] _curTruth = new TruthLap[2];
        readonly double[] _lastBrake = new double[2];
        readonly double[] _lastThr = new double[2];

        public FastWorld(NetModel model, int seed)
        {
            You = new SynthDriver(Track, seed);
            // A separate generator seeded from seed makes the reference driver's choices repeat
            // for the same seed.
            var rnd = new Random(seed * 7 + 3);
            Func<double> g = () =>
            {
                // Box–Muller gives a standard normal sample. Using 1 - NextDouble keeps u1 in
                // (0,1], so the log stays finite.
                double u1 = 1 - rnd.NextDouble(), u2 = rnd.NextDouble();
                return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
            };
            Fast = new SynthDriver(Track, seed + 100)
            {
                // reference driver with own points
                Choose = (lap, c) => new SynthChoice
                {
                    OffsetM = 7.0 + g() * 1.5,   // transition later
                    Peak = 94,                    // slightly less on the pedal at the limit
                    ReleaseS = 0.8,               // smoother release
                    ApexScale = 1.03 + g() * 0.005, // own corner speed band
                    ExitRampS = 0.95
                }
            };
            Net = new NetSim(model, seed + 200);
        }

        public CarsFrame Step60()
        {
            double dt = (1.0 / 60) / Sub;
            for (int i = 0; i < Sub; i++)
            {
                T += dt;
                StepOne(0, You, dt);
                StepOne(1, Fast, dt);
                // The distance passed is laps times length plus position, so it keeps growing
                // across the finish line instead of wrapping.
                Net.Truth(T, Fast.Lap * Track.LengthM + Fast.S, Fast.V);
            }
            for (int c = 0; c < 2; c++)
                if (_pendingAt[c] > 0 && T >= _pendingAt[c]) { _last[c] = _pendingVal[c]; _pendingAt[c] = -1; }

            double sn = Net.Shown(T);
            // Wraps the shown distance into a 0..1 fraction of a lap, and the double modulo
            // handles negative values: -50 m on a 4000 m track gives 0.9875. A NaN from the
            // simulator becomes -1.
            float pctF = double.IsNaN(sn) ? -1f : (float)(((sn % Track.LengthM) + Track.LengthM) % Track.LengthM / Track.LengthM);
            return new CarsFrame
            {
                T = T,
                Pct = new[] { (float)(You.S / Track.LengthM), pctF },
                LastLapS = new[] { _last[0], _last[1] },
                ClassId = new[] { 1, 1 },
                OnPit = new[] { false, false },
                Player = 0,
                TrackLengthM = Track.LengthM,
                Name = i => (i >= 0 && i < Names.Length) ? Names[i] : null
            };
        }

        void StepOne(int c, SynthDriver d, double dt)
        {
            int lapBefore = d.Lap;
            var s = d.Step(dt);
            if (d.Lap != lapBefore)
            {
                // Estimates how far into this sub-step the line was crossed, as distance past the
                // line over distance covered, capped at 1. For example, 0.02 m past at 50 m/s over
                // 1/600 s gives 0.24, so crossT is 0.24 of a step back.
                double inLap = d.S / Math.Max(1e-6, d.V * dt);
                double crossT = T - Math.Min(1.0, inLap) * dt;
                // No lap time is recorded until a start time exists and the car was already on lap
                // 1 or later.
                if (!double.IsNaN(_lapStart[c]) && lapBefore >= 1)
                {
                    _pendingAt[c] = T + 0.25; _pendingVal[c] = (float)(crossT - _lapStart[c]);
                    if (_curTruth[c] != null) { _curTruth[c].LapTimeS = crossT - _lapStart[c]; Truth[c].Add(_curTruth[c]); }
                }
                _lapStart[c] = crossT;
                // A truth lap opens only if CaptureTruth is on at the crossing, so turning it on
                // mid-lap waits for the next line.
                _curTruth[c] = CaptureTruth ? new TruthLap(d.Lap, Track.LengthM) : null;
            }
            // truth log (exact, for the reliability test)
            var tl = _curTruth[c];
            if (tl != null && !double.IsNaN(_lapStart[c]))
            {
                int b = (int)Math.Round(d.S / TruthLap.Bin);
                // The first visit to a slot wins, so later sub-steps inside the same half metre
                // never overwrite it.
                if (b >= 0 && b < tl.T.Length && double.IsNaN(tl.T[b])) { tl.T[b] = T - _lapStart[c]; tl.V[b] = d.V; }
                // A brake point is logged when brake rises through 10. A pickup is logged when
                // throttle first rises from zero while the brake is off.
                if (_lastBrake[c] < 10 && s.Brake >= 10) tl.BrakeM.Add(d.S);
                if (_lastThr[c] <= 0 && s.Throttle > 0 && s.Brake <= 0) tl.PickupM.Add(d.S);
            }
            _lastBrake[c] = s.Brake; _lastThr[c] = s.Throttle;
        }
    }

}
