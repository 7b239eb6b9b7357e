using System;
using System.Collections.Generic;

namespace LanreTia.Threshold.Core
{
    /// <summary>
    /// Per-race comparison state. Reset on every new layout so a new circuit can
    /// never be compared against the previous one's reference.
    /// </summary>
    public class FastestTracker
    {
        // One lap recorder per car index.
        private PosRecorder[] _rec = new PosRecorder[64];
        /// <summary>
        /// Starts at 0, so the first usable frame always resets and stores the length.
        /// </summary>
        private double _len;
        public List<FastCorner> Corners = new List<FastCorner>();

        public PosTrace Ref;
        public Profile RefProfile;       // speed profile of the reference lap; used for live per-corner traces
        public double RefLapS;
        public string RefName = "";
        public int RefCar = -1;
        public double RefQuality;         // 0..1, see CornerMath.Quality

        /// <summary>
        /// Whether the reference lap is the driver's own. His own lap is never marked
        /// unreliable, however rough its trace was.
        /// </summary>
        public bool RefIsYou;
        public const double ReliableQuality = 0.6;

        /// <summary>
        /// Whether the reference can be trusted: the driver's own lap, or a trace clean
        /// enough by CornerMath.Quality.
        /// </summary>
        public bool Reliable { get { return RefIsYou || RefQuality >= ReliableQuality; } }

        public CornerResult LastCorner;           // most recent sealed comparison, may be null
        public List<CornerResult> LastLap = new List<CornerResult>();  // driver's last comparable lap, in corner order
        public List<CornerResult> ThisLap = new List<CornerResult>();  // Driver's live lap so far, in corner order
        public string Note = "";

        // Seconds to take off another car's brake and pickup marks, converted to metres
        // at the speed there. 0 means off.
        public double CompensateS;

        // A finished lap parked until the car's LastLapS confirms it (or it has waited
        // too long). See Feed.
        private class Pending
        {
            public PosTrace P;
            public double SinceT;   // when the lap was sealed; dropped after 3 s
            public float PrevLast;  // the car's lap time at that moment, so a new value can be told apart
        }
        private readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>();
        private float[] _prevLast = new float[64];

        public int LapsSeen, LapsRejected;      // laps of all recorded cars
        public long Frames;                          // total frames fed
        public int Revision;                        // bumps when the reference set or the driver's results change, for the panel to prune its draws

        /// <summary>
        /// Forget everything the tracker has seen, including the reference. Called when
        /// the track length changes so a new circuit never keeps the old reference.
        /// </summary>
        public void Reset()
        {
            _rec = new PosRecorder[64];
            Ref = null; RefProfile = null;
            Corners.Clear();
            RefName = ""; RefCar = -1; RefLapS = 0;
            LastLap.Clear(); ThisLap.Clear(); LastCorner = null; YourLastProfile = null;
            _pending.Clear();
            _nextCorner = 0; LapsSeen = LapsRejected = 0; Revision++;
        }

        public void Feed(CarsFrame f)
        {
            // Frames with no positions or a track under 300 m are ignored.
            if (f == null || f.Pct == null || f.TrackLengthM < 300) return;
            // A length change over 1 m counts as a new layout.
            if (Math.Abs(f.TrackLengthM - _len) > 1.0) { Reset(); _len = f.TrackLengthM; }
            Frames++;
            // Without class data the driver's class is taken as 0.
            int myClass = f.ClassId != null && f.Player >= 0 && f.Player < f.ClassId.Length ? f.ClassId[f.Player] : 0;

            // At most 64 cars, matching the recorder and _prevLast arrays.
            for (int i = 0; i < f.Pct.Length && i < 64; i++)
            {
                // Only cars in the driver's class are recorded, and always the driver.
                if (f.ClassId != null && i < f.ClassId.Length && f.ClassId[i] != myClass && i != f.Player) continue;

                if (_rec[i] == null) _rec[i] = new PosRecorder(i, f.TrackLengthM);
                bool onPit = f.OnPit != null && i < f.OnPit.Length && f.OnPit[i];
                PosTrace done = _rec[i].Feed(f.T, f.Pct[i], onPit);
                if (done != null)
                {
                    LapsSeen++;
                    // The driver's lap is also parked below like any other car's, so it can become
                    // the reference.
                    if (i == f.Player) YourLap(done, f);                  // Driver's lap — no waiting for LastLapS
                    // The lap may be sealed before LastLapS has updated. Park it until
                    // the value shows the new lap.
                    if (done.Valid)
                        _pending[i] = new Pending {
                            P = done, SinceT = f.T,
                            PrevLast = f.LastLapS != null && i < f.LastLapS.Length ? f.LastLapS[i] : -1f
                        };
                    else LapsRejected++;
                }
                // This runs after the driver's recorder took this frame, so Current includes it.
                if (i == f.Player) LiveCorners(f);
            }

            // Seal parked laps once LastLapS shows a new value that agrees with the
            // recorded lap time; drop them after a few seconds if it never does. Without
            // a LastLapS channel the recorded lap time is taken as it is.
            foreach (int car in new List<int>(_pending.Keys))
            {
                Pending pend = _pending[car];
                float last = f.LastLapS != null && car < f.LastLapS.Length ? f.LastLapS[car] : -1f;
                // The value must be positive and differ from the one seen when the lap was sealed.
                // With no channel at all, every parked lap counts as fresh.
                bool fresh = f.LastLapS == null || (last > 0 && last != pend.PrevLast);

                if (fresh || f.T - pend.SinceT >= 3.0)
                {
                    _pending.Remove(car);
                    double lap = pend.P.LapTimeS;
                    if (fresh && f.LastLapS != null)
                    {
                        // Within 0.35 s the official time replaces the recorded one.
                        if (Math.Abs(last - lap) > 0.35) { LapsRejected++; continue; }  // recorded lap does not match the lap time
                        lap = last;
                    }
                    else if (f.LastLapS != null) { LapsRejected++; continue; }      // never confirmed
                    // Any first accepted lap becomes the reference. An equal time does not replace
                    // it.
                    if (Ref == null || lap < RefLapS - 0.0001)
                        SetRef(pend.P, lap, car, f);
                }
            }
        }

