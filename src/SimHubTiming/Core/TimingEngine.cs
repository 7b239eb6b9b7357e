/*
 * Chooses which cars to show around the player and turns each TickInput plus the tracker's sector
 * times into display rows. Feed keeps the owned SectorTracker in step with the session and the
 * boundary list. BuildView picks the leader, ahead and behind cars, builds one row for each with
 * Row, and then fills sector deltas against the player's row in FillSectorCells. _rowIdx links
 * each row to its car index for the duration of one BuildView. A tick must be fed before BuildView
 * if the view is to include it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanreTia.SimHubTiming.Core
{
    public class TimingSettings
    {
        /// <summary>"position" = P1,P2,... ; "relative" = by lap distance around the track.</summary>
        public string Mode { get; set; } = "position";
        public bool ShowLeader { get; set; } = true;
        public bool ShowAhead { get; set; } = true;
        public bool ShowBehind { get; set; } = true;
        /// <summary>
        /// Also switches every position lookup and the leader to class positions.
        /// </summary>
        public bool SameClassOnly { get; set; } = false;
        public bool HighlightSector { get; set; } = true;
    }

    /// <summary>
    /// The defaults, empty dimmed text, are the look used for missing data.
    /// </summary>
    public class Cell { public string Text = ""; public string Color = Colors.Dim; }

    public class RowView
    {
        public bool HasCar, IsYou;
        public double? LastLapSeconds;
        public string Role = "", RoleText = "", RoleColor = Colors.Fg;
        public string Position = "", Number = "", Name = "", NameColor = Colors.Fg;
        public Cell Gap = new Cell();
        public Cell[] Sectors = new Cell[0];
        public double?[] SectorDelta = new double?[0];   // seconds vs you, signed (+ you're slower); null = no data
        public double?[] SectorTime = new double?[0];    // this car's completed sector time, seconds
        public Cell LastLap = new Cell();
    }

    public class TimingView
    {
        public bool Connected;
        public string Status = "Waiting for iRacing...";
        public string Title = "";
        public int SectorCount = 3;
        public List<RowView> Rows = new List<RowView>();
        public int CurrentSector;   // 0 = none, 1..N
        public bool Demo;
        public string Source = "";
    }

    public static class Colors
    {
        public const string Fg = "#FFE8EAED", Dim = "#FF8A9099", Green = "#FF36D67E", Red = "#FFFF5A5A",
                            Amber = "#FFFFB02E", Leader = "#FFFFD166", Ahead = "#FF5AA9FF", You = "#FFFFFFFF",
                            Behind = "#FFFF9F43";
        /// <summary>
        /// Any role other than Leader, Ahead or Behind gets the You colour.
        /// </summary>
        public static string Role(string r) { return r == "Leader" ? Leader : (r == "Ahead" ? Ahead : (r == "Behind" ? Behind : You)); }
    }

    /// <summary>
    /// Decides WHO to show (and where), per-driver delta is DELEGATED to SectorTracker.
    /// Pure: TickInput in, TimingView out. No SimHub, no threading.
    /// </summary>
    public class TimingEngine
    {
        public const int MaxSectors = 10;
        /// <summary>
        /// Starts with a single boundary at 0.0 until Feed supplies the session's list.
        /// </summary>
        public readonly SectorTracker Tracker = new SectorTracker(new[] { 0.0 });
        public TimingSettings Settings = new TimingSettings();

        /// <summary>
        /// "0" is the key Feed builds for a list holding only 0.0, matching the tracker's initial
        /// boundaries; _sessionKey starts null.
        /// </summary>
        private string _sectorsKey = "0", _sessionKey;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public void Feed(TickInput s)
        {
            // The key uses the round-trip "R" format in the invariant culture. Because SetSectors
            // wipes all car timing, the reset happens only when the raw list or the session key
            // actually differs.
            var key = string.Join(",", s.SectorStarts.Select(x => x.ToString("R", Inv)));
            if (key != _sectorsKey || s.SessionKey != _sessionKey)
            { Tracker.SetSectors(s.SectorStarts); _sectorsKey = key; _sessionKey = s.SessionKey; }
            Tracker.Update(s.SessionTime, s.LapPct, s.OnPitRoad);
        }

        private bool Eligible(TickInput s, int idx, bool sameClass, int playerClass)
        {
            DriverInfo d;
            // Cars with no driver entry, pace cars and spectators are never candidates.
            if (!s.Drivers.TryGetValue(idx, out d) || d.IsPaceCar || d.IsSpectator) return false;
            return !sameClass || d.ClassId == playerClass;
        }
        /// <summary>
        /// A player without a driver entry gets class 0.
        /// </summary>
        private int PlayerClass(TickInput s) { DriverInfo d; return s.Drivers.TryGetValue(s.PlayerIdx, out d) ? d.ClassId : 0; }

        private void ByPosition(TickInput s, bool sameClass, out int? ahead, out int? behind)
        {
            behind = ahead = null;
            var pos = sameClass ? s.ClassPosition : s.Position;
            int pp = TickInput.At(pos, s.PlayerIdx, 0);
            // A player position of 0 or below means no standing, so no neighbours are picked.
            if (pp <= 0) return;
            int pc = PlayerClass(s);
            for (int i = 0; i < pos.Length; i++)
            {
                if (i == s.PlayerIdx || pos[i] <= 0 || !Eligible(s, i, sameClass, pc)) continue;
                // If several cars share a position, the highest index wins.
                if (pos[i] == pp - 1) ahead = i;
                else if (pos[i] == pp + 1) behind = i;
            }
        }

        /// <summary>Nearest cars around the track by lap distance (Relative mode + fallback).</summary>
        private void ByRelative(TickInput s, bool sameClass, out int? ahead, out int? behind)
        {
            behind = ahead = null;
            double me = TickInput.At(s.LapPct, s.PlayerIdx, -1.0);
            if (me < 0) return;
            int pc = PlayerClass(s);
            // Both start at a full lap so that any real distance beats them.
            double bestA = 1.0, bestB = 1.0;
            for (int i = 0; i < s.LapPct.Length; i++)
            {
                double p = s.LapPct[i];
                // Unlike ByPosition, this also skips cars on pit road.
                if (i == s.PlayerIdx || p < 0 || !Eligible(s, i, sameClass, pc) || TickInput.At(s.OnPitRoad, i, false)) continue;
                // C# % keeps the sign of the dividend, hence the +1.0 and the second %. With me at
                // 0.9, a car at 0.1 gives d 0.2 and counts as ahead. A car at 0.7 gives d 0.8, so
                // it is behind by 0.2. A car at d 0 is skipped.
                double d = ((p - me) % 1.0 + 1.0) % 1.0;              // forward distance from me
                if (d > 0 && d <= 0.5 && d < bestA) { bestA = d; ahead = i; }
                else if (d > 0.5 && (1.0 - d) < bestB) { bestB = 1.0 - d; behind = i; }
            }
        }

        private int? Leader(TickInput s, bool sameClass)
        {
            var pos = sameClass ? s.ClassPosition : s.Position;
            int pc = PlayerClass(s);
            for (int i = 0; i < pos.Length; i++)
                if (pos[i] == 1 && Eligible(s, i, sameClass, pc)) return i;
            return null;
        }

        /// <summary>
        /// Gap between two cars in seconds, positive when the other car is AHEAD. In a race
        /// (position mode) the F2 gap is used; otherwise the difference of the estimated
        /// track-position times, wrapped to within half a lap.
        /// </summary>
        private double? GapSeconds(TickInput s, int other)
        {
            int me = s.PlayerIdx;
            // Sessions whose type starts with "race", in any case, use F2 values unless relative
            // mode is chosen.
            if (Settings.Mode != "relative" && s.SessionType.StartsWith("race", StringComparison.OrdinalIgnoreCase))
            {
                double a = TickInput.At(s.F2Time, me, -1.0), b = TickInput.At(s.F2Time, other, -1.0);
                // Both values must be non-negative and not both zero; the result is the player's
                // value minus the other car's.
                if (a >= 0 && b >= 0 && (a > 0 || b > 0)) return a - b;
            }
            if (me < 0 || me >= s.EstTime.Length || other < 0 || other >= s.EstTime.Length || s.EstLapTime <= 0)
                return null;
            double L = s.EstLapTime;
            // The double modulo maps the estimated-time difference into [0, L), and anything past
            // half a lap becomes negative. With L 90, other 5 and me 85, the result is 10. With
            // other 80 and me 5, it is 75, which becomes −15.
            double d = ((s.EstTime[other] - s.EstTime[me]) % L + L) % L;
            if (d > L / 2) d -= L;
            return d;
        }

        private int LapsBetween(TickInput s, int other)
        {
            // Completed laps plus the lap fraction, with a negative fraction counted as 0.
            double mine = TickInput.At(s.Lap, s.PlayerIdx, 0) + Math.Max(0.0, TickInput.At(s.LapPct, s.PlayerIdx, 0.0));
            double theirs = TickInput.At(s.Lap, other, 0) + Math.Max(0.0, TickInput.At(s.LapPct, other, 0.0));
            // Truncation toward zero needs a full lap of difference: 7.1 − 5.9 = 1.2 gives 1,
            // while 4.95 − 5.9 = −0.95 gives 0.
            return (int)(theirs - mine);
        }

        public static string FmtTime(double? t)
        {
            if (t == null || t <= 0) return "—";
            // Converting to decimal first lets a value such as 1.2345 round up to 1.235 as
            // written, which rounding the double directly may not do.
            double x = (double)Math.Round((decimal)t.Value, 3, MidpointRounding.AwayFromZero);
            // Example: 83.456 gives "1:23.456", and 119.9996 rounds first to "2:00.000".
            if (x >= 60) { int m = (int)Math.Floor(x / 60.0); return m + ":" + (x - 60 * m).ToString("00.000", Inv); }
            // Under a minute the time is plain seconds, e.g. 45.2 gives "45.200".
            return x.ToString("0.000", Inv);
        }
        /// <summary>
        /// Zero gets a plus sign: 0 gives "+0.000" and −1.2 gives "-1.200".
        /// </summary>
        public static string FmtDelta(double d) { return (d >= 0 ? "+" : "-") + Math.Abs(d).ToString("0.000", Inv); }
        /// <summary>
        /// A difference within half a millisecond is shown neutral; negative values are green and
        /// positive values red.
        /// </summary>
        public static string DeltaColor(double d) { return Math.Abs(d) < 0.0005 ? Colors.Fg : (d < 0 ? Colors.Green : Colors.Red); }

        private RowView Row(TickInput s, string role, int? idx, int n)
        {
            var r = new RowView { Role = role, RoleColor = Colors.Role(role), IsYou = role == "You" };
            r.RoleText = role == "Leader" ? "\u2666 LEADER" : (role == "Ahead" ? "\u25B2 AHEAD" : (role == "Behind" ? "\u25BC BEHIND" : "\u25CF YOU"));
            r.Sectors = Enumerable.Range(0, n).Select(_ => new Cell { Text = "—", Color = Colors.Dim }).ToArray();
            r.SectorDelta = new double?[n];
            r.SectorTime = new double?[n];
            // A null index produces a placeholder with HasCar false, which FillSectorCells leaves
            // as dashes.
            if (idx == null)
            { r.Name = "— no car in this slot"; r.NameColor = Colors.Dim; r.LastLap = new Cell { Text = "—", Color = Colors.Dim }; return r; }

            int i = idx.Value;
            r.HasCar = true;
            DriverInfo d;
            s.Drivers.TryGetValue(i, out d);
            string nm = d != null && !string.IsNullOrEmpty(d.Name) ? d.Name : ("Car " + i);
            // Names longer than 18 characters become the first 17 plus a dot.
            if (nm.Length > 18) nm = nm.Substring(0, 17) + ".";
            bool inPits = TickInput.At(s.OnPitRoad, i, false);
            r.Name = inPits ? nm + "  (in pits)" : nm;
            r.NameColor = inPits ? Colors.Amber : Colors.Fg;
            r.Number = d != null && !string.IsNullOrEmpty(d.CarNumber) ? "#" + d.CarNumber : "—";
            var pos = Settings.SameClassOnly ? s.ClassPosition : s.Position;
            int p = TickInput.At(pos, i, 0);
            r.Position = p > 0 ? "P" + p : "—";

            CarTiming ct;
            Tracker.Cars.TryGetValue(i, out ct);
            for (int k = 0; k < n; k++)
            {
                SectorResult sr;
                // Only sectors this car has timed in the tracker get a value; the others stay
                // null.
                if (ct != null && ct.LastSectors.TryGetValue(k, out sr) && sr.Time > 0) r.SectorTime[k] = sr.Time;
            }
            double lt = TickInput.At(s.LastLapTime, i, -1.0);
            // The lap time shown comes from the telemetry array, while the amber pit colour comes
            // from the tracker's last lap.
            if (!double.IsNaN(lt) && lt > 0) { r.LastLapSeconds = lt; r.LastLap = new Cell { Text = FmtTime(lt), Color = (ct != null && ct.LastLapPit) ? Colors.Amber : Colors.Fg }; }
            else r.LastLap = new Cell { Text = "—", Color = Colors.Dim };

            if (!r.IsYou)
            {
                // A whole-lap difference takes precedence, e.g. "+1 lap" or "-2 laps"; otherwise
                // the seconds gap is shown with a sign and one decimal.
                int lapsGap = LapsBetween(s, i);
                if (Math.Abs(lapsGap) >= 1) r.Gap = new Cell { Text = (lapsGap > 0 ? "+" : "") + lapsGap + (Math.Abs(lapsGap) == 1 ? " lap" : " laps"), Color = r.RoleColor };
                else { double? g = GapSeconds(s, i); r.Gap = g != null ? new Cell { Text = (g.Value >= 0 ? "+" : "-") + Math.Abs(g.Value).ToString("0.0", Inv) + " s", Color = r.RoleColor } : new Cell { Text = "—", Color = r.RoleColor }; }
            }
            return r;
        }

        private void FillSectorCells(RowView row, RowView you, TickInput s, int n)
        {
            if (!row.HasCar) return;
            for (int k = 0; k < n; k++)
            {
                double? tOther = row.SectorTime[k];
                bool pitted = SectorPit(row, k, s);
                // The player's own row is the reference, so each timed sector shows "0.000".
                if (row.IsYou)
                {
                    if (tOther == null) row.Sectors[k] = new Cell { Text = "—", Color = Colors.Dim };
                    else row.Sectors[k] = new Cell { Text = "0.000", Color = pitted ? Colors.Amber : Colors.Fg };
                    continue;
                }
                double? tYou = you.SectorTime[k];
                // A delta needs both times; if either is missing the cell shows a dash and
                // SectorDelta stays null.
                if (tYou == null || tOther == null) { row.Sectors[k] = new Cell { Text = "—", Color = Colors.Dim }; continue; }
                double d = tYou.Value - tOther.Value;                       // + : you slower
                // Example: yours 31.250 against theirs 30.900 gives +0.350, shown red, or amber if
                // this car's sector included pit road.
                row.SectorDelta[k] = Math.Round(d, 3);
                row.Sectors[k] = new Cell { Text = FmtDelta(d), Color = pitted ? Colors.Amber : DeltaColor(d) };
            }
        }

        private bool SectorPit(RowView row, int k, TickInput s)
        {
            // Row doesn't know its car idx; recover by name+number is fragile, so store it.
            int idx;
            // Placeholder rows never enter _rowIdx, so they count as not pitted.
            if (!_rowIdx.TryGetValue(row, out idx)) return false;
            CarTiming ct; SectorResult sr;
            return Tracker.Cars.TryGetValue(idx, out ct) && ct.LastSectors.TryGetValue(k, out sr) && sr.Pit;
        }
        /// <summary>
        /// Keyed by row reference, filled by the add helper and cleared at the start of each
        /// BuildView.
        /// </summary>
        private readonly Dictionary<RowView, int> _rowIdx = new Dictionary<RowView, int>();

        public TimingView BuildView(TickInput s)
        {
            int n = Tracker.NumSectors;
            _rowIdx.Clear();

            int? ahead, behind, leader;
            bool sameClass = Settings.SameClassOnly;
            // Position mode falls back to lap distance when it finds neither neighbour.
            if (Settings.Mode == "relative") ByRelative(s, sameClass, out ahead, out behind);
            else { ByPosition(s, sameClass, out ahead, out behind); if (ahead == null && behind == null) ByRelative(s, sameClass, out ahead, out behind); }
            leader = Leader(s, sameClass);

            bool leading = leader != null && leader.Value == s.PlayerIdx;
            var rows = new List<RowView>();
            Action<string, int?> add = (role, idx) =>
            {
                var r = Row(s, role, idx, n);
                if (idx != null) _rowIdx[r] = idx.Value;
                rows.Add(r);
            };

            // Rows go in the order Leader, Ahead, You, Behind; there is no leader row when the
            // player leads.
            if (Settings.ShowLeader && leader != null && !leading) add("Leader", leader);
            // Never show the same driver twice when the leader is the car ahead.
            if (Settings.ShowAhead && !(Settings.ShowLeader && leader != null && ahead == leader && !leading)) add("Ahead", ahead);
            // The You row is added unconditionally, as a placeholder if the player index is
            // negative.
            add("You", s.PlayerIdx < 0 ? (int?)null : s.PlayerIdx);
            // Taken right after adding You, so it is the player's row whatever came before.
            var you = rows.Last();
            if (leading) { you.RoleText = "\u25CF YOU \u00B7 LEADER"; you.RoleColor = Colors.Leader; }
            if (Settings.ShowBehind) add("Behind", behind);

            // Every row is filled against the player's row, including the player's own.
            foreach (var r in rows) FillSectorCells(r, you, s, n);

            string mode = Settings.Mode == "relative" ? "Relative" : "Position";
            if (sameClass) mode += " \u00B7 class";
            var title = string.Join(" \u00B7 ", new[] { s.TrackName, s.SessionType, mode }.Where(x => !string.IsNullOrEmpty(x)));
            // hasTelemetry is passed as true, so only replay, pit road, off track or a missing lap
            // fraction hide the sector.
            int? cur = Settings.HighlightSector
                ? SectorTracker.PlayerCurrentSector(
                    s.PlayerIdx >= 0 && s.PlayerIdx < s.LapPct.Length ? (double?)s.LapPct[s.PlayerIdx] : null,
                    Tracker.Boundaries, TickInput.At(s.OnPitRoad, s.PlayerIdx, false),
                    s.PlayerOnTrack, s.IsReplay, true)
                : (int?)null;
            // CurrentSector is 1-based here, with 0 meaning none.
            return new TimingView { Connected = true, Status = "", Title = title, SectorCount = n, Rows = rows,
                                    CurrentSector = cur == null ? 0 : cur.Value + 1, Source = s.SourceLabel };
        }
    }
}
