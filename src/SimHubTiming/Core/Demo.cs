/*
 * Simulates a short race for demo mode and turns each step into the same TickInput shape the
 * iRacing reader produces. DemoSource fixes each car's pace, sector bias and grid stagger, and
 * picks the car that pits and the car that gets towed, all in its constructor. Step then advances
 * simulated time, moves each car across sector boundaries using memoised random sector times,
 * records lap times at line crossings and ranks the cars by distance. IRacingRawReader pulls
 * telemetry and session data out of an untyped object by reflection. It caches the session-derived
 * fields and refreshes them only when the session object or session number changes, or two seconds
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace LanreTia.SimHubTiming.Core
{
    /// <summary>
    /// Generates TickInput steps for demo mode. The race is actually simulated: cars have
    /// base pace with sector flavour, move around the lap, one of them pits, one gets
    /// towed off track.
    /// </summary>
    public class DemoSource
    {
        /// <summary>
        /// Start fraction of each sector along the lap. SecLen adds 1.0 as the closing boundary,
        /// which gives lengths 0.31, 0.36 and 0.33. The same array is handed out as
        /// TickInput.SectorStarts.
        /// </summary>
        public static readonly double[] Sectors = { 0.0, 0.31, 0.67 };
        /// <summary>
        /// Name and car-number pairs, picked by car index modulo the table size, so fields larger
        /// than twelve reuse entries.
        /// </summary>
        private static readonly string[][] Names = {
            new[]{"Sam Carter","7"}, new[]{"Max Lindqvist","11"}, new[]{"Tom Haversham","23"},
            new[]{"Luca Bianchi","4"}, new[]{"Ana Ferreira","88"}, new[]{"Jules Moreau","16"},
            new[]{"Kenji Sato","31"}, new[]{"Oliver Grant","55"}, new[]{"Ewan McLeod","9"},
            new[]{"Sofia Novak","42"}, new[]{"Pieter de Vries","19"}, new[]{"Ruby Clarke","27"},
        };

        private readonly int _n;
        private readonly Random _rng;
        /// <summary>
        /// Lap time in seconds at base pace, per car.
        /// </summary>
        private readonly double[] _base;
        /// <summary>
        /// Per car and sector, a time offset in seconds added to every sector time.
        /// </summary>
        private readonly double[][] _bias;
        /// <summary>
        /// Starts negative, so reaching zero is the first crossing of the start line; the integer
        /// part counts completed laps.
        /// </summary>
        private readonly double[] _dist;  // laps run (float)
        /// <summary>
        /// Car indices chosen in the constructor: one makes a pit stop across laps 3 and 4, the
        /// other is towed once it reaches 5.40 laps.
        /// </summary>
        private readonly int _pitter, _towed;
        /// <summary>
        /// Session time at which a running tow ends; null when no tow is in progress. _towDone
        /// prevents a second tow.
        /// </summary>
        private double? _towUntil;
        private bool _towDone;
        /// <summary>
        /// Memoised sector times, keyed by car, lap and sector (see SectorTime).
        /// </summary>
        private readonly Dictionary<long, double> _cache = new Dictionary<long, double>();
        /// <summary>
        /// Lap times in seconds, -1 until the car completes a timed lap.
        /// </summary>
        private readonly double[] _lastLap, _bestLap;
        /// <summary>
        /// Session time of the car's last line crossing. It is null until the first crossing, which
        /// therefore yields no lap time.
        /// </summary>
        private readonly double?[] _lapStart;
        private readonly Dictionary<int, DriverInfo> _drivers = new Dictionary<int, DriverInfo>();

        /// <summary>
        /// Simulated session time in seconds, advanced only by Step.
        /// </summary>
        public double T { get; private set; }

        public DemoSource(int seed = 7, int numCars = 12)
        {
            _n = numCars;
            // A fixed seed gives the same paces, grid and chosen cars on every run with the same
            // arguments.
            _rng = new Random(seed);
            _base = new double[_n];
            _bias = new double[_n][];
            for (int c = 0; c < _n; c++)
            {
                // Base pace is 92 s plus a uniform offset in [-1.2, 1.2) s; car 0 is made 0.15 s
                // faster.
                _base[c] = 92.0 + (_rng.NextDouble() * 2.4 - 1.2) + (c == 0 ? -0.15 : 0.0);
                // One bias per sector, uniform in [-0.25, 0.25) s.
                _bias[c] = Sectors.Select(_ => _rng.NextDouble() * 0.5 - 0.25).ToArray();
            }
            // Random grid order, then car 0 is moved to the middle slot; with 12 cars it sits at
            // index 6.
            var order = Enumerable.Range(0, _n).OrderBy(_ => _rng.Next()).ToList();
            order.Remove(0);
            order.Insert(_n / 2, 0);
            _dist = new double[_n];
            // Each grid slot starts 0.006 lap further behind the line: slot 0 at 0, slot 11 at
            // -0.066.
            for (int i = 0; i < order.Count; i++) _dist[order[i]] = -i * 0.006;
            // Cars whose index is a positive multiple of 4 go in class 2 and all others in class
            // 1; with 12 cars that means cars 4 and 8.
            for (int c = 0; c < _n; c++)
                _drivers[c] = new DriverInfo
                {
                    CarIdx = c,
                    Name = Names[c % Names.Length][0],
                    CarNumber = Names[c % Names.Length][1],
                    ClassId = (c == 0 || c % 4 != 0) ? 1 : 2,
                };
            // The pitting car is the one gridded directly ahead of car 0, and the towed car is the
            // last on the grid.
            _pitter = order[_n / 2 - 1];
            _towed = order[_n - 1];
            // -1 matches TickInput's "unknown" value for lap times.
            _lastLap = Enumerable.Repeat(-1.0, _n).ToArray();
            _bestLap = Enumerable.Repeat(-1.0, _n).ToArray();
            _lapStart = new double?[_n];
        }

        private double SecLen(int s)
        {
            // Sector s runs from its own start to the next start, or to 1.0 for the last sector; s
            // must be a valid index into Sectors.
            var b = Sectors.Concat(new[] { 1.0 }).ToArray();
            return b[s + 1] - b[s];
        }

        private double Gauss()
        {
            // Box–Muller transform for a standard normal value. u1 is drawn from (0, 1], so
            // Math.Log never sees zero.
            double u1 = 1.0 - _rng.NextDouble(), u2 = _rng.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2 * Math.PI * u2);
        }

        private double SectorTime(int car, int lap, int s)
        {
            // The key packs car, lap and sector, with the lap offset by 1000 so negative laps stay
            // non-negative. Car 2, lap 3, sector 1 gives (200000 + 1003) * 10 + 1 = 2010031. Keys
            // stay unique while the sector is below 10 and lap + 1000 is below 100000.
            long key = ((long)car * 100000 + (lap + 1000)) * 10 + s;
            // Caching fixes each sector's time once, so a car keeps a constant speed through a
            // sector however many steps that takes.
            if (!_cache.TryGetValue(key, out var v))
            {
                // The car's share of its pace for this sector, plus its sector bias, plus noise
                // with a 0.18 s standard deviation.
                v = _base[car] * SecLen(s) + _bias[car][s] + Gauss() * 0.18;
                // The pit stop adds 22 s to the pitter's last sector of lap 3 and 6 s to its first
                // sector of lap 4, covering the window InPit reports.
                if (car == _pitter && lap == 3 && s == 2) v += 22.0;
                if (car == _pitter && lap == 4 && s == 0) v += 6.0;
                _cache[key] = v;
            }
            return v;
        }

        /// <summary>
        /// Pit-road flag for the pitter only, from 0.85 of lap 3 to 0.08 of lap 4.
        /// </summary>
        private bool InPit(int car, int lap, double pct)
            => car == _pitter && ((lap == 3 && pct > 0.85) || (lap == 4 && pct < 0.08));

        public TickInput Step(double dt)
        {
            // dt is clamped to [0, 1] s, so a long pause moves cars at most one second.
            dt = Math.Min(Math.Max(dt, 0.0), 1.0);
            T += dt;

            for (int k = 0; k < _n; k++)
            {
                // While the tow runs, the car stays frozen at its distance.
                if (k == _towed && _towUntil.HasValue)
                {
                    if (T < _towUntil.Value) continue;
                    _towUntil = null; _towDone = true;
                    // Rejoins at 90 % of the lap before, a lap down; 5.42 becomes 4.9.
                    _dist[k] = Math.Floor(_dist[k]) - 1 + 0.9;
                }
                // Integrates distance over dt one sector boundary at a time, because speed changes
                // at each boundary.
                double dist = _dist[k], rem = dt;
                while (rem > 1e-9)
                {
                    int lp = (int)Math.Floor(dist);
                    double frac = dist - lp;
                    int s = 0;
                    // Picks the last sector whose start the fraction has reached.
                    for (int i = 0; i < Sectors.Length; i++) if (frac >= Sectors[i]) s = i;
                    double nb = s + 1 < Sectors.Length ? Sectors[s + 1] : 1.0;
                    // Speed in laps per second. Before the first line crossing (negative
                    // distance), the car moves at plain base pace instead.
                    double v = SecLen(s) / SectorTime(k, lp, s);
                    if (dist < 0) v = 1.0 / _base[k];
                    // Time needed to reach the next boundary. If it exceeds what remains of dt,
                    // the car simply advances and the loop ends.
                    double toB = (lp + nb - dist) / v;
                    if (toB > rem) { dist += v * rem; rem = 0; continue; }
                    // Places the car a hair past the boundary, so the next pass sees the next
                    // sector instead of landing back on this one.
                    dist = lp + nb + 1e-9;
                    rem -= toB;
                    if (nb >= 1.0)
                    {
                        // The crossing time is interpolated inside the step by subtracting the
                        // time left in dt from the step's end time.
                        double finishT = T - rem;
                        // The first crossing only starts the clock; each later crossing yields a
                        // lap time and may update the best.
                        if (_lapStart[k].HasValue)
                        {
                            double lt = finishT - _lapStart[k].Value;
                            _lastLap[k] = lt;
                            if (_bestLap[k] < 0 || lt < _bestLap[k]) _bestLap[k] = lt;
                        }
                        _lapStart[k] = finishT;
                    }
                }
                _dist[k] = dist;
                // Fires once, though the car passes 5.40–5.45 again after the tow. At about 0.011
                // lap per second, one tick can't jump that 0.05 window.
                if (k == _towed && !_towDone && !_towUntil.HasValue && dist > 5.4 && dist < 5.45)
                    _towUntil = T + 20.0;
            }

            // positions
            var ranking = Enumerable.Range(0, _n).OrderByDescending(c => _dist[c]).ToList();
            var pos = new int[_n];
            var cls = new int[_n];
            var counter = new Dictionary<int, int>();
            // Overall position follows the ranking order. Class position counts cars of the same
            // class met so far in that order, so the first class 2 car in the ranking gets 1.
            for (int i = 0; i < ranking.Count; i++)
            {
                int car = ranking[i];
                pos[car] = i + 1;
                int cl = _drivers[car].ClassId;
                counter.TryGetValue(cl, out int c0);
                counter[cl] = c0 + 1;
                cls[car] = c0 + 1;
            }

            // Leader distance and mean base pace turn lap differences into seconds for F2Time
            // below.
            double leaderDist = _dist[ranking[0]];
            double avgBase = _base.Average();

            // The player is car 0, and its base pace is reported as the estimated lap time.
            // LastLapTime is a copy, so later steps leave a returned input unchanged. Drivers and
            // SectorStarts are the source's own instances.
            var input = new TickInput
            {
                SessionTime = T,
                PlayerIdx = 0,
                Drivers = _drivers,
                SectorStarts = Sectors,
                EstLapTime = _base[0],
                SessionKey = "demo",
                SessionType = "Race",
                TrackName = "Demo Raceway",
                PlayerOnTrack = true,
                SourceLabel = "DEMO DATA (made-up race, not iRacing)",
                LapPct = new double[_n],
                OnPitRoad = new bool[_n],
                Position = pos,
                ClassPosition = cls,
                Lap = new int[_n],
                LastLapTime = (double[])_lastLap.Clone(),
                EstTime = new double[_n],
                F2Time = new double[_n],
            };

            for (int c = 0; c < _n; c++)
            {
                double dist = _dist[c];
                // A car under tow reports -1, the not-on-track value, and is not on pit road.
                if (c == _towed && _towUntil.HasValue)
                {
                    input.LapPct[c] = -1;
                    input.OnPitRoad[c] = false;
                }
                else
                {
                    double frac = dist - Math.Floor(dist);
                    input.LapPct[c] = frac;
                    input.OnPitRoad[c] = InPit(c, (int)Math.Floor(dist), frac);
                }
                // Lap number is completed laps plus one, floored at 0, so cars still behind the
                // start line show lap 0.
                input.Lap[c] = Math.Max(0, (int)Math.Floor(dist) + 1);
                // The player's pace is used for every car; a towed car's -1 is clamped to 0 first.
                input.EstTime[c] = Math.Max(0.0, input.LapPct[c]) * _base[0];
                // Gap to the leader in seconds: 0.5 lap behind with a 92 s average pace gives 46
                // s, and the leader gets 0.
                input.F2Time[c] = (leaderDist - dist) * avgBase;
            }
            return input;
        }
    }

    /// <summary>
    /// Turns SimHub's iRacing data model into TickInput, caching the expensive bits.
    /// </summary>
    public class IRacingRawReader
    {
        /// <summary>
        /// Reflection cache keyed by type full name and property name. A null entry records a
        /// property that doesn't exist, so it is not looked up again.
        /// </summary>
        private readonly Dictionary<string, PropertyInfo> _props = new Dictionary<string, PropertyInfo>();
        /// <summary>
        /// The session-derived fields below are refreshed by ReadSession and copied into every
        /// TickInput until the next refresh.
        /// </summary>
        private object _lastSessionData;
        /// <summary>
        /// These start values can't match a real clock or session number, so the first Read with
        /// session data always refreshes.
        /// </summary>
        private double _sessionCheckedAt = -1e9;
        private int _sessionNumSeen = int.MinValue;
        private double[] _sectors = new[] { 0.0 };
        private Dictionary<int, DriverInfo> _drivers = new Dictionary<int, DriverInfo>();
        private int _driverCarIdx = -1;
        private string _track = "", _sessionType = "", _weekendKey = "";
        private double _estLap;
        /// <summary>
        /// Empty after a successful Read; otherwise it says why Read returned null.
        /// </summary>
        public string LastError = "";

        /// <summary>
        /// Reads a public instance property by name. Returns null for a null object, a missing
        /// property or a getter that throws.
        /// </summary>
        private object Get(object o, string name)
        {
            if (o == null) return null;
            Type t = o.GetType();
            string key = t.FullName + "|" + name;
            if (!_props.TryGetValue(key, out PropertyInfo pi))
            {
                pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                _props[key] = pi;
            }
            try { return pi?.GetValue(o, null); } catch { return null; }
        }

        /// <summary>
        /// Converts with the invariant culture; null or unconvertible values give dflt.
        /// </summary>
        private static double D(object o, double dflt)
        {
            if (o == null) return dflt;
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); } catch { return dflt; }
        }

        /// <summary>
        /// Float and double arrays are copied directly, and other arrays are converted element by
        /// element with dflt for bad entries. Anything that is not an array gives an empty array.
        /// </summary>
        private static double[] Doubles(object o, double dflt)
        {
            if (o is float[] f)
            {
                var r = new double[f.Length];
                for (int i = 0; i < f.Length; i++) r[i] = f[i];
                return r;
            }
            if (o is double[] d) return (double[])d.Clone();
            if (o is Array arr)
            {
                var r = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++) r[i] = D(arr.GetValue(i), dflt);
                return r;
            }
            return new double[0];
        }

        private static int[] Ints(object o)
        {
            var d = Doubles(o, 0);
            var r = new int[d.Length];
            // The cast truncates toward zero, so 2.9 becomes 2.
            for (int i = 0; i < d.Length; i++) r[i] = (int)d[i];
            return r;
        }

        private static bool[] Bools(object o)
        {
            if (o is bool[] b) return (bool[])b.Clone();
            var d = Doubles(o, 0);
            var r = new bool[d.Length];
            // Any non-zero value counts as true.
            for (int i = 0; i < d.Length; i++) r[i] = d[i] != 0;
            return r;
        }

        private static bool TryTel(IDictionary<string, object> tel, string k, out object v)
        {
            v = null;
            // True only when the key exists and its value is non-null.
            return tel.TryGetValue(k, out v) && v != null;
        }

        /// <summary>
        /// Returns null and sets LastError when raw is null, lacks a telemetry dictionary, lacks
        /// either required channel, or any step throws. Absent optional channels become empty
        /// arrays, which TickInput.At reads as defaults.
        /// </summary>
        public TickInput Read(object raw, double sessionClock)
        {
            try
            {
                var telObj = Get(raw, "Telemetry");
                if (!(telObj is IDictionary<string, object> tel))
                {
                    LastError = raw == null ? "no raw data" : "raw data has no Telemetry dictionary (" + raw.GetType().FullName + ")";
                    return null;
                }
                if (!TryTel(tel, "CarIdxLapDistPct", out var cld) || !TryTel(tel, "SessionTime", out var st))
                {
                    LastError = "telemetry lacks CarIdxLapDistPct/SessionTime";
                    return null;
                }
                // A missing or unreadable SessionNum counts as session 0.
                int sessionNum = (int)D(tel.TryGetValue("SessionNum", out var snv) ? snv : null, 0);
                var sdObj = Get(raw, "SessionData");
                // Session info is re-read when the object instance changes, the session number
                // changes, or sessionClock has moved on more than 2 s since the last read. Without
                // session data, the earlier values stay in use.
                if (sdObj != null && (!ReferenceEquals(sdObj, _lastSessionData) || sessionNum != _sessionNumSeen || sessionClock - _sessionCheckedAt > 2.0))
                {
                    ReadSession(sdObj, sessionNum);
                    _lastSessionData = sdObj;
                    _sessionNumSeen = sessionNum;
                    _sessionCheckedAt = sessionClock;
                }

                var input = new TickInput
                {
                    SessionTime = D(st, 0),
                    LapPct = Doubles(cld, -1),
                };
                input.OnPitRoad = TryTel(tel, "CarIdxOnPitRoad", out var op) ? Bools(op) : new bool[0];
                input.Position = TryTel(tel, "CarIdxPosition", out var po) ? Ints(po) : new int[0];
                input.ClassPosition = TryTel(tel, "CarIdxClassPosition", out var cp) ? Ints(cp) : new int[0];
                input.Lap = TryTel(tel, "CarIdxLap", out var lp) ? Ints(lp) : new int[0];
                input.LastLapTime = TryTel(tel, "CarIdxLastLapTime", out var ll) ? Doubles(ll, -1) : new double[0];
                input.EstTime = TryTel(tel, "CarIdxEstTime", out var et) ? Doubles(et, 0) : new double[0];
                input.F2Time = TryTel(tel, "CarIdxF2Time", out var f2) ? Doubles(f2, -1) : new double[0];
                input.Drivers = _drivers;
                input.SectorStarts = _sectors;
                input.EstLapTime = _estLap;
                // The key changes whenever the weekend's session IDs or the session number change.
                input.SessionKey = _weekendKey + "/" + sessionNum;
                input.SessionType = _sessionType;
                input.TrackName = _track;
                input.IsReplay = TryTel(tel, "IsReplayPlaying", out var rp) && D(rp, 0) != 0;
                input.SourceLabel = "iRacing telemetry via SimHub";
                int p = TryTel(tel, "PlayerCarIdx", out var pcv) ? (int)D(pcv, -1) : -1;
                // Falls back to the driver car index from session info when telemetry has no
                // usable PlayerCarIdx.
                input.PlayerIdx = p >= 0 ? p : _driverCarIdx;
                // Stays null when IsOnTrack is absent; a non-zero IsInGarage forces false either
                // way.
                bool? onTrack = null;
                if (TryTel(tel, "IsOnTrack", out var oot)) onTrack = D(oot, 0) != 0;
                if (TryTel(tel, "IsInGarage", out var igv) && D(igv, 0) != 0) onTrack = false;
                input.PlayerOnTrack = onTrack;
                LastError = "";
                return input;
            }
            catch (Exception ex)
            {
                LastError = "raw read: " + ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        private void ReadSession(object sd, int sessionNum)
        {
            var split = Get(sd, "SplitTimeInfo");
            var secs = Get(split, "Sectors") as System.Collections.IEnumerable;
            var starts = new List<double>();
            if (secs != null) foreach (var s in secs) starts.Add(D(Get(s, "SectorStartPct"), -1));
            // A missing SectorStartPct is stored as -1. With no sectors listed, the lap is treated
            // as one sector starting at 0.
            _sectors = starts.Count > 0 ? starts.ToArray() : new[] { 0.0 };

            var di = Get(sd, "DriverInfo");
            _estLap = D(Get(di, "DriverCarEstLapTime"), 0);
            _driverCarIdx = (int)D(Get(di, "DriverCarIdx"), -1);
            // A fresh dictionary is built and swapped in, so dictionaries already handed to
            // earlier TickInputs are left as they were. Entries without a CarIdx are skipped, and
            // a repeated index keeps the last entry.
            var drivers = new Dictionary<int, DriverInfo>();
            var ds = Get(di, "Drivers") as System.Collections.IEnumerable;
            if (ds != null)
                foreach (var d in ds)
                {
                    int idx = (int)D(Get(d, "CarIdx"), -1);
                    if (idx < 0) continue;
                    drivers[idx] = new DriverInfo
                    {
                        CarIdx = idx,
                        Name = Convert.ToString(Get(d, "UserName") ?? "", CultureInfo.InvariantCulture),
                        CarNumber = Convert.ToString(Get(d, "CarNumber") ?? "", CultureInfo.InvariantCulture),
                        ClassId = (int)D(Get(d, "CarClassID"), 0),
                        IsPaceCar = D(Get(d, "CarIsPaceCar"), 0) != 0,
                        IsSpectator = D(Get(d, "IsSpectator"), 0) != 0,
                    };
                }
            _drivers = drivers;

            var wi = Get(sd, "WeekendInfo");
            _track = Convert.ToString(Get(wi, "TrackDisplayName") ?? "", CultureInfo.InvariantCulture);
            // Built from the two session IDs, each 0 when absent.
            _weekendKey = D(Get(wi, "SessionID"), 0) + "/" + D(Get(wi, "SubSessionID"), 0);
            // Left empty unless a listed session matches sessionNum; if several match, the last
            // one wins.
            _sessionType = "";
            var sis = Get(Get(sd, "SessionInfo"), "Sessions") as System.Collections.IEnumerable;
            if (sis != null)
                foreach (var s in sis)
                    if ((int)D(Get(s, "SessionNum"), -999) == sessionNum)
                        _sessionType = Convert.ToString(Get(s, "SessionType") ?? "", CultureInfo.InvariantCulture);
        }
    }
}
