using System;
using System.Collections.Generic;

namespace LanreTia.Threshold.Core
{
    /// <summary>
    /// Where the corners are on a lap and what happened at each of them. The speed
    /// profile is evenly sampled in distance, so stepping a number of bins in either
    /// direction is stepping a fixed distance.
    /// </summary>
    public static class CornerMath
    {
        /// <summary>
        /// 20 km/h divided by 3.6.
        /// </summary>
        public const double MinDropMs    = 5.555555555555555;  // 20 km/h: a smaller drop is not a braking corner
        public const double ExitM        = 150;                // from the apex
        public const double PreBrakeM    = 50;                 // the window starts this far before the brake point
        public const double PickupAcc    = 1.5;                // m/s², the floor of the pickup threshold
        // NoWin marks a missing window or exit bin: Measure then leaves TimeS and
        // ExitKmh NaN rather than pretending a value that isn't there.
        public const int    NoWin        = int.MinValue;

        // Local minimum of speed within ±w bins, at least MinDropMs below the fastest
        // point approaching it. Bends taken without a real drop in speed are not corners
        // for this comparison.
        public static List<FastCorner> Find(Profile r)
        {
            var found = new List<FastCorner>();
            int n = r.N;
            double binM = r.P.BinM;

            // The minimum test is at least ±3 bins wide. With BinM = 2 it is ±30 bins.
            int w = Math.Max(3, (int)Math.Round(60.0 / binM));    // 60 m of minima test
            int back = (int)Math.Round(600.0 / binM);             // walk back at most this far for the peak

            for (int k = 0; k < n; k++)
            {
                double v = r.V[k];
                if (double.IsNaN(v)) continue;
                bool minimum = true;
                for (int i = -w; i <= w && minimum; i++)
                {
                    if (i == 0) continue;
                    double q = r.Vw(k + i);
                    // NaN neighbours are ignored. On a tie, an equal speed behind k disqualifies
                    // k, so a flat bottom counts once, at its first bin.
                    if (!double.IsNaN(q) && (q < v || (q == v && i < 0))) minimum = false;
                }
                if (!minimum) continue;

                // Walk back for the peak, stopping at the previous corner's apex so the peak is this corner's.
                int peakK = k; double peakV = v;
                for (int i = 1; i <= back; i++)
                {
                    double q = r.Vw(k - i);
                    if (double.IsNaN(q)) continue;
                    if (q > peakV) { peakV = q; peakK = k - i; }
                    // The previous apex bin is still checked as a peak candidate before the walk
                    // stops.
                    if (found.Count > 0 && Dist(found[found.Count - 1].MinK, k - i, n) == 0) break;
                }

                if (peakV - v >= MinDropMs)
                    found.Add(new FastCorner { MinK = k, PeakK = peakK });
            }

            var uniq = new List<FastCorner>();
            foreach (var c in found) if (!uniq.Exists(o => o.MinK == c.MinK)) uniq.Add(c);

            for (int i = 0; i < uniq.Count; i++)
            {
                // Index is the position in this list, in ascending MinK. FastView looks rows up by
                // this index.
                var c = uniq[i]; c.Index = i;
                // A first pass with no window, used only to find the brake onset that the window
                // is placed from.
                var m = Measure(r, c.MinK, c.PeakK, NoWin, NoWin, NoWin);
                // Without a brake point there was no real braking, so there is no window to place.
                if (double.IsNaN(m.BrakeM)) { uniq.RemoveAt(i--); continue; }
                c.BrakeK = (int)Math.Round(m.BrakeM / binM);
                // With BinM = 2 the window starts 25 bins before the brake bin. WinStartK and
                // ExitK can fall outside 0..n-1.
                c.WinStartK = c.BrakeK - (int)Math.Round(PreBrakeM / binM);
                c.ExitK = c.MinK + (int)Math.Round(ExitM / binM);
                c.WinEndK = c.ExitK;
                // Reference measured once, up front, over the window the driver is compared on.
                c.Ref = Measure(r, c.MinK, c.PeakK, c.WinStartK, c.WinEndK, c.ExitK);
                c.RefProfile = r;                                 // Which lap this corner came from — the reference may change.
            }
            return uniq;
        }

        private static Profile RefOf(FastCorner c) { return c.RefProfile; }

