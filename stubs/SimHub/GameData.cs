// STAND-IN for the game data that the host hands to DataUpdate (GameReaderCommon): only the
// members the plugins read. The host example fills it from a recording, one line a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }
        public string GameName { get; set; }
        public string SessionId { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        /// <summary>The game's own data object, which GetRawDataObject() answers (iRacing: IRacingRawData).</summary>
        public IRacingRawData Raw { get; set; }
        public object GetRawDataObject() { return Raw; }

        public List<Opponent> Opponents { get; set; } = new List<Opponent>();
        public int? SectorsCount { get; set; }
        public string SessionTypeName { get; set; }
        public string TrackName { get; set; }
        public TimeSpan BestLapTime { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public string CarModel { get; set; }
        /// <summary>Metres.</summary>
        public double TrackLength { get; set; }
        /// <summary>The player's lap position, 0..1.</summary>
        public double TrackPositionPercent { get; set; }
        /// <summary>Pedals 0..100.</summary>
        public double Brake { get; set; }
        public double Throttle { get; set; }
        public double SpeedKmh { get; set; }
        public bool IsInPitLane { get; set; }
    }

    public class Opponent
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CarNumber { get; set; }
        public string CarClassID { get; set; }
        public bool IsPlayer { get; set; }
        public int Position { get; set; }
        public int PositionInClass { get; set; }
        public int? CurrentLap { get; set; }
        /// <summary>Lap position, 0..1.</summary>
        public double? TrackPositionPercent { get; set; }
        public bool IsCarInPitLane { get; set; }
        public bool IsCarInPit { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public double? GaptoLeader { get; set; }
    }

    /// <summary>iRacing's raw data: telemetry channels by name, and the session info.</summary>
    public class IRacingRawData
    {
        /// <summary>Channel name to number, bool or CLR array (double[] or bool[]).</summary>
        public Dictionary<string, object> Telemetry { get; set; } = new Dictionary<string, object>();
        public IRacingSessionData SessionData { get; set; }

        // JSON arrays become CLR arrays, as the game's reader hands them over.
        [OnDeserialized]
        private void ToArrays(StreamingContext context)
        {
            foreach (var k in Telemetry.Keys.ToList())
                if (Telemetry[k] is JArray a)
                    Telemetry[k] = a.All(x => x.Type == JTokenType.Boolean)
                        ? (object)a.Select(x => (bool)x).ToArray()
                        : a.Select(x => (double)x).ToArray();
        }
    }

    public class IRacingSessionData
    {
        public SplitTimeInfoData SplitTimeInfo { get; set; }
        public DriverInfoData DriverInfo { get; set; }
        public WeekendInfoData WeekendInfo { get; set; }
        public SessionInfoData SessionInfo { get; set; }
    }

    public class SplitTimeInfoData { public List<SectorData> Sectors { get; set; } }
    public class SectorData { public double SectorStartPct { get; set; } }

    public class DriverInfoData
    {
        public int DriverCarIdx { get; set; }
        public double DriverCarEstLapTime { get; set; }
        public List<DriverData> Drivers { get; set; }
    }

    public class DriverData
    {
        public int CarIdx { get; set; }
        public string UserName { get; set; }
        public string CarNumber { get; set; }
        public int CarClassID { get; set; }
        public int CarIsPaceCar { get; set; }
        public int IsSpectator { get; set; }
    }

    public class WeekendInfoData
    {
        public string TrackDisplayName { get; set; }
        public long SessionID { get; set; }
        public long SubSessionID { get; set; }
    }

    public class SessionInfoData { public List<SessionEntry> Sessions { get; set; } }
    public class SessionEntry
    {
        public int SessionNum { get; set; }
        public string SessionType { get; set; }
    }
}
