/*
 * Holds the data types for brake-zone coaching and best-lap storage. CoachSettings carries the
 * thresholds, ZoneStats the per-zone measurements and deltas against a reference, and LapRecord a
 * lap sampled into distance bins. BestLapFile holds the property form of a saved lap. NetModel
 * describes how another car's position updates are delivered in simulation. BestLapFile.From
 * copies a live lap so the saved file holds its own arrays, and ToLap turns a loaded file back
 * into a LapRecord with every bin marked filled.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanreTia.Threshold.Core
{
    /// <summary>Thresholds for detecting and judging brake zones.</summary>
    public class CoachSettings
    {
        public double BrakeOnPct { get; set; } = 10;
        public double BrakeOffPct { get; set; } = 3;
        public double BrakeOffHoldS { get; set; } = 0.20;
        public double MinPeakPct { get; set; } = 25;
        public double MinZoneS { get; set; } = 0.15;
        public double OverPeakPct { get; set; } = 95;
        public double OverPeakWarnS { get; set; } = 0.25;
        public double SoftPeakPct { get; set; } = 75;
        public double SoftPeakMinEntryKmh { get; set; } = 150;
        public double SnapReleaseS { get; set; } = 0.25;
        public double PointToleranceM { get; set; } = 8;
        public double MatchWindowM { get; set; } = 120;
    }
    public class ZoneStats
    {
        public int RefIndex = -1;   // matching zone of the reference lap
        public int Order;
        public string Verdict = "";
        public string VerdictColor = Colors.Off;

        public double StartPct, EndPct;
        public double PeakPct;
        public double TimeOver90, TimeOver95;
        public double ReleaseS;
        public double EntryKmh, MinKmh;

        // diff against the reference (our time - theirs)
        public double DurationS, PeakAtS;
        public double? PointDeltaM;
        public double? PeakDelta;
        public double? ReleaseDeltaS;
        public double? MinKmhDelta;
        public double? TimeDeltaS;

        /// <summary>
        /// MemberwiseClone copies shallowly, but every field here is a value type, a nullable value
        /// or a string, so a clone shares nothing mutable.
        /// </summary>
        public ZoneStats Clone() { return (ZoneStats)MemberwiseClone(); }
    }

    public class LapRecord
    {
        /// <summary>
        /// Each lap is split into this many slots; Filled records which slots have received data.
        /// </summary>
        public const int Bins = 1000;
        public float[] Brake = new float[Bins], Throttle = new float[Bins], Speed = new float[Bins], Time = new float[Bins];
        public bool[] Filled = new bool[Bins];
        public double LapTimeS;
        public List<ZoneStats> Zones = new List<ZoneStats>();
        public bool Valid = true;
        /// <summary>
        /// Counts filled slots, so the result runs from 0 to Bins.
        /// </summary>
        public int Coverage() { int n = 0; for (int i = 0; i < Bins; i++) if (Filled[i]) n++; return n; }
    }
    public class BestLapFile
    {
        public int Format { get; set; } = 1;
        public string Car { get; set; }
        public string Track { get; set; }
        public double TrackLengthM { get; set; }
        public double LapTimeS { get; set; }
        public string SavedUtc { get; set; }
        public float[] Brake { get; set; }
        public float[] Throttle { get; set; }
        public float[] Speed { get; set; }
        public float[] Time { get; set; }
        public List<ZoneStats> Zones { get; set; }
        public static BestLapFile From(LapRecord l, string car, string track, double len)
        {
            // Clones each array and zone so that later changes to the live lap do not reach the
            // saved copy. SavedUtc uses the round-trip "o" format.
            return new BestLapFile {
                Car = car, Track = track, TrackLengthM = len, LapTimeS = l.LapTimeS,
                SavedUtc = DateTime.UtcNow.ToString("o"),
                Brake = (float[])l.Brake.Clone(), Throttle = (float[])l.Throttle.Clone(),
                Speed = (float[])l.Speed.Clone(), Time = (float[])l.Time.Clone(),
                Zones = l.Zones.ConvertAll(z => z.Clone())
            };
        }
        public LapRecord ToLap()
        {
            // A null Zones list becomes an empty one.
            var l = new LapRecord { LapTimeS = LapTimeS, Zones = Zones ?? new List<ZoneStats>() };
            // The file's arrays are adopted, not copied, and only when Brake has exactly Bins
            // entries; otherwise the lap keeps its zeroed arrays.
            if (Brake != null && Brake.Length == LapRecord.Bins) { l.Brake = Brake; l.Throttle = Throttle; l.Speed = Speed; l.Time = Time; }
            // Every bin is marked filled even when the arrays were not adopted, so Coverage of a
            // loaded lap is always Bins.
            for (int i = 0; i < LapRecord.Bins; i++) l.Filled[i] = true;
            return l;
        }
    }

    /// <summary>Network model for the simulated position updates of another car.</summary>
    public class NetModel
    {
        public string Name = "";
        public double RateHz = 20, LatencyS = 0.10, JitterS = 0;
        public bool Direct, Interpolate;
        public double InterpDelayS = 0.10, BlendS = 0.1;
        /// <summary>
        /// Loss and NoiseM default to zero, so a freshly created model has no loss or noise.
        /// </summary>
        public double Loss = 0, NoiseM = 0;
    }
}