        // Bins from b forward to a, wrapping round the lap.
        private static int Dist(int a, int b, int n) { return ((a - b) % n + n) % n; }

        /// <summary>
        /// Every distance-keyed number for one corner over one profile. peakK may be a
        /// higher index than minK when the peak lies before the start line; it is then
        /// shifted back a lap so everything between peak and apex is measured.
        /// </summary>
        public static CornerMeasure Measure(Profile p, int minK, int peakK, int winStart, int winEnd, int exitK)
        {
            var m = new CornerMeasure { BrakeM = double.NaN };
            int n = p.N;
            double binM = p.P.BinM;

            // After this shift peakK <= minK, so the loops below run forward. For example, minK 10
            // and peakK 480 with n = 500 gives -20, which Aw wraps.
            if (peakK > minK) peakK -= n;

            // Onset: the largest deceleration between peak and apex, then the first point
            // walking forward from the peak where deceleration rises through half of it,
            // interpolated inside the bin.
            double peak = 0;
            for (int r = peakK; r <= minK; r++) { double a = p.Aw(r); if (!double.IsNaN(a) && -a > peak) peak = -a; }

            // Under 3 m/s² of deceleration there was no real braking at all.
            if (peak < 3.0) return m;

            double half = 0.5 * peak;
            double brakeM = double.NaN;
            for (int r = peakK + 1; r <= minK; r++)
            {
                double a = -p.Aw(r - 1);
                double b = -p.Aw(r);
                if (!double.IsNaN(a) && !double.IsNaN(b) && a < half && b >= half)
                { brakeM = (r - 1 + (half - a) / (b - a)) * binM; break; }
            }
            if (double.IsNaN(brakeM)) return m;

            // Pickup: walk forward from the apex until the acceleration rises through the
            // threshold, interpolating inside that bin. If it never does, there is no pickup.
            double pickupM = double.NaN;
            // The search uses its own 150 m range rather than exitK, so the first pass in Find
            // also finds a pickup.
            int pickupEndK = minK + (int)Math.Round(ExitM / binM);   // generous fixed forward range for pickup search
            double runMax = 0; for (int r = minK; r <= pickupEndK; r++) { double a = p.Aw(r); if (!double.IsNaN(a) && a > runMax) runMax = a; }
            // For example, a running maximum of 5 m/s² gives the 1.5 floor, and 8 m/s² gives 2.4.
            double thr = Math.Max(PickupAcc, 0.3 * runMax);
            for (int r = minK; r <= pickupEndK; r++)
            {
                double a = p.Aw(r);
                if (double.IsNaN(a) || a < thr) continue;
                double a0 = p.Aw(r - 1);
                // If the apex bin already meets the threshold, or the bin before it is NaN, pickup
                // is the bin start with no interpolation.
                pickupM = !double.IsNaN(a0) && a0 < thr && r > minK ? ((r - 1) + (thr - a0) / (a - a0)) * binM : r * binM;
                break;
            }

            m.BrakeM = brakeM;
            m.MinM = minK * binM; m.MinKmh = p.Vw(minK) * 3.6;
            m.PickupM = pickupM;
            m.PeakDecel = peak;
            m.ExitKmh = exitK != NoWin ? p.Vw(exitK) * 3.6 : double.NaN;
            if (winStart != NoWin && winEnd != NoWin)
            {
                double t0 = p.Tw(winStart), t1 = p.Tw(winEnd);
                m.TimeS = t1 - t0;
            }
            else m.TimeS = double.NaN;
            // BrakeM is already known here, so a corner is only scored once a pickup was found.
            m.Ok = !double.IsNaN(m.MinKmh) && !double.IsNaN(m.PickupM);
            return m;
        }

