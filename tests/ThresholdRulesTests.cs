/*
 * Unit tests of the coaching rules, each with traced numbers: how a brake zone opens and closes
 * and is judged, when a lap counts, how the fastest car's lap is confirmed by its reported
 * last-lap time, how a lap is recorded and corners found at the apexes, the best-lap file store,
 * and the formatting of the VS FASTEST properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanreTia.Threshold.Core;
using Newtonsoft.Json;
using Xunit;

namespace LanreTia.Tests
{
    public class ThresholdRulesTests
    {
        /// <summary>100 samples a second at 0.01 lap/s from pct0, pedals and speed from the given functions of t.</summary>
        static BrakeEngine Run(double pct0, double until, Func<double, double> brake, Func<double, double> throttle, Func<double, double> kmh, Func<double, bool> pit = null)
        {
            var e = new BrakeEngine { TrackLengthM = 1000 };
            // 100 samples a second while position grows 0.01 lap a second; on the 1000 m track
            // that is 10 m/s.
            for (int i = 0; i * 0.01 <= until; i++)
            {
                double t = i * 0.01, p = pct0 + 0.01 * t;
                e.Feed(new Sample { T = t, Pct = p - Math.Floor(p), Brake = brake(t), Throttle = throttle(t), SpeedKmh = kmh(t), InPit = pit != null && pit(t) });
            }
            return e;
        }

        /// <summary>
        /// Brake rises from 0 to 100 between t = 1 and 1.1 s, holds until 1.5 s, then falls in a
        /// straight line to 0 at 2 s.
        /// </summary>
        static double Hard(double t) => t < 1 ? 0 : t < 1.1 ? (t - 1) * 1000 : t < 1.5 ? 100 : t < 2 ? 100 * (1 - (t - 1.5) / 0.5) : 0;

        [Fact]
        public void ZoneOpensAtBrakeOnAndClosesOnThrottle()
        {
            var e = Run(0.2, 3, Hard, t => t < 1 || t > 2.5 ? 50 : 0, t => t < 1 ? 200 : t < 2 ? 200 - 120 * (t - 1) : 80);
            var z = e.LastZone;
            // 0.2 + 0.01 × 1.01: the zone opens at t = 1.01 s, the first sample with brake above
            // zero, and speed there is 200 − 120 × 0.01 = 198.8 km/h.
            Assert.Equal(0.2101, z.StartPct, 4);
            Assert.Equal(198.8, z.EntryKmh, 1);
            Assert.Equal(100, z.PeakPct);
            Assert.Equal(80, z.MinKmh, 6);
            // Brake is at or above 95 from 1.095 s to 1.525 s (0.43 s) and at or above 90 from
            // 1.09 s to 1.55 s (0.46 s).
            Assert.InRange(z.TimeOver95, 0.42, 0.44);
            Assert.InRange(z.TimeOver90, 0.45, 0.47);
            Assert.InRange(z.ReleaseS, 0.39, 0.41);
            // 0.2 + 0.01 × 2.51: the zone closes at the first sample with throttle, just after 2.5
            // s.
            Assert.Equal(0.2251, z.EndPct, 4);
            Assert.Equal("OVER-PEAK", z.Verdict);
            Assert.Equal("Z1", e.View.TraceLabel);   // the recap of the zone just closed

            e.ResetSession();                          // the next session's clock starts again at 0
            for (int i = 0; i < 20; i++) e.Feed(new Sample { T = i * 0.01, Pct = 0.5, SpeedKmh = 100 });
            Assert.Null(e.View.LastZone);

            e = Run(0.2, 3, t => Hard(t) * 0.2, t => t > 2.5 ? 50 : 0, t => 150);
            Assert.Null(e.LastZone);      // a 20 % brush is not a zone
        }

        [Fact]
        public void VerdictsAreCheckedInOrder()
        {
            var e = new BrakeEngine();
            // Judge writes the verdict into the stats; each case is built to miss every rule
            // checked before the one it expects.
            string Judge(ZoneStats z) { e.Judge(z); return z.Verdict; }
            Assert.Equal("OVER-PEAK", Judge(new ZoneStats { TimeOver95 = 0.3, PeakPct = 70, EntryKmh = 200 }));
            Assert.Equal("SOFT PEAK", Judge(new ZoneStats { PeakPct = 70, EntryKmh = 200, PointDeltaM = -20, MinKmhDelta = -5 }));
            Assert.Equal("EARLY BRAKE", Judge(new ZoneStats { PeakPct = 70, EntryKmh = 100, PointDeltaM = -10, MinKmhDelta = -3, ReleaseS = 0.1 }));
            Assert.Equal("OVERSHOT", Judge(new ZoneStats { PeakPct = 90, PointDeltaM = 10, MinKmhDelta = -4, ReleaseS = 0.1 }));
            Assert.Equal("SNAP RELEASE", Judge(new ZoneStats { PeakPct = 90, PointDeltaM = 10, MinKmhDelta = -2.5, ReleaseS = 0.1 }));
            Assert.Equal("CLEAN", Judge(new ZoneStats { PeakPct = 79, ReleaseS = 0.1 }));
        }

        [Fact]
        public void LapsAreTimedAtTheLineAndSpoiledByPitOrJumps()
        {
            // Starting at 0.95, the car crosses the line at t = 5 s and again at t = 105 s: one
            // lap of 100 s.
            var e = Run(0.95, 106, t => 0, t => 100, t => 150);
            Assert.Equal(1, e.LapsCompleted);
            Assert.Equal(100, e.LastLapTimeS, 6);
            Assert.True(e.Last.Valid);
            Assert.Same(e.Last, e.Best);

            // Pit lane between 50 s and 51 s spoils the lap.
            Assert.False(Run(0.95, 106, t => 0, t => 100, t => 150, t => t > 50 && t < 51).Last.Valid);

            var j = new BrakeEngine();
            double p = 0.95;
            // 0.0001 of a lap per 0.01 s sample, the same 0.01 lap a second.
            for (int i = 0; i < 10600; i++, p += 0.0001)
                j.Feed(new Sample { T = i * 0.01, Pct = (i == 5000 ? p + 0.06 : p) % 1.0 });   // one sample 6 % ahead
            Assert.False(j.Last.Valid);
        }

        /// <summary>FastWorld's two cars fed to a tracker, each frame first passed through edit.</summary>
        static FastestTracker Track(Func<CarsFrame, CarsFrame> edit, int laps = 3)
        {
            var world = new FastWorld(NetSim.TestModels()[0], 3);
            var tr = new FastestTracker();
            while (world.You.Lap < laps) tr.Feed(edit(world.Step60()));
            return tr;
        }

        [Fact]
        public void LapsAreConfirmedOrDroppedByTheCarsLastLapTime()
        {
            var seen = new List<float>();
            // Collects every distinct last-lap time car 1 reports, so the reference can be checked
            // against the lowest.
            var tr = Track(f => { if (f.LastLapS[1] > 0 && !seen.Contains(f.LastLapS[1])) seen.Add(f.LastLapS[1]); return f; });
            Assert.Equal(1, tr.RefCar);
            Assert.Equal("DEMO Fast Driver", tr.RefName);
            Assert.Equal(seen.Min(), tr.RefLapS, 3);   // the official time, and only a faster lap replaces it
            Assert.True(seen.Count >= 2);

            // Reported times 1 s slower than the laps the tracker recorded do not confirm those
            // laps, so the reference falls back to you.
            tr = Track(f => { f.LastLapS[1] += f.LastLapS[1] > 0 ? 1f : 0f; return f; });
            Assert.True(tr.RefIsYou);                   // the fast car's times disagree with its laps

            tr = Track(f => { f.LastLapS = new[] { -1f, -1f }; return f; });
            Assert.Null(tr.Ref);                        // never confirmed
            Assert.True(tr.LapsRejected >= 2);

            tr = Track(f => { f.LastLapS = null; return f; });
            // With no last-lap channel at all, the recorded lap time is kept as the reference.
            Assert.Equal(1, tr.RefCar);                 // no channel: the recorded time stands

            // A new reference mid-lap: the live lap is compared against the new corners only.
            var world = new FastWorld(NetSim.TestModels()[0], 3);
            tr = new FastestTracker();
            while (world.You.Lap < 3)
            {
                tr.Feed(world.Step60());
                Assert.All(tr.ThisLap, r => Assert.Same(tr.Corners[r.Corner].Ref, r.Ref));
            }
        }

        [Fact]
        public void AFasterLapWithoutCornersIsNoReference()
        {
            double len = 0;
            var tr = Track(f =>
            {
                len = f.TrackLengthM;
                double s = f.T * 60;   // car 2 at a steady 60 m/s
                // After two laps, car 2 reports len / 60 s: faster than car 1 but with no braking
                // anywhere.
                var last = s >= 2 * len ? (float)(len / 60) : -1f;
                return new CarsFrame
                {
                    T = f.T, Player = 0, TrackLengthM = len, Name = f.Name, ClassId = new[] { 1, 1, 1 }, OnPit = new bool[3],
                    Pct = new[] { f.Pct[0], f.Pct[1], (float)(s % len / len) },
                    LastLapS = new[] { f.LastLapS[0], f.LastLapS[1], last }
                };
            });
            Assert.Equal(1, tr.RefCar);
            // The reference stays with car 1's slower lap because car 2's lap has no corners.
            Assert.True(tr.RefLapS > len / 60);
        }

        static PosTrace Lap(int which)
        {
            var world = new FastWorld(NetSim.TestModels()[0], 3);
            var rec = new PosRecorder(0, world.Track.LengthM);
            int n = 0;
            while (true)
            {
                var f = world.Step60();
                var p = rec.Feed(f.T, f.Pct[0], false);
                // Returns the trace of the n-th lap the recorder seals.
                if (p != null && ++n == which) return p;
            }
        }

        [Fact]
        public void RecorderSealsALapAtTheLineAndDropsItOnAJump()
        {
            var rec = new PosRecorder(0, 1000);
            PosTrace done = null;
            // 1/1500 lap per frame at 60 fps is 0.04 lap/s; starting at 0.9, the line falls at
            // frame 150 (2.5 s) and again at frame 1650 (27.5 s), a 25 s lap.
            for (int i = 0; i < 3000 && done == null; i++) done = rec.Feed(i / 60.0, (0.9 + i / 1500.0) % 1.0, false);
            Assert.Equal(25, done.LapTimeS, 6);
            Assert.True(done.Valid);
            Assert.Equal(done.N, done.Filled());

            rec = new PosRecorder(0, 1000);
            done = null;
            // A 2 % jump after frame 900 and the flag set at frame 1200; no lap is sealed.
            for (int i = 0; i < 3000 && done == null; i++) done = rec.Feed(i / 60.0, (0.9 + i / 1500.0 + (i > 900 ? 0.02 : 0)) % 1.0, i == 1200);
            Assert.Null(done);
        }

        [Fact]
        public void CornersAreFoundAtTheApexesAndComparedLapToLap()
        {
            var lap = Profile.From(Lap(1));
            var corners = CornerMath.Find(lap);
            var apexes = new SynthTrack().Corners.Select(c => c.ApexM).ToList();
            Assert.Equal(apexes.Count, corners.Count);
            // Each corner found lies within 25 m of the synthetic track's apex.
            for (int i = 0; i < apexes.Count; i++) Assert.InRange(corners[i].Ref.MinM - apexes[i], -25, 25);

            var same = CornerMath.Compare(lap, corners[2]);
            Assert.True(same.Ok);
            // A lap compared with a corner taken from itself gives zero deltas.
            Assert.Equal(0, same.BrakeDeltaM, 6);
            Assert.Equal(0, same.TimeDeltaS, 6);

            var next = CornerMath.Compare(Profile.From(Lap(2)), corners[2]);
            Assert.True(next.Ok);
            Assert.NotEqual(0, next.TimeDeltaS);
            Assert.InRange(next.BrakeDeltaM, -30, 30);
            Assert.Equal(next.You.MinKmh - next.Ref.MinKmh, next.MinDeltaKmh, 6);
            Assert.True(CornerMath.Quality(Lap(1)) > FastestTracker.ReliableQuality);

            // A 36 km/h drop at 1 m/s² has no brake point, so it is no corner.
            var gentle = new PosTrace(1000, 2000);
            double t = 0;
            // Each step is 2 m, timed at v = √(2500 − 2·max(0, 450 − |x − 950|)) m/s with x = 2k +
            // 1; speed falls from 50 to 40 m/s (180 to 144 km/h) at 950 m, and v² dropping 2 per
            // metre means 1 m/s² of deceleration.
            for (int k = 0; k < 1000; k++) { gentle.T[k] = t; t += 2 / Math.Sqrt(2500 - 2 * Math.Max(0, 450 - Math.Abs(k * 2 + 1 - 950))); }
            gentle.LapTimeS = t;
            Assert.Empty(CornerMath.Find(Profile.From(gentle)));
        }

        [Fact]
        public void BestLapStoreKeepsOneFilePerCarAndTrack()
        {
            var store = new BestLapStore(Path.Combine(Path.GetTempPath(), "lanretia-best-" + Guid.NewGuid().ToString("N")));
            // The name is trimmed and each space and bracket becomes an underscore; a blank name
            // becomes "unknown", and names are cut to 60 characters.
            Assert.Equal("GT3_R__992_", BestLapStore.Safe(" GT3 R (992) "));
            Assert.Equal("unknown", BestLapStore.Safe(" "));
            Assert.Equal(60, BestLapStore.Safe(new string('x', 80)).Length);
            Assert.Null(store.Load("car", "track"));
            Assert.Null(store.LastError);
            // Deleting a file that does not exist still counts as success.
            Assert.True(store.Delete("car", "track"));

            var lap = new LapRecord { LapTimeS = 91.5, Zones = { new ZoneStats { StartPct = 0.3, PeakPct = 88 } } };
            Assert.True(store.Save(BestLapFile.From(lap, "car", "track", 3200)));
            var back = store.Load("car", "track").ToLap();
            Assert.Equal(91.5, back.LapTimeS);
            Assert.Equal(88, back.Zones[0].PeakPct);
            Assert.Equal(LapRecord.Bins, back.Coverage());

            // An unreadable file loads as null and leaves a reason in LastError.
            File.WriteAllText(store.PathFor("car", "track"), "{ damaged");
            Assert.Null(store.Load("car", "track"));
            Assert.NotNull(store.LastError);
        }

        [Fact]
        public void PropertiesFormatTimesSignsAndAdvice()
        {
            Assert.Equal("1:05.200", PropertyTable.LapText(65.2));
            Assert.Equal("-:--.---", PropertyTable.LapText(0));
            Assert.Equal("Very quick release: try easing off into the turn.", PropertyTable.Advice(new ZoneStats { Verdict = "SNAP RELEASE" }));

            // Gap is 92.345 − 91.9 = +0.445; a −14.6 m brake delta shows as −15 m with a true
            // minus sign; −0.004 s rounds to ±0.00; a 12 m pickup shows as +10 m.
            var z = new CornerResult { Ok = true, You = new CornerMeasure(), Ref = new CornerMeasure(), BrakeDeltaM = -14.6, MinDeltaKmh = -3, TimeDeltaS = -0.004, PickupDeltaM = 12 };
            var v = new FastView { Has = true, Pro = true, Reliable = true, RefLapS = 91.9, YourLapS = 92.345, Rows = new[] { z }, Last = z, LastLabel = "T1" };
            var props = new Dictionary<string, Func<object>>();
            FastProps.AddTo((n, f) => props[n] = f, () => v);
            Assert.Equal("+0.445", props["Fast.Gap"]());
            Assert.Equal("−15 m", props["Fast.Row.00.Brake"]());
            Assert.Equal("±0.00", props["Fast.Row.00.Time"]());
            Assert.Equal("+10 m", props["Fast.Last.Pickup"]());
            Assert.Equal("As quick as the fastest here.", props["Fast.Last.Advice"]());
            z.TimeDeltaS = 0.3;
            // Once time is lost, the advice turns the brake delta into "about 15 m later".
            Assert.Equal("Brake later: they brake about 15 m later and carry more speed.", props["Fast.Last.Advice"]());
            v.Reliable = false;
            // Without reliable position data the brake figures are hidden and the advice falls
            // back to the time lost.
            Assert.Equal("--", props["Fast.Row.00.Brake"]());
            Assert.Equal("Lost 0.30 s here (position data too rough for more).", props["Fast.Last.Advice"]());
            v.Has = false;
            Assert.StartsWith("Drive a clean lap", (string)props["Fast.Last.Advice"]());
        }
    }
}
