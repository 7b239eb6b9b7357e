/*
 * Turns one SimHub opponent snapshot into a TickInput and gives each car a slot index kept across
 * calls, so a car stays in the same array position between ticks. Values the snapshot lacks are
 * estimated. Sector boundaries are equal fractions of the lap, and each car's elapsed time is its
 * track fraction times the best or last lap. A snapshot with no cars, or with no car flagged as
 * the player, yields null.
 */
using LanreTia.SimHubTiming.Core;
using GameReaderCommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LanreTia.SimHubTiming
{
    // Approximate fallback: iRacing opponent list from SimHub's own reader.
    // Sector times are split equally across the lap.
    public class OpponentsReader
    {
        /// <summary>
        /// Maps an Id|CarNumber|Name key to a slot; a new key gets the next slot (first car 0,
        /// second 1), and a repeated key keeps its slot.
        /// </summary>
        private readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        private int IdxFor(Opponent o)
        {
            var key = o.Id + "|" + o.CarNumber + "|" + o.Name;
            if (!_ids.TryGetValue(key, out var idx)) { idx = _ids.Count; _ids[key] = idx; }
            return idx;
        }

        public TickInput Read(StatusDataBase d, string sessionKey)
        {
            if (d == null || d.Opponents == null || d.Opponents.Count == 0) return null;
            // Once more than 256 keys have been seen, the map is emptied and slots are handed out
            // from 0 again.
            if (_ids.Count > 256) _ids.Clear();

            var list = d.Opponents.ToList();
            int maxIdx = 0;
            // Arrays are sized to the highest slot plus one, e.g. slots 0, 1 and 4 give length 5;
            // slots with no car this tick keep -1 or 0.
            var idxs = list.Select(o => { int i = IdxFor(o); maxIdx = Math.Max(maxIdx, i + 1); return i; }).ToList();
            int sc = (d.SectorsCount.HasValue && d.SectorsCount.Value > 0) ? d.SectorsCount.Value : 3;

            var t = new TickInput
            {
                SessionTime = _clock.Elapsed.TotalSeconds,
                LapPct = Enumerable.Repeat(-1.0, maxIdx).ToArray(),
                OnPitRoad = new bool[maxIdx],
                Position = new int[maxIdx],
                ClassPosition = new int[maxIdx],
                Lap = new int[maxIdx],
                LastLapTime = Enumerable.Repeat(-1.0, maxIdx).ToArray(),
                EstTime = new double[maxIdx],
                F2Time = Enumerable.Repeat(-1.0, maxIdx).ToArray(),
                SectorStarts = Enumerable.Range(0, sc).Select(k => (double)k / sc).ToArray(),
                SessionKey = sessionKey,
                SessionType = d.SessionTypeName ?? "",
                TrackName = d.TrackName ?? "",
                SourceLabel = "SimHub opponent data (equal sector splits - approximate)"
            };
            // Uses the best lap, else the last lap, else 0; with 0, every EstTime below stays 0.
            double lap = d.BestLapTime.TotalSeconds > 0 ? d.BestLapTime.TotalSeconds :
                        (d.LastLapTime.TotalSeconds > 0 ? d.LastLapTime.TotalSeconds : 0);
            t.EstLapTime = lap;

            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];
                int k = idxs[i];
                double? pct = o.TrackPositionPercent;
                // Values above 1.5 are read as percentages, e.g. 42 becomes 0.42, while 0.42 stays
                // as it is.
                if (pct.HasValue && pct.Value > 1.5) pct = pct.Value / 100.0;
                t.LapPct[k] = pct ?? -1;
                t.OnPitRoad[k] = o.IsCarInPitLane || o.IsCarInPit;
                t.Position[k] = o.Position;
                t.ClassPosition[k] = o.PositionInClass;
                // Converts to completed laps: CurrentLap 5 gives 4, and a missing lap counts as 1,
                // giving 0.
                t.Lap[k] = Math.Max(0, (o.CurrentLap != null ? o.CurrentLap.Value : 1) - 1);
                t.LastLapTime[k] = o.LastLapTime.TotalSeconds > 0 ? o.LastLapTime.TotalSeconds : -1;
                // e.g. a 90 s lap at 0.5 of the track gives 45 s.
                t.EstTime[k] = (lap > 0 && pct.HasValue && pct.Value >= 0) ? pct.Value * lap : 0;
                if (o.GaptoLeader.HasValue) t.F2Time[k] = Math.Max(0, o.GaptoLeader.Value);
                int.TryParse(o.CarClassID ?? "", out var cid);
                t.Drivers[k] = new DriverInfo { CarIdx = k, Name = o.Name ?? "", CarNumber = o.CarNumber ?? "", ClassId = cid };
                if (o.IsPlayer) t.PlayerIdx = k;
            }
            // Only an opponent flagged IsPlayer assigns PlayerIdx in the loop, so the tick is
            // dropped unless one did.
            if (t.PlayerIdx < 0) return null;
            return t;
        }
    }
}