        /// <summary>
        /// Compare the driver's lap to a given reference corner: find the driver's apex inside
        /// the same metre band, measure it with the same recipe (Measure), and sample both
        /// laps at TraceN points across the reference window so the two traces can go on one axis.
        /// </summary>
        public static CornerResult Compare(Profile you, FastCorner c)
        {
            double binM = you.P.BinM;

            #region Driver's apex and window

            // The driver's apex: the minimum speed within ±80 m of the reference apex.
            int w = (int)Math.Round(80.0 / binM);
            int youMinK = c.MinK;
            double youMin = double.MaxValue;
            for (int i = -w; i <= w; i++)
            {
                double v = you.Vw(c.MinK + i);
                if (!double.IsNaN(v) && v < youMin) { youMin = v; youMinK = c.MinK + i; }
            }
            int youPeakK = youMinK; double youMax = 0;
            // The look-back covers the reference's peak-to-apex span plus 100 m, capped at 700 m.
            // It is at least one bin when the reference peak index lies past the apex.
            int youBack = Math.Max(1, youMinK - c.PeakK);
            youBack = Math.Min(youBack + (int)Math.Round(100.0 / binM), (int)Math.Round(700.0 / binM));
            for (int i = 1; i <= youBack; i++)
            {
                double v = you.Vw(youMinK - i);
                if (!double.IsNaN(v) && v > youMax) { youMax = v; youPeakK = youMinK - i; }
            }

            #endregion

            // The reference window and exit bin are used, so TimeS and ExitKmh cover the same road
            // for both laps.
            var yourM = Measure(you, youMinK, youPeakK, c.WinStartK, c.WinEndK, c.ExitK);

            var r = new CornerResult { Corner = c.Index, You = yourM, Ref = c.Ref, Ok = yourM.Ok && c.Ref.Ok };

            // Both traces span the reference corner's window, so they share one axis.
            int p0 = c.WinStartK, p1 = c.WinEndK;
            r.TraceStartM = p0 * binM;
            r.TraceEndM = p1 * binM;
            for (int i = 0; i < CornerResult.TraceN; i++)
            {
                // Evenly spaced bins from p0 to p1 inclusive. For example, p0 = 100 and p1 = 200
                // give 100, 102, …, 200.
                int k = p0 + (int)Math.Round((p1 - p0) * i / (double)(CornerResult.TraceN - 1));
                r.YouKmh[i] = you.Vw(k) * 3.6;
                r.RefKmh[i] = RefOf(c) != null ? RefOf(c).Vw(k) * 3.6 : double.NaN;
            }

            if (r.Ok)
            {
                r.BrakeDeltaM  = yourM.BrakeM  - c.Ref.BrakeM;  // +ve -> brakes later than the fastest driver
                r.MinDeltaKmh  = yourM.MinKmh  - c.Ref.MinKmh;  // -ve -> slower apex than the fastest driver
                r.PickupDeltaM = yourM.PickupM - c.Ref.PickupM;
                r.ExitDeltaKmh = yourM.ExitKmh - c.Ref.ExitKmh;
                r.TimeDeltaS   = yourM.TimeS   - c.Ref.TimeS;  // +ve -> slower over the window
                // An onset on the other side of the start line gives a delta of about a
                // whole lap. Wrap back into ±half a lap.
                if (r.BrakeDeltaM > you.P.LenM / 2) r.BrakeDeltaM -= you.P.LenM;
                if (r.BrakeDeltaM < -you.P.LenM / 2) r.BrakeDeltaM += you.P.LenM;
            }
            return r;
        }

        // How clean a lap's time trace is, 0..1. The time should step forward by a
        // near-constant amount from bin to bin; reversals, repeated values and large
        // changes in the step all lower the score.
        public static double Quality(PosTrace p)
        {
            double sum = 0;
            int count = 0;
            // The first and last bins are left out.
            for (int k = 2; k < p.N - 2; k++)
            {
                double a = p.T[k - 1], b = p.T[k], c = p.T[k + 1];
                if (double.IsNaN(a) || double.IsNaN(b) || double.IsNaN(c)) continue;
                double d1 = b - a, d2 = c - b;
                // Any non-positive step is itself the defect: score it as fully bad.
                if (d1 <= 0 || d2 <= 0) { sum += 1; count++; continue; }
                // Relative change in step size. For example, steps of 0.10 and 0.12 give 0.02 /
                // 0.22 ≈ 0.09.
                double gap = Math.Abs(d2 - d1) / (d1 + d2);
                sum += gap; count++;
            }
            // With no usable triple of bins the trace scores 0.
            if (count == 0) return 0;
            double bad = sum / count;
            // On a clean lap the relative difference in step sizes is only the small
            // jitter of the channel, on a bad one it is the whole scale.
            return Math.Max(0, Math.Min(1, 1 - bad * 8));
        }
    }
}
