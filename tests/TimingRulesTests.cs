/*
 * Tests for the core timing rules without the plugin host. SectorTracker is fed synthetic lap
 * fractions to check interpolated sector and lap times, pit exclusion, and how jumps, gaps,
 * rewinds and clock resets discard a sector in progress. TimingEngine gets a hand-built four-car
 * TickInput to check how rows are picked by position or track distance and how gaps are formatted.
 * DemoSource is stepped through a whole scripted race.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanreTia.SimHubTiming.Core;
using Xunit;

namespace LanreTia.Tests
{
    public class TimingRulesTests
    {
        /// <summary>One car at 0.01 lap/s from 0.9, sampled every 0.7 s; on pit road while pit(t).</summary>
        static SectorTracker Drive(double until, Func<double, bool> pit = null, SectorTracker tr = null)
        {
            // The default boundaries split the lap at 0.0 and 0.5; sector 0 runs from 0.0 to 0.5
            // and sector 1 from 0.5 back to 0.0.
            tr = tr ?? new SectorTracker(new[] { 0.5, 0.0 });
            for (double t = 0; t <= until; t += 0.7)
            {
                // The car crosses 0.0 at t = 10, 0.5 at t = 60 and 0.0 again at t = 110. The 0.7 s
                // samples straddle each crossing, so exact times come only from interpolating
                // between samples.
                double x = 0.9 + 0.01 * t;
                tr.Update(t, new[] { x - Math.Floor(x) }, new[] { pit != null && pit(t) });
            }
            return tr;
        }

        [Fact]
        public void SectorsAndLapsAreTimedAtTheInterpolatedCrossings()
        {
            var c = Drive(115).Cars[0];
            // The first timed sector runs from 10 to 60 and the next from 60 to 110, giving 50 s
            // each and a 100 s lap; the partial run from 0.9 is not timed.
            Assert.Equal(50, c.LastSectors[0].Time, 6);
            Assert.Equal(50, c.LastSectors[1].Time, 6);
            Assert.Equal(100, c.LastLap.Value, 6);
            Assert.Equal(100, c.BestLap.Value, 6);
            Assert.Equal(2, c.LapsCompleted);
            Assert.Equal(0, c.CurrentSector);
        }

        [Fact]
        public void PitSectorsAndLapsAreShownButNeverBest()
        {
            // Between t = 70 and 80 the car is at 0.6 to 0.7 lap, inside sector 1, so only that
            // sector and its lap carry the pit flag.
            var c = Drive(115, t => t > 70 && t < 80).Cars[0];
            Assert.True(c.LastSectors[1].Pit);
            Assert.False(c.LastSectors[0].Pit);
            Assert.False(c.BestSectors.ContainsKey(1));
            Assert.True(c.LastLapPit);
            Assert.Null(c.BestLap);
        }

        [Fact]
        public void JumpsGapsAndRewindsDropTheSectorInProgress()
        {
            // This tracker is separate from the Drive default, with boundaries given as 0.0 and
            // 0.5.
            var tr = new SectorTracker(new[] { 0.0, 0.5 });
            tr.UpdateCar(0, 0, 0.40, false);
            tr.UpdateCar(0, 1, 0.41, false);
            tr.UpdateCar(0, 2, 0.39, false);     // held: a small rewind
            Assert.Equal(0.41, tr.Cars[0].PrevPct);
            tr.UpdateCar(0, 3, 0.51, false);     // 0.1 lap in 1 s: a jump, not driving
            Assert.Null(tr.Cars[0].SectorStart);
            Assert.False(tr.Cars[0].LastSectors.ContainsKey(0));
            tr.UpdateCar(0, 6, 0.53, false);     // 3 s gap restarts from here
            Assert.Null(tr.Cars[0].SectorStart);
            tr.UpdateCar(0, 6.5, 1.5, false);    // off track forgets the position
            Assert.Null(tr.Cars[0].PrevPct);

            // Drive reuses this tracker, so its clock ends near 19.6 s before the call that sends
            // it back to 5.
            Drive(20, tr: tr);
            Assert.NotEmpty(tr.Cars);
            tr.Update(5, new[] { 0.1 }, null); // clock back over 0.5 s: replay or restart
            Assert.Null(tr.Cars[0].SectorStart);
            Assert.Equal(0.1, tr.Cars[0].PrevPct);
        }

        /// <summary>
        /// The player is car 1, at 0.5 lap in P3. By position, Car0 is the leader, Car2 is ahead
        /// and Car3 is behind. By track distance, Car3 is 0.2 lap ahead and Car2 is 0.05 lap
        /// behind.
        /// </summary>
        static TickInput Field(string session = "Race")
        {
            var t = new TickInput
            {
                PlayerIdx = 1, SessionType = session, EstLapTime = 90,
                LapPct = new[] { 0.9, 0.5, 0.45, 0.7 },
                Position = new[] { 1, 3, 2, 4 },
                Lap = new[] { 3, 3, 3, 3 },
                OnPitRoad = new bool[4],
                EstTime = new[] { 81.0, 45, 40.5, 63 },
                F2Time = new[] { 0, 12.4, 10.0, 15 },
            };
            for (int i = 0; i < 4; i++) t.Drivers[i] = new DriverInfo { CarIdx = i, Name = "Car" + i, ClassId = 1 };
            return t;
        }

        static Dictionary<string, RowView> Rows(TimingEngine e, TickInput t)
        {
            e.Feed(t);
            // Only rows that hold a car are kept, keyed by role; a repeated role would make
            // ToDictionary throw.
            return e.BuildView(t).Rows.Where(r => r.HasCar).ToDictionary(r => r.Role);
        }

        [Fact]
        public void AheadAndBehindByPositionOrByTrackDistance()
        {
            var e = new TimingEngine();
            var rows = Rows(e, Field());
            Assert.Equal("Car0", rows["Leader"].Name);
            Assert.Equal("Car2", rows["Ahead"].Name);
            Assert.Equal("Car3", rows["Behind"].Name);

            e.Settings.Mode = "relative";
            rows = Rows(e, Field());
            Assert.Equal("Car3", rows["Ahead"].Name);
            Assert.Equal("Car2", rows["Behind"].Name);

            var t = Field();
            t.OnPitRoad[3] = true;
            Assert.False(Rows(e, t).ContainsKey("Ahead"));  // the car 0.4 lap on is the leader
        }

        [Fact]
        public void GapIsInSecondsUnderALapAndInLapsOver()
        {
            var e = new TimingEngine();
            var rows = Rows(e, Field());
            // In a race the gap comes from F2Time: 12.4 − 10.0 gives +2.4 and 12.4 − 15 gives
            // −2.6.
            Assert.Equal("+2.4 s", rows["Ahead"].Gap.Text);       // F2 in a race
            Assert.Equal("-2.6 s", rows["Behind"].Gap.Text);

            rows = Rows(e, Field("Practice"));
            // Outside a race the gap comes from EstTime: 81 − 45 gives +36.0 and 40.5 − 45 gives
            // −4.5.
            Assert.Equal("+36.0 s", rows["Leader"].Gap.Text);     // estimated times
            Assert.Equal("-4.5 s", rows["Ahead"].Gap.Text);

            var t = Field();
            t.Lap = new[] { 4, 3, 3, 0 };
            rows = Rows(e, t);
            // Laps plus fraction give a distance of 4.9 − 3.5 = 1.4 and 0.7 − 3.5 = −2.8; whole
            // laps are shown truncated, so these read +1 lap and −2 laps.
            Assert.Equal("+1 lap", rows["Leader"].Gap.Text);
            Assert.Equal("-2 laps", rows["Behind"].Gap.Text);
        }

        [Fact]
        public void DemoRacePitsOneCarAndTowsAnother()
        {
            // The field has twelve cars, since the positions checked below are always exactly 1 to
            // 12.
            var demo = new DemoSource(7, 12);
            bool pitted = false;
            int tows = 0, towed = -1;
            for (int i = 0; i < 1400; i++)
            {
                var t = demo.Step(0.5);
                pitted |= t.OnPitRoad.Any(x => x);
                // A negative lap fraction marks a car being towed; a tow is counted only when a
                // car starts being towed, not on every step of it.
                int c = Array.FindIndex(t.LapPct, x => x < 0);
                if (c >= 0 && towed < 0) tows++;
                if (c < 0 && towed >= 0) Assert.Equal(12, t.Position[towed]);   // rejoins a lap down
                towed = c;
                Assert.Equal(Enumerable.Range(1, 12), t.Position.OrderBy(x => x));
            }
            Assert.True(pitted);
            Assert.Equal(1, tows);
        }
    }
}
