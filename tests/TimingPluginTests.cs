/*
 * Tests that drive the DrabetiaTiming plugin through a Host test double: each test builds the
 * host, optionally with settings JSON or a licence setup action, pushes GameData frames with Send,
 * and reads the published properties back through the host's indexer. The Race helper replays a
 * scripted four-car iRacing race that several tests share. Between them the tests cover settings,
 * licensing, live telemetry, the fallback to the host's opponent list, connection status lines,
 * and the demo race.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using LanreTia.Licensing;
using LanreTia.SimHubTiming;
using Xunit;

namespace LanreTia.Tests
{
    public class TimingPluginTests
    {
        /// <summary>Leader, a class-2 car ahead, you, and a car behind, 0.25 s apart for 130 s.</summary>
        static void Race(Host<DrabetiaTiming> h, bool behindInPits = false)
        {
            // Arrays are indexed by car: each car's lap fraction at t = 0 and its lap time in
            // seconds, so car i sits at start[i] + t / lapS[i] laps.
            double[] start = { 0.5, 0.2, 0.1, 0.3 }, lapS = { 58, 60, 61, 60 };
            // This produces 521 frames, 0.25 s apart, from 0 to 130 s; only car index 2 can be
            // flagged on pit road, and only in the four frames after t = 129 when behindInPits is
            // set.
            for (double t = 0; t <= 130; t += 0.25)
                h.Send(IRacing.Frame(t, start.Select((s, i) => s + t / lapS[i]).ToArray(),
                    new[] { false, false, behindInPits && t > 129, false }, new[] { 58.0, 60, 61, 60 }));
            h.Settle();
        }

        [Fact]
        public void InitReadsSettingsAttachesPropertiesAndStartsTheTrial()
        {
            // Settings are nested under a "Timing" object; keys left out of the JSON keep their
            // defaults.
            var h = new Host<DrabetiaTiming>("{\"Timing\":{\"Mode\":\"relative\",\"ShowLeader\":false}}");
            Assert.Equal("relative", h.Plugin.Hub.Settings.Mode);
            Assert.False(h.Plugin.Hub.Settings.ShowLeader);
            // This pins the number of properties the plugin attaches, so adding or removing any
            // published property changes this count.
            Assert.Equal(326, h.Pm.PropertyNames.Count());
            Assert.Equal(5, h.Plugin.Licence.Product);
            // A fresh host starts a trial that reports 24 h left;
            // EndedTrialStopsLiveTimingButNotTheDemo depends on that length.
            Assert.Equal("Trial: 24h left", h["LicenceText"]);
            Assert.Equal(true, h["Licensed"]);
            Assert.Equal(false, h["DemoMode"]);
            // End writes the general settings file into the host's SettingsFolder, so the file
            // only exists after End has run.
            h.Plugin.End(h.Pm);
            Assert.True(File.Exists(Path.Combine(h.Pm.SettingsFolder, "DrabetiaTiming.GeneralSettings.json")));
        }

        [Fact]
        public void LiveTimingFillsTheFourRows()
        {
            var h = new Host<DrabetiaTiming>();
            Race(h, behindInPits: true);
            Assert.Equal(true, h["Connected"]);
            Assert.Equal("Test Ring · Race · Position", h["Title"]);
            Assert.Equal("iRacing telemetry via SimHub", h["Source"]);
            Assert.Equal(3, h["SectorCount"]);
            Assert.Equal(2, h["CurrentSector"]);
            // The four rows are filled in the fixed order Leader, Ahead, You, Behind.
            Assert.Equal(new object[] { "Leader", "Ahead", "You", "Behind" }, Enumerable.Range(1, 4).Select(i => h["Row" + i + ".Role"]));

            Assert.Equal("Ann Leader", h["Leader.Name"]);
            Assert.Equal("P1", h["Leader.Position"]);
            Assert.Equal("#10", h["Row1.Number"]);
            Assert.Equal("+22.5 s", h["Leader.GapText"]);
            Assert.Equal(58.0, h["Leader.LastLap"]);
            Assert.Equal("58.000", h["Row1.LastLapText"]);
            Assert.Equal("1:00.000", h["Row3.LastLapText"]);
            Assert.Equal(19.14, h["Leader.S1Time"]);
            // The delta is the player's sector time minus this row's: 19.8 − 19.14 = 0.66.
            // Positive values are shown red, and the player's own row reads 0.000.
            Assert.Equal(0.66, h["Leader.S1Delta"]);
            Assert.Equal("+0.660", h["Row1.S1Text"]);
            Assert.Equal("#FFFF5A5A", h["Row1.S1Color"]);

            Assert.Equal("Cy Class2", h["Ahead.Name"]);
            Assert.Equal("Me Myself", h["You.Name"]);
            Assert.Equal(19.8, h["You.S1Time"]);
            Assert.Equal("0.000", h["Row3.S1Text"]);
            // The pit flag adds a two-space "(in pits)" suffix to the name instead of hiding the
            // row.
            Assert.Equal("Bo Behind  (in pits)", h["Behind.Name"]);
            Assert.Equal(-0.33, h["Behind.S1Delta"]);
            Assert.Equal("-0.330", h["Row4.S1Text"]);
            // With three sectors there is no fourth sector, so its text stays null.
            Assert.Null(h["Row4.S4Text"]);
        }

        [Fact]
        public void SameClassAndRelativeSettingsChooseOtherRows()
        {
            // Relative mode with SameClassOnly drops the class-2 car, and ShowBehind false drops
            // the behind row, which leaves only two filled rows.
            var h = new Host<DrabetiaTiming>("{\"Timing\":{\"Mode\":\"relative\",\"SameClassOnly\":true,\"ShowBehind\":false}}");
            Race(h);
            Assert.Equal("Test Ring · Race · Relative · class", h["Title"]);
            Assert.Equal(2, h["RowCount"]);
            Assert.Equal("Ann Leader", h["Row1.Name"]);
            Assert.Equal("Leader", h["Row1.Role"]);
            Assert.Equal("P1", h["Row1.Position"]);
            Assert.Equal(false, h["Ahead.Present"]);
            Assert.Equal("P2", h["You.Position"]);
            Assert.Equal(false, h["Behind.Present"]);
        }

        [Fact]
        public void FallsBackToTheHostsOpponentList()
        {
            var h = new Host<DrabetiaTiming>();
            // There are three opponents on lap 3, each 0.1 lap apart (0.6, 0.5, 0.4), with last
            // laps of 61, 62 and 63 s; the middle one is the player.
            var opponents = new[] { "Ann Leader", "Me Myself", "Bo Behind" }.Select((n, i) => new Opponent
            {
                Id = n, Name = n, CarNumber = (10 + i).ToString(), CarClassID = "1", IsPlayer = i == 1, Position = i + 1,
                PositionInClass = i + 1, CurrentLap = 3, TrackPositionPercent = 0.6 - 0.1 * i, LastLapTime = TimeSpan.FromSeconds(61 + i)
            }).ToList();
            // The frame carries no iRacing telemetry, so the plugin has to build its rows from
            // NewData.Opponents; SectorsCount 4 then sets the number of equal splits.
            h.Send(new GameData
            {
                GameRunning = true, GameName = "IRacing", SessionId = "9",
                NewData = new StatusDataBase { Opponents = opponents, SectorsCount = 4, TrackName = "Fallback Park", SessionTypeName = "Practice", BestLapTime = TimeSpan.FromSeconds(60) }
            });
            h.Settle();
            Assert.Equal("SimHub opponent data (equal sector splits - approximate)", h["Source"]);
            Assert.Equal(4, h["SectorCount"]);
            Assert.Equal("Fallback Park · Practice · Position", h["Title"]);
            Assert.Equal("Ann Leader", h["Leader.Name"]);
            // The leader is 0.1 lap ahead of the player on the same lap, and 0.1 × the 60 s
            // BestLapTime gives the 6.0 s gap.
            Assert.Equal("+6.0 s", h["Leader.GapText"]);
            Assert.Equal("Bo Behind", h["Behind.Name"]);
            Assert.Equal(63.0, h["Behind.LastLap"]);
        }

        [Fact]
        public void StatusLinesAndAStaleViewReadAsDisconnected()
        {
            var h = new Host<DrabetiaTiming>();
            // An empty frame, a frame from another game, and an iRacing frame with no car data
            // each produce a different SourceState line, in this order.
            h.Send(new GameData());
            Assert.Equal("Waiting for iRacing...", h.Plugin.SourceState);
            h.Send(new GameData { GameRunning = true, GameName = "AssettoCorsa", NewData = new StatusDataBase() });
            Assert.Equal("Running game is AssettoCorsa - this plugin is for iRacing.", h.Plugin.SourceState);
            h.Send(new GameData { GameRunning = true, GameName = "IRacing", NewData = new StatusDataBase() });
            Assert.Equal("iRacing running, waiting for car data...", h.Plugin.SourceState);

            h.Send(IRacing.Frame(1, new[] { 0.5, 0.2, 0.1, 0.3 }));
            Assert.Equal("iRacing telemetry via SimHub", h.Plugin.SourceState);
            Assert.Equal(true, h["Connected"]);
            Assert.Equal("", h["Status"]);
            // After 2.1 s without a new frame, the last view counts as stale, so Connected turns
            // false even though no frame said the game stopped.
            Thread.Sleep(2100);
            Assert.Equal(false, h["Connected"]);
            Assert.Equal("Waiting for iRacing...", h["Status"]);
        }

        [Fact]
        public void DemoRaceRunsWithoutAGame()
        {
            // Demo mode needs no running game; the pause gives the demo race time to produce data
            // before the empty frame is sent.
            var h = new Host<DrabetiaTiming>("{\"DemoMode\":true}");
            Thread.Sleep(200);
            h.Send(new GameData());
            Assert.Equal(true, h["DemoMode"]);
            Assert.Equal("DEMO DATA", h["LicenceText"]);
            Assert.Equal("Demo Raceway · Race · Position", h["Title"]);
            Assert.Equal("DEMO DATA (made-up race, not iRacing)", h["Source"]);
            Assert.Equal(4, h["RowCount"]);
            Assert.Equal("Sam Carter", h["You.Name"]);
            Assert.NotNull(h["Ahead.S1Delta"]);
            // Turning demo off clears the rows, because no live game is feeding them.
            h.Plugin.ApplyDemo(false);
            Assert.Equal(false, h["DemoMode"]);
            Assert.Equal(0, h["RowCount"]);
        }

        [Fact]
        public void EndedTrialStopsLiveTimingButNotTheDemo()
        {
            // The setup action runs before the plugin starts, and it makes the licence see a trial
            // that began 25 h ago, past the 24 h a fresh trial reports.
            var h = new Host<DrabetiaTiming>(null, () =>
            {
                double longAgo = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - 25 * 3600;
                new CwrLicence(5, "SimHub Pro Dash Set", "SimHubProDashSet", "", "", clock: () => longAgo).Status();
            });
            Assert.Equal(false, h["Licensed"]);
            // Live frames are still accepted, but while the trial is over they never mark the view
            // connected.
            Race(h);
            Assert.Equal(false, h["Connected"]);
            Assert.Equal("LICENCE NEEDED - SimHub > LanreTia Timing > Licence", h["Status"]);
            Assert.StartsWith("Trial ended", h.Plugin.SourceState);

            // Demo mode is still allowed after the trial ends, and it reports itself as connected.
            h.Plugin.ApplyDemo(true);
            Thread.Sleep(200);
            Assert.Equal("DEMO DATA", h["LicenceText"]);
            Assert.Equal(true, h["Connected"]);
            h.Plugin.End(h.Pm);
        }
    }
}
