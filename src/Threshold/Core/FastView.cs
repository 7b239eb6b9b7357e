using System;

namespace LanreTia.Threshold.Core
{
    /// <summary>
    /// Assembles the fastest-corner catalogue for the driver's Fastest Lap panel: up to
    /// <see cref="MaxRows"/> corners, the reference time, the driver's result for each
    /// corner on the lap he is on (falling back to his last comparable lap), and the most
    /// recent corner's two speed traces scaled for the panel. Pure model + view: no
    /// SimHub DataPlugin, and the only entry point is <see cref="Build"/>.
    /// </summary>
    public class FastView
    {
        public const int MaxRows = 12;

        public bool Has;                 // true once there is a reference and Pro is on
        public bool Reliable;            // false while the reference lap's trace is not trusted

        public string Status = "Waiting for a lap by any car in your class";
        public string RefName = "";
        public bool RefIsYou;
        public double RefLapS;            // reference lap time (s) — the "Fastest" line

        public double YourLapS;           // driver's time for his last driven lap, 0 if he has not driven one yet
        public double Quality;           // reference trace quality, 0..1
        public bool Pro;                 // false on Free: corner numbers not surfaced

        // One row per reference corner, in the same order as FastestTracker.Corners.
        public CornerResult[] Rows = new CornerResult[0];
        public string Label = "";

        // Last sealed corner and its two traces, in km/h, 48 points across the corner's
        // window, then scaled for the panel: LastLabel "T5", TraceMin/TraceMax in km/h,
        // TraceYou and TraceRef as 0–100 percentages above TraceMin (−1 where NaN).
        public CornerResult Last;
        public string LastLabel = "";
        public double TraceMin, TraceMax;
        public double[] TraceYou = new double[CornerResult.TraceN];
        public double[] TraceRef = new double[CornerResult.TraceN];
        public bool[] RowPrev = new bool[0];    // true when this corner's row is from the driver's previous lap

        /// <summary>
        /// Build the view from the current tracker state. Without Pro or a reference,
        /// the rows stay empty and only the status is shown.
        /// </summary>
        public static FastView Build(FastestTracker t, bool pro, string status)
        {
            // -1 marks a missing point, so the traces stay empty until they are scaled below.
            var v = new FastView { Pro = pro, Status = status };
            for (int i = 0; i < CornerResult.TraceN; i++)
                v.TraceYou[i] = v.TraceRef[i] = -1;
            // Without Pro or a reference, Has stays false and Rows is empty.
            if (t == null || t.RefProfile == null || !pro) return v;
            v.Has = true;
            v.Reliable = t.Reliable;
            v.RefIsYou = t.RefIsYou; v.RefName = t.RefName; v.RefLapS = t.RefLapS;
            v.YourLapS = t.YourLastLapS; v.Quality = t.RefQuality;

            // Row i is corner Index i, capped at twelve rows.
            int n = Math.Min(MaxRows, t.Corners.Count);
            v.Rows = new CornerResult[n];
            v.RowPrev = new bool[n];
            for (int i = 0; i < n; i++)
            {
                var r = t.ThisLap.Find(x => x.Corner == i);
                // RowPrev is true only when the fallback found a row. A row stays null if neither
                // lap has that corner.
                if (r == null) { r = t.LastLap.Find(x => x.Corner == i); v.RowPrev[i] = r != null; }
                v.Rows[i] = r;
            }

            v.Last = t.LastCorner;
            // Before any corner seals on this lap, the last corner of the previous lap is shown.
            if (v.Last == null && t.LastLap.Count > 0) v.Last = t.LastLap[t.LastLap.Count - 1];
            if (v.Last != null)
            {
                v.LastLabel = "T" + (v.Last.Corner + 1);
                // Scale to the two traces' speed range, each padded a little, for a 0–100 percentage axis.
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var arr in new[] { v.Last.YouKmh, v.Last.RefKmh })
                foreach (double x in arr) if (!double.IsNaN(x)) { lo = Math.Min(lo, x); hi = Math.Max(hi, x); }
                // With no numbers, or one flat speed, the bounds stay 0 and both traces stay at
                // -1.
                if (hi > lo)
                {
                    // Pads by 5 km/h, then rounds out to tens. For example, 63–187 km/h becomes
                    // 50–200.
                    lo = Math.Floor((lo - 5) / 10) * 10; hi = Math.Ceiling((hi + 5) / 10) * 10;
                    v.TraceMin = lo; v.TraceMax = hi;
                    for (int i = 0; i < CornerResult.TraceN; i++)
                    {
                        double you = v.Last.YouKmh[i], refk = v.Last.RefKmh[i];
                        // For example, 125 km/h on a 50–200 axis plots at 50.0.
                        v.TraceYou[i] = double.IsNaN(you) ? -1 : Math.Round((you - lo) / (hi - lo) * 100, 1);
                        // The reference trace is hidden while the reference is not reliable.
                        v.TraceRef[i] = (double.IsNaN(refk) || !v.Reliable) ? -1 : Math.Round((refk - lo) / (hi - lo) * 100, 1);
                    }
                }
            }
            return v;
        }
    }
}
