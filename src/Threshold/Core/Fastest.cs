using System;

namespace LanreTia.Threshold.Core
{
    /// <summary>
    /// One lap's shape as a function of distance along the lap: speed profile (m/s)
    /// and longitudinal acceleration (m/s²). Both come from least-squares fits of the
    /// lap time against distance: a straight line over a short window for speed, a
    /// parabola over a wider window for acceleration.
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// Half-widths of the two fit windows in metres. From turns them into bins, and each fit
        /// spans 2w+1 bins. With BinM = 2 this gives 7 bins for speed and 13 for acceleration.
        /// </summary>
        public double SpeedWindowM = 6.0;
        public double AccWindowHalfM = 12.0;

        public PosTrace P;
        public int N { get { return P.N; } }

        // V[k] is the fitted speed (m/s) at bin centre k; A[k] is the fitted tangential
        // acceleration (m/s², negative under braking). NaN where data is missing.
        public double[] V, A;

        /// <summary>
        /// Speed and acceleration come from separate windows. A hole in the narrow window makes V
        /// NaN, and a hole in the wide window makes A NaN.
        /// </summary>
        public static Profile From(PosTrace p)
        {
            var pr = new Profile { P = p, V = new double[p.N], A = new double[p.N] };
            // At least one bin each side, so the slope has nonzero x to work from. The quadratic
            // fit gets at least five points for its three terms.
            int w1 = Math.Max(1, (int)Math.Round(pr.SpeedWindowM / p.BinM));
            int w2 = Math.Max(2, (int)Math.Round(pr.AccWindowHalfM / p.BinM));

            for (int k = 0; k < p.N; k++)
            {
                double a1, _, gam;
                // a1 is seconds per metre, so speed is its inverse. For example, a1 = 0.02 s/m
                // gives 50 m/s.
                pr.V[k] = Fit(p, k, w1, false, out a1, out _) ? 1.0 / a1 : double.NaN;
                // With t(x) = a0 + a1*x + gam*x², speed is 1/t'(x) and the acceleration
                // dv/dt = -t''(x) / t'(x)³, which at the bin centre is -2*gam / a1³.
                pr.A[k] = Fit(p, k, w2, true, out a1, out gam) ? -2 * gam / (a1 * a1 * a1) : double.NaN;
            }
            return pr;
        }

        // Least-squares fit of t(x) = a0 + a1*x (+ a2*x² if quad is true) over the
        // window around bin k, with x the distance from bin k and z = t - t(bin k).
        // Every bin is required (any NaN fails), so the fitted value never quietly comes
        // from data with a hole in it.
        private static bool Fit(PosTrace p, int k, int w, bool quad, out double a1, out double a2)
        {
            a1 = a2 = 0;
            double d = p.BinM;
            double t0 = p.At(k);
            // Without a time at the centre bin there is nothing to measure z against.
            if (double.IsNaN(t0)) return false;

            // Sums over the window for the slope and the curvature term.
            double cxx = 0, cxx2 = 0, cxz = 0, cz = 0, cx2z = 0;
            int cnt = 0;
            for (int i = -w; i <= w; i++)
            {
                double z = p.At(k + i);
                if (double.IsNaN(z)) return false;
                z -= t0;
                double x = i * d;
                cxx += x * x;
                cxx2 += x * x * x * x;
                cxz += x * z;
                cz += z;
                cx2z += x * x * z;
                cnt++;
            }

            // The window is symmetric about bin k, so Σx and Σx³ are zero. That lets the slope
            // separate from the constant and x² terms, and cxz/cxx is the slope for both the
            // linear and the quadratic fit.
            a1 = cxz / cxx;
            if (quad)
            {
                // The part of x² orthogonal to the constant term, regressed against z.
                // The denominator vanishes when the window is degenerate, so check
                // before dividing.
                double den = cxx2 - cxx * cxx / cnt;
                if (den <= 0) return false;
                a2 = (cx2z - cxx * cz / cnt) / den;
            }
            // Time must increase with distance. A zero or negative slope has no finite positive
            // speed.
            return a1 > 0;
        }

        // Lookups on the bin grid, wrapping around the lap.
        public double Vw(int k) { int n = N; k = ((k % n) + n) % n; return V[k]; }
        public double Aw(int k) { int n = N; k = ((k % n) + n) % n; return A[k]; }
        public double Tw(int k) { return P.At(k); }
    }

    /// <summary>
    /// What happens in one corner on one lap: how slow, when the brakes go on, when
    /// the driver comes back on the power, and how long it took. Distances are in
    /// metres, speeds in km/h.
    /// </summary>
    public class CornerMeasure
    {
        public bool Ok;             // a bad trace is dropped outright rather than scored as zero
        public double BrakeM;       // onset: first point after the peak where deceleration rises through half its peak
        public double MinM;         // apex: the speed minimum, in metres from the start of the lap
        public double MinKmh;
        public double PickupM;      // where throttle re-applied (30% of the peak acceleration after the apex, floored at 1.5 m/s²)
        public double ExitKmh;      // speed at the exit bin
        public double TimeS;        // the comparison window's elapsed time (s)
        public double PeakDecel;    // largest deceleration between the speed peak and the apex (m/s²)
    }

    public class FastCorner
    {
        public int Index;
        public int MinK;        // bin of the speed minimum (the corner)
        public int PeakK;       // fastest point approaching it
        public int BrakeK;      // bin of the brake onset
        public int WinStartK;   // comparison window, shared
        public int WinEndK;     //   by reference and the driver
        public int ExitK;       // speed at exit window end
        public CornerMeasure Ref = new CornerMeasure();
        public Profile RefProfile;
    }

    /// <summary>
    /// The driver's corner measured over the reference lap's window, with the reference
    /// numbers beside his. Trace is the speed across the window in 48 points, sampled
    /// at the same bins for the driver's lap and the reference lap so the panel can
    /// draw them on one axis.
    /// </summary>
    public class CornerResult
    {
        public int Corner;
        public bool Ok;
        public CornerMeasure You;
        public CornerMeasure Ref;

        public double BrakeDeltaM, MinDeltaKmh, PickupDeltaM, ExitDeltaKmh, TimeDeltaS;

        // Traces: TraceN points evenly spread across [TraceStartM, TraceEndM]. The start
        // and end are anchored to the reference's own onset (−50 m) and exit (+150 m)
        // distances, so both traces describe the same patch of road and can be drawn on
        // one axis.
        public const int TraceN = 48;
        public double TraceStartM, TraceEndM;
        public double[] YouKmh = new double[TraceN];
        public double[] RefKmh = new double[TraceN];
    }
}
