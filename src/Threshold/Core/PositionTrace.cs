namespace LanreTia.Threshold.Core
{
    /// One lap as elapsed time against lap position: N bins across the lap, each
    /// holding the elapsed time at the instant the car crossed that fraction of the
    /// lap. Bins never crossed are NaN.
    public class PosTrace
    {
        public int N;
        public double LenM;
        public double[] T;
        public double LapTimeS;
        public double BinM => LenM / N;
        public bool Valid = true;
        /// Index of the car behind this trace; -1 when not set.
        public int Car = -1;

        public PosTrace(int n, double len) { N = n; LenM = len; T = new double[n]; for (int i = 0; i < n; i++) T[i] = double.NaN; }

        public int Filled()
        {
            int c = 0;
            for (int i = 0; i < N; i++) if (!double.IsNaN(T[i])) c++;
            return c;
        }

        /// Elapsed time at bin k, with k outside [0,N) reaching into the neighbouring
        /// lap (next lap at k+N by adding a whole lap, prior lap at k-N by
        /// subtracting one), so a window straddling the line can take times from
        /// either side.
        public double At(int k)
        {
            if (k >= 0 && k < N) return T[k];
            if (k >= N)
            {
                // One lap either side is reachable. With N 1000 and a 90 s lap, k 1005 gives T[5]
                // + 90, and anything further is NaN.
                if (LapTimeS <= 0 || k - N >= N) return double.NaN;
                double b = T[k - N];
                return double.IsNaN(b) ? double.NaN : b + LapTimeS;
            }
            if (LapTimeS <= 0 || k + N < 0) return double.NaN;
            double a = T[k + N];
            return double.IsNaN(a) ? double.NaN : a - LapTimeS;
        }

        public static int BinsFor(double lenM)
        {
            // About one bin per 2 m, clamped to 500..4000: 5000 m gives 2500 bins and 600 m gives
            // 500.
            int n = (int)System.Math.Round(lenM / 2.0);
            return System.Math.Max(500, System.Math.Min(4000, n));
        }
    }

    /// Builds a PosTrace for one car.
    public class PosRecorder
    {
        readonly int _n;
        readonly double _len;
        PosTrace _cur;
        double _lastT = 0;
        double _lastPct = -1;
        double _lapStartT = double.NaN;
        public int Car;
        public double MaxSpeedMs = 110.0;

        public PosRecorder(int car, double lenM) { Car = car; _len = lenM; _n = PosTrace.BinsFor(lenM); }

        public PosTrace Current => _cur;
        public double LapStartT => _lapStartT;
        public int Bins => _n;

        void Reset() { _cur = null; _lapStartT = double.NaN; }

        /// Returns a PosTrace whenever a lap just closed. `pct` is the lap fraction;
        /// an out-of-range value or a jump too large to be a plausible frame gap
        /// abandons the lap in progress, so a stop, join or reset never lands a
        /// fabricated distance on a bin.
        public PosTrace Feed(double t, double pct, bool onPit)
        {
            PosTrace completed = null;
            if (pct < 0 || pct > 1.0001 || double.IsNaN(pct)) { _lastPct = -1; Reset(); return null; }
            // After a reset, the next valid sample only seeds the position.
            if (_lastPct < 0) { _lastPct = pct; _lastT = t; return null; }
            double dt = t - _lastT;
            if (dt <= 0) return null;
            double dp = pct - _lastPct;
            // A drop of more than half a lap is a line crossing, so it is unwrapped: 0.99 to 0.01
            // gives dp 0.02, and p1 goes past 1.
            if (dp < -0.5) dp += 1;
            else if (dp > 0.5) { _lastPct = pct; _lastT = t; Reset(); return null; }
            double impliedDist = dp * _len;
            if (impliedDist < 0)
            {
                // Small backwards movement is normal telemetry noise; a real frame
                // gap or reset going backwards is not, so abandon and restart from
                // this sample rather than accepting it.
                if (impliedDist > -1.5) return null;
                _lastPct = pct; _lastT = t; Reset();
                return null;
            }
            // At 60 Hz the limit is 110 / 60 × 1.5 + 3, which is about 5.75 m per frame.
            if (impliedDist > MaxSpeedMs * dt * 1.5 + 3.0) { _lastPct = pct; _lastT = t; Reset(); return null; }
            if (onPit && _cur != null) _cur.Valid = false;
            double p0 = _lastPct, p1 = _lastPct + dp;
            // Takes every bin boundary in (p0, p1]; a boundary where b % n is 0 is the start line.
            int bLo = (int)System.Math.Floor(p0 * _n) + 1, bHi = (int)System.Math.Floor(p1 * _n);
            for (int b = bLo; b <= bHi; b++)
            {
                double th = (b / (double)_n - p0) / dp;
                double tCross = _lastT + th * dt;
                int bm = b % _n;
                if (bm == 0)
                {
                    // The first line crossing only opens a lap.
                    if (_cur != null && !double.IsNaN(_lapStartT))
                    {
                        _cur.LapTimeS = tCross - _lapStartT;
                        FillGaps(_cur);
                        // Any bin still empty after gap filling makes the lap invalid.
                        if (_cur.Filled() < _n) _cur.Valid = false;
                        completed = _cur;
                    }
                    _cur = new PosTrace(_n, _len) { Car = Car };
                    _lapStartT = tCross;
                    _cur.T[0] = 0;
                    if (onPit) _cur.Valid = false;
                }
                else
                {
                    // Bins crossed before the first line crossing are skipped.
                    if (_cur == null) continue;
                    _cur.T[bm] = tCross - _lapStartT;
                }
            }
            _lastPct = pct; _lastT = t;
            return completed;
        }

        static void FillGaps(PosTrace p)
        {
            int j = 0;
            while (j < p.N)
            {
                if (!double.IsNaN(p.T[j])) { j++; continue; }
                int k = j;
                while (k < p.N && double.IsNaN(p.T[k])) k++;
                // A gap running to the end of the lap closes on the lap time.
                double end = k < p.N ? p.T[k] : p.LapTimeS;
                // Only gaps of up to 6 bins are filled, linearly. With T[4]=10, T[7]=10.6 and bins
                // 5 and 6 empty, they get 10.2 and 10.4.
                if (j > 0 && k - j <= 6)
                {
                    double start = p.T[j - 1];
                    for (int m = j; m < k; m++) p.T[m] = start + (end - start) * (m - j + 1) / (k - j + 1);
                }
                j = k;
            }
        }
    }
}