        public Profile YourLastProfile;               // his last comparable lap, used for the catalogue
        public double YourLastLapS;

        private void SetRef(PosTrace p, double lap, int car, CarsFrame f)
        {
            Profile pr = Profile.From(p);
            List<FastCorner> found = CornerMath.Find(pr);
            // A lap without a braking corner is dropped even if it is faster. RefLapS keeps the
            // old time, so a later slower lap can still replace it.
            if (found.Count == 0) return;                     // not enough bends yet
            Ref = p; RefProfile = pr; Corners = found; RefLapS = lap;
            // The live lap starts over on the new corners; LiveCorners seals those already passed.
            ThisLap = new List<CornerResult>(); _nextCorner = 0;
            RefCar = car; RefIsYou = (car == f.Player); RefName = f.Name != null ? (f.Name(car) ?? "") : "";
            if (RefName.Length == 0) RefName = "Car " + car;
            RefQuality = CornerMath.Quality(p);
            Revision++;

            // Metres come from speed in m/s times seconds. For example, 40 m/s and 0.1 s move a
            // mark 4 m earlier. This is applied once, to the shared c.Ref. WinStartK stays where
            // Find put it.
            if (!RefIsYou && CompensateS > 0)
            {
                foreach (var c in found)
                {
                    // Speed is read at the mark's position before it is moved.
                    double vBrake = pr.Vw((int)Math.Round(c.Ref.BrakeM / p.BinM));
                    double vPickup = pr.Vw((int)Math.Round(c.Ref.PickupM / p.BinM));
                    if (!double.IsNaN(vBrake)) c.Ref.BrakeM -= vBrake * CompensateS;
                    if (!double.IsNaN(vPickup)) c.Ref.PickupM -= vPickup * CompensateS;
                }
            }

            // Make a new reference immediately applicable to the driver's LAST lap, so the
            // panel does not have to wait a whole lap for the first comparison.
            if (YourLastProfile != null) LastLap = CompareAll(YourLastProfile);
        }

        /// <summary>
        /// One whole lap of the driver's, as the recorder seals it: compare it against
        /// the reference and start a fresh live lap. An invalid lap only starts the
        /// fresh live lap.
        /// </summary>
        private void YourLap(PosTrace p, CarsFrame f)
        {
            // An invalid lap keeps LastLap, so the panel still shows the previous comparison.
            if (!p.Valid) { ThisLap = new List<CornerResult>(); _nextCorner = 0; return; }
            YourLastProfile = Profile.From(p); YourLastLapS = p.LapTimeS;
            // Without a reference, LastLap keeps whatever it held.
            if (RefProfile != null) LastLap = CompareAll(YourLastProfile);
            ThisLap = new List<CornerResult>(); _nextCorner = 0;
            Revision++;
        }

        // The next unsealed corner index, so LiveCorners can walk corners in order as
        // the driver passes each window, without rescanning. Reset whenever a new lap begins.
        private int _nextCorner;

        private List<CornerResult> CompareAll(Profile you)
        {
            var list = new List<CornerResult>();
            foreach (var c in Corners) list.Add(CornerMath.Compare(you, c));
            return list;
        }

        /// <summary>
        /// Once the driver has been past a corner's exit window, that corner's comparison
        /// is sealed and becomes LastCorner for the panel's small trace. Sealing is by
        /// position, not by waiting for a finished lap, so the panel fills in corner by
        /// corner through the lap.
        /// </summary>
        private void LiveCorners(CarsFrame f)
        {
            if (RefProfile == null || _rec[f.Player] == null) return;
            PosTrace p = _rec[f.Player].Current;
            if (p == null || !p.Valid) return;
            double pct = f.Pct[f.Player];
            if (pct < 0) return;
            // For example, pct 0.5 with N = 2000 gives bin 1000.
            int k = (int)(pct * p.N);
            while (_nextCorner < Corners.Count)
            {
                var c = Corners[_nextCorner];
                // Corners whose window reaches across the start line are skipped on the live lap.
                if (c.WinStartK - 10 < 0 || c.WinEndK + 10 >= p.N) { _nextCorner++; continue; }
                // With BinM = 2 the corner seals 10 bins past its window end. Several corners can
                // seal in one frame.
                if (k < c.WinEndK + (int)Math.Round(20.0 / p.BinM)) break;      // 20 m past the window to be safe
                // The profile is rebuilt from the lap recorded so far each time a corner seals.
                CornerResult r = CornerMath.Compare(Profile.From(p), c);
                ThisLap.Add(r); LastCorner = r; _nextCorner++;
                Revision++;
            }
        }
    }
}
