/*
 * Holds per-car timing state: the last result and best time for each sector index, the sector and
 * lap in progress with their start times and pit flags, and lap totals. Invalidate drops only the
 * in-progress sector and lap, keeping last and best times and the lap count. ForgetPosition also
 * clears the previous sample, so the next one starts fresh.
 */
using System.Collections.Generic;

namespace LanreTia.SimHubTiming.Core
{
    /// <summary>Result of timing one sector of a car.</summary>
    public class SectorResult
    {
        public double Time;
        public int Lap;
        public bool Pit;
    }

    /// <summary>
    /// Per-car timing state.
    /// </summary>
    public class CarTiming
    {
        public readonly Dictionary<int, SectorResult> LastSectors = new Dictionary<int, SectorResult>();
        public readonly Dictionary<int, double> BestSectors = new Dictionary<int, double>();
        public double? PrevPct, PrevTime;
        public double? SectorStart;
        public int? CurrentSector;
        public bool SectorPit;
        public int CarIdx;
        public double? LapStart;
        public bool LapPit;
        public double? LastLap;
        public double? BestLap;
        public bool LastLapPit;
        public int LapValidSectors;
        public int LapsCompleted;

        public void Invalidate()
        {
            SectorStart = null;
            CurrentSector = null;
            SectorPit = false;
            LapStart = null;
            LapPit = false;
            LapValidSectors = 0;
        }

        public void ForgetPosition()
        {
            PrevPct = null;
            PrevTime = null;
            Invalidate();
        }
    }
}
