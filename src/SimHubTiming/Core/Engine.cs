/*
 * Defines the plain data shapes the timing code shares. DriverInfo holds a car's identity, and
 * TickInput holds one normalised frame of per-car arrays indexed by car index, filled by both the
 * demo and the iRacing reader. PropertyTable turns a TimingHub into a flat list of named getters.
 * Each getter reads hub.View when called, so the list is built once and keeps reporting whatever
 * view is current. Row getters cover the first MaxRows rows of the view, and role getters find the
 * first row with a given role that has a car.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanreTia.SimHubTiming.Core
{
    /// <summary>
    /// One car's identity as reported by the session info.
    /// </summary>
    public class DriverInfo
    {
        public int CarIdx;
        public string Name = "";
        public string CarNumber = "";
        public int ClassId;
        public bool IsPaceCar;
        public bool IsSpectator;
    }

    /// <summary>
    /// One frame from the sim, already normalised into plain arrays. The engine never
    /// sees an iRacing object — demo mode and the real thing produce the same shape.
    /// </summary>
    public class TickInput
    {
        public double SessionTime;
        public int PlayerIdx = -1;
        public double[] LapPct = new double[0];          // -1 = not on track
        public bool[] OnPitRoad = new bool[0];
        public int[] Position = new int[0];               // overall, 1-based
        public int[] ClassPosition = new int[0];          // 1-based within class
        public int[] Lap = new int[0];
        public double[] LastLapTime = new double[0];      // -1 = unknown/invalid
        public double[] EstTime = new double[0];          // estimated lap for current progress
        public double[] F2Time = new double[0];           // relative to leader, -1 unknown
        public Dictionary<int, DriverInfo> Drivers = new Dictionary<int, DriverInfo>();
        public double[] SectorStarts = new[] { 0.0 };
        public double EstLapTime;
        public string SessionKey = "";
        public string SessionType = "";
        public string TrackName = "";
        public bool? PlayerOnTrack;
        public bool IsReplay;
        public string SourceLabel = "";

        /// <summary>
        /// Bounds-checked array read: a null array or out-of-range index gives dflt, so consumers
        /// can cope with empty arrays from missing telemetry.
        /// </summary>
        public static T At<T>(T[] a, int i, T dflt) => (a != null && i >= 0 && i < a.Length) ? a[i] : dflt;
    }

    /// <summary>
    /// Builds the list of named property getters that expose the hub's current timing view.
    /// </summary>
    public static class PropertyTable
    {
        /// <summary>
        /// Number of row slots exposed; rows beyond this count get no properties.
        /// </summary>
        public const int MaxRows = 4;

        public static List<KeyValuePair<string, Func<object>>> Build(TimingHub hub)
        {
            var properties = new List<KeyValuePair<string, Func<object>>>();
            Action<string, Func<object>> add = (n, f) => properties.Add(new KeyValuePair<string, Func<object>>(n, f));
            // The view is fetched on every call rather than captured once, so getters always see
            // the hub's latest view.
            Func<TimingView> V = () => hub.View;

            add("Connected", () => V().Connected);
            add("DemoMode", () => hub.DemoRunning);
            // A licence lock message takes precedence; otherwise the status is blank while
            // connected.
            add("Status", () => hub.LicenceLock ?? (V().Connected ? "" : V().Status));
            add("Licensed", () => hub.LicenceLock == null);
            // Demo mode takes precedence over both the lock message and the badge.
            add("LicenceText", () => hub.DemoRunning ? "DEMO DATA" : (hub.LicenceLock ?? hub.LicenceBadge));
            add("Title", () => V().Title);
            add("Source", () => V().Source);
            add("SectorCount", () => V().Connected ? V().SectorCount : 0);
            add("CurrentSector", () => V().CurrentSector);
            add("RowCount", () => V().Rows.Count);

            for (int i = 0; i < MaxRows; i++)
            {
                // Copy of the loop counter. The lambdas capture variables, and a C# for loop
                // shares one variable across iterations, so without this copy every getter would
                // see MaxRows.
                int idx = i;
                // Null when the view has fewer rows; every row getter then returns null or false.
                Func<RowView> R = () => { var x = V(); return idx < x.Rows.Count ? x.Rows[idx] : null; };
                string p = "Row" + (idx + 1) + ".";
                add(p + "Visible", () => R() != null);
                add(p + "Role", () => R()?.Role);
                add(p + "RoleText", () => R()?.RoleText);
                add(p + "RoleColor", () => R()?.RoleColor);
                add(p + "IsYou", () => R()?.IsYou ?? false);
                add(p + "HasCar", () => R()?.HasCar ?? false);
                add(p + "Position", () => R()?.Position);
                add(p + "Number", () => R()?.Number);
                add(p + "Name", () => R()?.Name);
                add(p + "NameColor", () => R()?.NameColor);
                add(p + "GapText", () => R()?.Gap.Text);
                add(p + "GapColor", () => R()?.Gap.Color);
                add(p + "LastLapText", () => R()?.LastLap.Text);
                add(p + "LastLapColor", () => R()?.LastLap.Color);
                for (int s = 0; s < TimingEngine.MaxSectors; s++)
                {
                    int si = s;
                    // Sector getters return null when the row has fewer sectors than MaxSectors,
                    // and Time is rounded to three decimals.
                    add(p + "S" + (si + 1) + "Text", () => { var r = R(); return r != null && si < r.Sectors.Length ? r.Sectors[si].Text : null; });
                    add(p + "S" + (si + 1) + "Color", () => { var r = R(); return r != null && si < r.Sectors.Length ? r.Sectors[si].Color : null; });
                    add(p + "S" + (si + 1) + "Delta", () => { var r = R(); return r != null && si < r.SectorDelta.Length ? r.SectorDelta[si] : (double?)null; });
                    add(p + "S" + (si + 1) + "Time", () => { var r = R(); return r != null && si < r.SectorTime.Length && r.SectorTime[si].HasValue ? (double?)Math.Round(r.SectorTime[si].Value, 3) : (double?)null; });
                }
            }

            // Each role getter picks the first row with that role that holds a car; rows without a
            // car are ignored.
            foreach (string role in new[] { "Leader", "Ahead", "You", "Behind" })
            {
                string r = role;
                Func<RowView> R = () => V().Rows.FirstOrDefault(x => x.Role == r && x.HasCar);
                string p = role + ".";
                add(p + "Present", () => R() != null);
                add(p + "Name", () => R()?.Name);
                add(p + "Position", () => R()?.Position);
                add(p + "GapText", () => R()?.Gap.Text);
                add(p + "LastLap", () => R()?.LastLapSeconds);
                // Role groups get only Delta and Time for each sector, without Text and Color.
                AddSectors(add, p, R, textToo: false);
            }
            return properties;
        }

        /// <summary>
        /// textToo adds per-sector Text and Color; Delta and Time are always added.
        /// </summary>
        private static void AddSectors(Action<string, Func<object>> add, string p, Func<RowView> R, bool textToo = true)
        {
            for (int s = 0; s < TimingEngine.MaxSectors; s++)
            {
                int si = s;
                string name = p + "S" + (si + 1);
                if (textToo)
                {
                    add(name + "Text", () => { var r = R(); return r != null && si < r.Sectors.Length ? r.Sectors[si].Text : null; });
                    add(name + "Color", () => { var r = R(); return r != null && si < r.Sectors.Length ? r.Sectors[si].Color : null; });
                }
                add(name + "Delta", () => { var r = R(); return r != null && si < r.SectorDelta.Length ? r.SectorDelta[si] : (double?)null; });
                add(name + "Time", () => { var r = R(); return r != null && si < r.SectorTime.Length && r.SectorTime[si].HasValue ? (double?)Math.Round(r.SectorTime[si].Value, 3) : (double?)null; });
            }
        }
    }
}
