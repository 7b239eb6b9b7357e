/*
 * Test harness that drives a plugin as SimHub would, with Init first and then DataUpdate per
 * frame. Each Host points its settings folder and the XDG config and data variables at a fresh
 * temporary folder, so licence records and best laps from one test never reach another. Because
 * those variables are process-wide, parallel test runs are turned off. The static IRacing helper
 * builds raw telemetry frames with fixed driver and session data for the timing tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

// Hosts set the process-wide folders of the licence records, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanreTia.Tests
{
    /// <summary>Drives a plugin as the host does, with settings and licence records in a folder of the test's own.</summary>
    public class Host<T> where T : IDataPlugin, new()
    {
        /// <summary>
        /// A new folder per host, so each host starts with no settings, trial records or best laps.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "lanretia-test-" + Guid.NewGuid().ToString("N"));
        public readonly PluginManager Pm;
        public readonly T Plugin = new T();
        GameData _last;

        /// <summary>settingsJson, when given, is the plugin's saved GeneralSettings; before runs ahead of Init.</summary>
        public Host(string settingsJson = null, Action before = null)
        {
            // Set before Init so every folder the plugin resolves at startup lands under Dir; the
            // best-lap store's folder, for one, starts under config.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            Pm = new PluginManager { SettingsFolder = Path.Combine(Dir, "PluginsData") };
            Directory.CreateDirectory(Pm.SettingsFolder);
            // Written under the exact name the plugin reads: its class name plus
            // ".GeneralSettings.json".
            if (settingsJson != null)
                File.WriteAllText(Path.Combine(Pm.SettingsFolder, typeof(T).Name + ".GeneralSettings.json"), settingsJson);
            // Runs after the folders exist but before Init, for tests that must plant files first.
            before?.Invoke();
            Plugin.PluginManager = Pm;
            Plugin.Init(Pm);
        }

        /// <summary>
        /// Plugin properties are registered under the plugin class name as a prefix.
        /// </summary>
        public object this[string name] => Pm.GetPropertyValue(typeof(T).Name + "." + name);

        /// <summary>
        /// Remembers the frame so Settle can send it again.
        /// </summary>
        public void Send(GameData data) { _last = data; Plugin.DataUpdate(Pm, ref data); }

        /// <summary>Waits out the view's 0.1 s throttle and sends the last frame again.</summary>
        public void Settle() { Thread.Sleep(150); Send(_last); }
    }

    /// <summary>An iRacing frame: cars at the given lap positions, with sectors 0 / 0.33 / 0.66.</summary>
    public static class IRacing
    {
        public static readonly IRacingSessionData Session = new IRacingSessionData
        {
            SplitTimeInfo = new SplitTimeInfoData { Sectors = new[] { 0.0, 0.33, 0.66 }.Select(x => new SectorData { SectorStartPct = x }).ToList() },
            DriverInfo = new DriverInfoData
            {
                DriverCarIdx = 1, DriverCarEstLapTime = 60,
                Drivers = new[] { "Ann Leader", "Me Myself", "Bo Behind", "Cy Class2" }.Select((n, i) =>
                    new DriverData { CarIdx = i, UserName = n, CarNumber = (10 + i).ToString(), CarClassID = i == 3 ? 2 : 1 }).ToList()
            },
            WeekendInfo = new WeekendInfoData { TrackDisplayName = "Test Ring", SessionID = 1, SubSessionID = 2 },
            SessionInfo = new SessionInfoData { Sessions = new List<SessionEntry> { new SessionEntry { SessionNum = 0, SessionType = "Race" } } }
        };

        public static GameData Frame(double t, double[] lap, bool[] pit = null, double[] lastLap = null)
        {
            int n = lap.Length;
            // Cars ranked by laps done, highest first. For lap = {2.5, 2.1, 1.9} the rank is [0,
            // 1, 2], giving overall positions 1, 2 and 3.
            var rank = Enumerable.Range(0, n).OrderByDescending(i => lap[i]).ToList();
            var tel = new Dictionary<string, object>
            {
                ["SessionTime"] = t, ["SessionNum"] = 0, ["PlayerCarIdx"] = 1,
                ["CarIdxLapDistPct"] = lap.Select(x => x - Math.Floor(x)).ToArray(),
                ["CarIdxLap"] = lap.Select(x => Math.Floor(x)).ToArray(),
                ["CarIdxPosition"] = Enumerable.Range(0, n).Select(i => (double)rank.IndexOf(i) + 1).ToArray(),
                ["CarIdxClassPosition"] = Enumerable.Range(0, n).Select(i => (double)rank.Where(k => (k == 3) == (i == 3)).ToList().IndexOf(i) + 1).ToArray(),
                ["CarIdxOnPitRoad"] = pit ?? new bool[n],
                ["CarIdxLastLapTime"] = lastLap ?? Enumerable.Repeat(-1.0, n).ToArray(),
                ["CarIdxEstTime"] = lap.Select(x => (x - Math.Floor(x)) * 60).ToArray(),
            };
            return new GameData
            {
                GameRunning = true, GameName = "IRacing", SessionId = "1",
                NewData = new StatusDataBase { Raw = new IRacingRawData { Telemetry = tel, SessionData = Session } }
            };
        }
    }
}
