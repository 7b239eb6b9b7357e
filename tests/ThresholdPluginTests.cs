/*
 * End-to-end tests of the threshold plugin through Host: settings loading and saving, game frames
 * reaching the coach properties, what the free version shows and hides, the licence reasons, demo
 * output, and the VS FASTEST tracker fed with raw iRacing dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameReaderCommon;
using LanreTia.SimHubThreshold;
using LanreTia.Threshold.Core;
using Xunit;

namespace LanreTia.Tests
{
    public class ThresholdPluginTests
    {
        /// <summary>Laps of a synthetic driver, fed as the plugin feeds CoachHub.Tick.</summary>
        static void Drive(Host<ThresholdCoach> h, int laps)
        {
            // Calls Hub.Tick directly at 60 steps a second, bypassing DataUpdate, then forces a
            // view refresh so the throttle cannot hide the last lap.
            var d = new SynthDriver(new SynthTrack(), 7);
            while (d.Lap < laps) h.Plugin.Hub.Tick(d.Step(1.0 / 60), "AssettoCorsa", "F4", "Synth Ring", 3200);
            h.Plugin.Hub.ShownEngine.RefreshView();
        }

        [Fact]
        public void InitReadsSettingsAndAttachesEveryProperty()
        {
            // A nested Coach value in the saved JSON reaches the live engine's settings.
            var h = new Host<ThresholdCoach>("{\"FastEnabled\":false,\"Coach\":{\"BrakeOnPct\":12}}");
            Assert.False(h.Plugin.Hub.Settings.FastEnabled);
            Assert.Equal(12, h.Plugin.Hub.Live.Settings.BrakeOnPct);
            // One SimHub property per table entry, so every entry was attached.
            Assert.Equal(PropertyTable.Build(h.Plugin.Hub).Count, h.Pm.PropertyNames.Count());
            Assert.Equal(false, h["Fast.Has"]);
            Assert.Equal(false, h["Row.11.Visible"]);
            Assert.Equal(-1d, h["Trace.47.Best"]);
            Assert.StartsWith(Path.Combine(h.Dir, "config"), h.Plugin.Hub.Store.Folder);
            h.Plugin.End(h.Pm);
            // The settings file is written indented, hence the space after the colon.
            Assert.Contains("\"FastEnabled\": false", File.ReadAllText(Path.Combine(h.Pm.SettingsFolder, "ThresholdCoach.GeneralSettings.json")));
        }

        [Fact]
        public void GameDataReachesTheCoach()
        {
            var h = new Host<ThresholdCoach>();
            var data = new StatusDataBase { CarModel = "F4", TrackName = "Synth Ring", TrackLength = 3200, TrackPositionPercent = 0.5, Brake = 55, SpeedKmh = 120 };
            h.Send(new GameData { GameRunning = true, GameName = "AssettoCorsa", NewData = data });
            // Longer than the view's 0.1 s throttle, so the second frame is published.
            System.Threading.Thread.Sleep(120);
            data.TrackPositionPercent = 0.501;
            h.Send(new GameData { GameRunning = true, GameName = "AssettoCorsa", NewData = data });
            Assert.Equal("Live: F4 @ Synth Ring", h["Status"]);
            Assert.Equal("F4 · Synth Ring", h["Header"]);
            Assert.Equal(55d, h["Live.Brake"]);
            Assert.Equal(3200, h.Plugin.Hub.Live.TrackLengthM);
        }

        [Fact]
        public void BrakeZonesAreJudgedLapByLapInTheFreeVersion()
        {
            var h = new Host<ThresholdCoach>();
            Drive(h, 3);
            // Three laps driven give two counted as clean in the header and in ValidLaps.
            Assert.Equal("F4 · Synth Ring · 2 clean laps", h["Header"]);
            Assert.Equal(2, h["ValidLaps"]);
            Assert.Matches(@"^1:\d\d\.\d{3}$", (string)h["LastLap"]);
            Assert.Equal(true, h["Row.05.Visible"]);
            Assert.Equal("Z6", h["Row.05.Label"]);
            Assert.Matches(@"^\d+%$", (string)h["Row.00.Peak"]);
            Assert.Contains((string)h["Last.Verdict"], new[] { "CLEAN", "OVER-PEAK", "SOFT PEAK", "SNAP RELEASE" });
            Assert.Equal(PropertyTable.Advice(h.Plugin.Hub.ShownEngine.View.LastZone), h["Last.Advice"]);
            Assert.EndsWith(" km/h", (string)h["Last.MinKmhText"]);
            Assert.EndsWith(" m", (string)h["Last.PointText"]);   // lap distance, not a delta

            Assert.Equal(false, h["HasBest"]);                     // no reference without a licence
            Assert.Equal("-:--.---", h["BestLap"]);
            Assert.Equal("", h["Row.00.Delta"]);
            Assert.StartsWith("Free version", (string)h["Upsell"]);
            // The free version never creates the best-lap folder, and ResetBest still reports
            // success when there is nothing to delete.
            Assert.False(Directory.Exists(h.Plugin.Hub.Store.Folder));
            Assert.True(h.Plugin.Hub.ResetBest());
        }

        [Fact]
        public void LicenceKeyIsCheckedAndTheReasonShown()
        {
            var h = new Host<ThresholdCoach>();
            Assert.Equal("No licence key (free version)", h.Plugin.Hub.License.Display);
            Assert.Equal("Free version · best-lap comparison needs a licence", h["LicenseText"]);
            Assert.Equal(false, h["Pro"]);

            h = new Host<ThresholdCoach>("{\"LicenseKey\":\"ABCD-1234\"}");
            // Text with the wrong form is named as not a key at all; text of the right form that
            // fails to decode is reported as damaged.
            Assert.Equal("Not a LanreTia key", h.Plugin.Hub.License.Reason);
            h.Plugin.Hub.Settings.LicenseKey = "CWR1.e30.x";
            h.Plugin.Hub.CheckLicense();
            Assert.Equal("Key is damaged (copy it again)", h.Plugin.Hub.License.Reason);
            Assert.Equal("Free version · best-lap comparison needs a licence", h["LicenseText"]);
            Assert.Equal(false, h["Licensed"]);
        }

        [Fact]
        public void DemoFillsEveryPanel()
        {
            var h = new Host<ThresholdCoach>("{\"DemoMode\":true}");
            long ticks = h.Plugin.Hub.Ticks;
            // An empty frame still adds one tick, because demo runs before the null-data check.
            h.Send(new GameData());
            Assert.Equal(ticks + 1, h.Plugin.Hub.Ticks);
            Assert.Equal(true, h["Demo"]);
            // Demo reports Pro and fills the reference panels without a licence.
            Assert.Equal(true, h["Pro"]);
            Assert.Equal("DEMO DATA · synthetic F4-style laps", h["Status"]);
            Assert.Equal(true, h["HasBest"]);
            Assert.Equal(true, h["Fast.Has"]);
            Assert.Equal("DEMO Fast Driver", h["Fast.RefName"]);
            Assert.Equal(true, h["Fast.Row.00.Visible"]);
            Assert.Equal(true, h["Fast.Trace.Has"]);
        }

        [Fact]
        public void VsFastestTakesTheFastestCleanLapInYourClass()
        {
            var h = new Host<ThresholdCoach>();
            var world = new FastWorld(NetSim.TestModels()[0], 3);
            var session = new IRacingSessionData
            {
                DriverInfo = new DriverInfoData
                {
                    DriverCarIdx = 0,
                    Drivers = world.Names.Concat(new[] { "Other Class" }).Select((n, i) => new DriverData { CarIdx = i, UserName = n, CarClassID = i < 2 ? 1 : 2 }).ToList()
                }
            };
            var logged = new List<string>();
            var log = h.Plugin.Hub.OnNewFastRef;
            h.Plugin.Hub.OnNewFastRef = t => { logged.Add(t.RefName); log(t); };
            // Three cars: 0 is you, 1 the fast car, and 2 mirrors car 1 in the other class; the
            // reference must stay with car 1.
            while (world.You.Lap < 3)
            {
                var f = world.Step60();
                var tel = new Dictionary<string, object>
                {
                    ["SessionTime"] = f.T, ["PlayerCarIdx"] = 0,
                    // Car 2, in another class, drives the fast car's line 0.2 s a lap quicker.
                    ["CarIdxLapDistPct"] = new double[] { f.Pct[0], f.Pct[1], f.Pct[1] },
                    ["CarIdxLastLapTime"] = new double[] { f.LastLapS[0], f.LastLapS[1], f.LastLapS[1] - 0.2 },
                    ["CarIdxOnPitRoad"] = new bool[3],
                };
                h.Send(new GameData
                {
                    GameRunning = true, GameName = "IRacing",
                    NewData = new StatusDataBase { CarModel = "F4", TrackName = "Synth", TrackLength = f.TrackLengthM, Raw = new IRacingRawData { Telemetry = tel, SessionData = session } }
                });
            }
            // The tracker finds the reference and corners even without a licence; only the
            // published properties hide them.
            var fast = h.Plugin.Hub.Fast;
            Assert.Equal("DEMO Fast Driver", fast.RefName);
            Assert.Equal(6, fast.Corners.Count);
            Assert.Equal(6, fast.LastLap.Count);
            Assert.Equal("Live", h.Plugin.Hub.FastStatus);
            Assert.NotEmpty(logged);
            Assert.All(logged, n => Assert.Equal("DEMO Fast Driver", n));
            Assert.Equal(false, h["Fast.Has"]);
            Assert.Equal("VS FASTEST needs a licence", h["Fast.Status"]);
            Assert.StartsWith("A licence adds this screen", (string)h["Fast.Last.Advice"]);
        }
    }
}
