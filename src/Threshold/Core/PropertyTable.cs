/*
 * Turns the coach hub's state into a flat list of named getters that the plugin exposes as
 * properties. Build pairs each name with a lambda that reads the hub and its shown engine's view
 * only when it is evaluated, so values follow whatever engine and view are current. The formatting
 * helpers turn numbers into invariant-culture text, signed deltas and lap times, and pick colours
 * by sign. Per-zone rows and brake-trace points get numbered names, and FastProps appends its own
 * entries through the same add action before the list is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanreTia.Threshold.Core
{
    /// <summary>Builds named properties over the hub.</summary>
    public static class PropertyTable
    {
        /// <summary>
        /// Row and trace counts are fixed when Build runs, so the set of property names never
        /// changes during a session; rows beyond the view's Rows.Count simply read as empty.
        /// </summary>
        const int MaxRows = BrakeEngine.MaxZones, TraceN = BrakeEngine.TraceN;

        /// <summary>
        /// Deltas within half a hundredth of zero count as no change: -0.01 is green, 0.004 is dim
        /// and 0.02 is red, so a lower delta reads as better.
        /// </summary>
        static string DColor(double d) { return d <= -0.005 ? Colors.Green : d >= 0.005 ? Colors.Red : Colors.Dim; }
        static string F(double v, string fmt) { return v.ToString(fmt, IC); }
        static string Signed(double v, string fmt)
        {
            // dp is the number of digits after the point in the format: "0.00" gives 2 and "0"
            // gives 0, so rounding below matches what ToString will print.
            int dp = fmt.Contains(".") ? fmt.Length - fmt.IndexOf('.') - 1 : 0;
            v = Math.Round(v, dp);               // a change that rounds away must read as "same", not "−0"
            // The sign is written by hand, using the minus character and "±" for zero, and the
            // magnitude is printed with Math.Abs so ToString never adds its own hyphen.
            string sign = v > 0 ? "+" : v < 0 ? "−" : "±";
            return sign + Math.Abs(v).ToString(fmt, IC);
        }

        public static string LapText(double s)
        {
            // Zero or negative means no lap time, shown as the dashed placeholder.
            if (s <= 0) return "-:--.---";
            // Rounded as ToString rounds, but before the split, so 59.9996 reads 1:00.000.
            s = (double)Math.Round((decimal)s, 3, MidpointRounding.AwayFromZero);
            // For 83.4567 rounding gives 83.457, so m is 1 and rem is 23.457, giving "1:23.457";
            // for 65.2 rem is 5.2, which gets a leading zero: "1:05.200".
            int m = (int)(s / 60.0); double rem = s - m * 60;
            return m + ":" + (rem < 10 ? "0" : "") + rem.ToString("0.000", IC);
        }

        public static List<KeyValuePair<string, Func<object>>> Build(CoachHub hub)
        {
            // Pairs are kept in the order they are added; names are not checked for duplicates
            // here.
            var L = new List<KeyValuePair<string, Func<object>>>();
            Action<string, Func<object>> add = (n, f) => L.Add(new KeyValuePair<string, Func<object>>(n, f));
            // Each property reads hub.ShownEngine.View when evaluated, so it follows the current view.
            Func<CoachView> V = () => hub.ShownEngine.View;
            Func<bool> Pro = () => hub.Pro;
            // Z reads LastZone afresh on each call and may be null, which is why most Last.*
            // getters test it first and fall back to "--", "" or 0.
            Func<ZoneStats> Z = () => V().LastZone;

            add("Demo", () => hub.DemoRunning);
            add("Pro", () => hub.Pro);
            add("Licensed", () => hub.License.Valid);
            // Demo mode takes precedence over the licence state.
            add("LicenseText", () => hub.DemoRunning ? "DEMO DATA" : (hub.License.Valid ? hub.License.Display : "Free version · best-lap comparison needs a licence"));
            add("Status", () => hub.DemoRunning ? "DEMO DATA · synthetic F4-style laps" : hub.Status);
            add("Car", () => hub.DemoRunning ? "Demo F4" : hub.Car);
            add("Track", () => hub.DemoRunning ? "Demo Raceway" : hub.Track);
            add("HasBest", () => V().HasBest);
            add("BestLap", () => V().HasBest ? LapText(V().BestLapS) : "-:--.---");
            add("LastLap", () => LapText(V().LastLapS));
            add("ValidLaps", () => V().ValidLaps);
            add("Live.Brake", () => Math.Round(V().LiveBrake, 1));
            add("Zone.Active", () => V().Active);
            add("Zone.Label", () => V().Active ? (V().ActiveLabel ?? "") : "");
            // An empty car name drops the whole car and track part; the lap count is appended only
            // once LapsCompleted is above zero, giving for example "Car · Track · 3 clean laps".
            add("Header", () => { string c = hub.DemoRunning ? "Demo F4" : hub.Car, t = hub.DemoRunning ? "Demo Raceway" : hub.Track;
                return (c.Length == 0 ? "" : c.Trim() + " · " + t) + (V().LapsCompleted > 0 ? " · " + V().ValidLaps + (V().ValidLaps == 1 ? " clean lap" : " clean laps") : ""); });
            add("Upsell", () => Pro() ? "" : "Free version: zone numbers for this session. A licence adds best-lap comparison, the best-lap trace and saved best laps.");

            add("Last.Title", () => Z() == null ? "LAST ZONE" : "LAST ZONE · " + V().LastLabel);
            add("Trace.Title", () => { string tl = V().TraceLabel ?? ""; return (tl.Length > 0 ? tl + " · " : "") + "BRAKE TRACE" + (V().TraceHasBest && Pro() ? " VS YOUR BEST LAP" : ""); });
            add("Zone.Peak", () => V().Active ? Math.Round(V().ActivePeak) : 0d);
            add("Last.Has", () => Z() != null);
            add("Last.Label", () => V().LastLabel ?? "");
            add("Last.Peak", () => Z() == null ? 0d : Math.Round(Z().PeakPct));
            add("Last.PeakText", () => Z() == null ? "--" : F(Z().PeakPct, "0") + "%");
            add("Last.PeakSub", () => { ZoneStats z = Z(); return z == null ? "" : F(z.TimeOver95, "0.00") + " s over " + F(hub.ShownEngine.Settings.OverPeakPct, "0") + "%"; });
            add("Last.PeakSubColor", () => { ZoneStats z = Z(); return z != null && z.TimeOver95 >= hub.ShownEngine.Settings.OverPeakWarnS ? Colors.Red : Colors.Dim; });
            add("Last.Over90Text", () => Z() == null ? "--" : F(Z().TimeOver90, "0.00") + " s");
            add("Last.ReleaseText", () => Z() == null ? "--" : F(Z().ReleaseS, "0.00") + " s");
            add("Last.ReleaseSub", () => { ZoneStats z = Z(); if (z == null || !Pro() || !z.ReleaseDeltaS.HasValue) return "";
                // A release delta under 0.02 s reads as "same as best"; 0.15 gives "0.15 s longer
                // than best" and -0.15 gives "0.15 s shorter than best".
                double d = z.ReleaseDeltaS.Value; return Math.Abs(d) < 0.02 ? "same as best" : (F(Math.Abs(d), "0.00") + " s " + (d > 0 ? "longer" : "shorter") + " than best"); });
            add("Last.MinKmhText", () => Z() == null ? "--" : F(Z().MinKmh, "0") + " km/h");
            add("Last.MinKmhSub", () => { ZoneStats z = Z(); return z == null || !Pro() || z.MinKmhDelta == null ? "" : Signed(Math.Round(z.MinKmhDelta.Value), "0") + " vs best"; });
            add("Last.MinKmhSubColor", () => { ZoneStats z = Z(); return z == null || z.MinKmhDelta == null ? Colors.Dim : (z.MinKmhDelta.Value < -0.5 ? Colors.Red : Colors.Green); });
            add("Last.EntryKmhText", () => Z() == null ? "--" : F(Z().EntryKmh, "0") + " km/h");
            // With a licence and a point delta this shows signed metres; otherwise it shows the
            // zone start as lap distance, StartPct times the track length, so 0.25 on a 4000 m
            // track gives "1000 m". A length of 100 m or less is treated as unknown and gives "0
            // m".
            add("Last.PointText", () => { ZoneStats z = Z(); if (z == null) return "--"; if (Pro() && z.PointDeltaM.HasValue) return Signed(Math.Round(z.PointDeltaM.Value), "0") + " m"; return F(z.StartPct * (hub.ShownEngine.TrackLengthM > 100 ? hub.ShownEngine.TrackLengthM : 0), "0") + " m"; });
            // Less than 1 m either way counts as the same point; a positive delta means a later
            // brake point.
            add("Last.PointSub", () => { ZoneStats z = Z(); if (z == null) return ""; if (Pro() && z.PointDeltaM.HasValue) { double d = z.PointDeltaM.Value; return Math.Abs(d) < 1 ? "same as best" : ((d > 0 ? "later" : "earlier") + " than best"); } return hub.ShownEngine.TrackLengthM > 100 ? "lap distance" : ""; });
            // A licensed point delta within PointToleranceM is green and anything beyond it is
            // amber.
            add("Last.PointSubColor", () => { ZoneStats z = Z(); return z == null || !z.PointDeltaM.HasValue || !Pro() ? Colors.Dim : (Math.Abs(z.PointDeltaM.Value) <= hub.ShownEngine.Settings.PointToleranceM ? Colors.Green : Colors.Amber); });
            add("Last.TimeText", () => { ZoneStats z = Z(); return z == null || !Pro() || !z.TimeDeltaS.HasValue ? "" : Signed(z.TimeDeltaS.Value, "0.00") + " s"; });
            add("Last.TimeColor", () => { ZoneStats z = Z(); return z == null || !z.TimeDeltaS.HasValue ? Colors.Fg : DColor(z.TimeDeltaS.Value); });
            add("Last.Verdict", () => Z() == null ? "" : Z().Verdict);
            add("Last.VerdictColor", () => Z() == null ? Colors.Off : Z().VerdictColor);
            add("Last.Advice", () => Advice(Z()));

            // One row of properties per zone of the lap, up to a fixed number of rows.
            for (int i = 0; i < MaxRows; i++)
            {
                // idx is copied on each pass so every lambda captures its own row number;
                // capturing i would make all of them read the value i has after the loop.
                int idx = i;
                string k = "Row." + idx.ToString("00") + ".";
                Func<ZoneStats> R = () => idx < V().Rows.Count ? V().Rows[idx] : null;
                add(k + "Visible", () => R() != null);
                // The label is one-based, taken from RefIndex when it is non-negative and from
                // Order otherwise, so RefIndex 2 gives "Z3".
                add(k + "Label", () => { ZoneStats z = R(); return z == null ? "" : "Z" + ((z.RefIndex >= 0 ? z.RefIndex : z.Order) + 1); });
                // A negative PeakPct marks a row with no reading, shown as "--" here and in
                // MinKmh.
                add(k + "Peak", () => { ZoneStats z = R(); return z == null || z.PeakPct < 0 ? "--" : F(z.PeakPct, "0") + "%"; });
                add(k + "MinKmh", () => { ZoneStats z = R(); return z == null || z.PeakPct < 0 ? "--" : F(z.MinKmh, "0"); });
                add(k + "Delta", () => { ZoneStats z = R(); return z == null || !Pro() || !z.TimeDeltaS.HasValue ? "" : Signed(z.TimeDeltaS.Value, "0.00"); });
                add(k + "DeltaColor", () => { ZoneStats z = R(); return z == null || !z.TimeDeltaS.HasValue ? Colors.Fg : DColor(z.TimeDeltaS.Value); });
                add(k + "Verdict", () => { ZoneStats z = R(); return z == null ? "" : z.Verdict; });
                add(k + "VerdictColor", () => { ZoneStats z = R(); return z == null || z.Verdict == "" ? Colors.Off : z.VerdictColor; });
                // Reference comparison picks out the row that is the same object as the view's
                // LastZone.
                add(k + "IsLast", () => { ZoneStats z = R(); return z != null && z == V().LastZone; });
            }

            // Brake trace: live, throttle and best-lap values at evenly spaced points.
            add("Trace.Label", () => V().TraceLabel ?? "");
            add("Trace.HasBest", () => V().TraceHasBest && Pro());
            add("Trace.SpanText", () => V().TraceSpanM > 0 ? F(V().TraceSpanM, "0") + " m" : "");
            for (int i = 0; i < TraceN; i++)
            {
                int idx = i;
                string k = "Trace." + idx.ToString("00");
                // A negative live sample reads as 0, whereas Thr and Best pass negatives on as -1.
                add(k + ".Live", () => { float v = V().TraceLive[idx]; return v < 0 ? 0d : Math.Round(v, 1); });
                add(k + ".Thr", () => { float v = V().TraceThr[idx]; return v < 0 ? -1d : Math.Round(v, 1); });
                // Without a licence every best-lap point reads -1, the same value as a missing
                // sample.
                add(k + ".Best", () => { if (!Pro()) return -1d; float v = V().TraceBest[idx]; return v < 0 ? -1d : Math.Round(v, 1); });
            }

            // FastProps registers its entries through the same add action, reading hub.FView each
            // time one of them is evaluated.
            FastProps.AddTo(add, () => hub.FView);
            return L;
        }

        /// <summary>
        /// Maps a verdict string to one line of advice; a null zone gives the opening hint, and an
        /// empty or unknown verdict gives an empty string.
        /// </summary>
        public static string Advice(ZoneStats z)
        {
            if (z == null) return "Brake into a corner to see your first zone.";
            switch (z.Verdict)
            {
                case "OVER-PEAK": return "Over 95% too long: lock-up risk with no ABS. Ease the peak.";
                case "SOFT PEAK": return "Low peak for a fast entry: try a firmer first hit.";
                case "EARLY BRAKE": return "Earlier than your best and slower: try braking later.";
                case "OVERSHOT": return "Later than your best but slower: try a touch earlier.";
                case "SNAP RELEASE": return "Very quick release: try easing off into the turn.";
                case "CLEAN": return "Good zone.";
                default: return "";
            }
        }
        /// <summary>
        /// The invariant culture is shared by F, Signed and LapText, so decimal points never follow
        /// the user's locale.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    }
}
