/*
 * Publishes the VS FASTEST screen as named properties. AddTo registers each name with a getter
 * through the supplied add callback. Each getter calls the V delegate again whenever it is read,
 * so values follow whatever FastView V returns at that moment. Shared helpers turn signed deltas
 * into text with an explicit sign and choose colours from fixed thresholds. Rows and trace points
 * are registered once per slot, and they show empty or "--" text when the view has fewer rows or
 * its data is not marked reliable. Advice reduces the last corner to one sentence by checking
 * cases in a fixed priority order.
 */
using System;
using System.Globalization;

namespace LanreTia.Threshold.Core
{
    /// <summary>
    /// VS FASTEST properties: each corner compared with the session's fastest lap.
    /// Every <c>Fast.*</c> property exists even without data or licence: then
    /// Has is false and the rows are empty.
    /// </summary>
    public static class FastProps
    {
        /// <summary>
        /// Invariant culture keeps the decimal separator a '.' whatever the user's locale.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Rounds before picking the sign, so the sign matches the digits shown. For example,
        /// -0.0004 at dp 3 rounds to zero and prints "±0.000", and 1.236 at dp 2 prints "+1.24".
        /// Negative values use the Unicode minus sign, not a hyphen.
        /// </summary>
        static string Signed(double v, int dp)
        {
            v = Math.Round(v, dp);
            var f = dp == 0 ? "0" : "0." + new string('0', dp);
            return (v > 0 ? "+" : v < 0 ? "−" : "±") + Math.Abs(v).ToString(f, IC);
        }
        /// <summary>
        /// A negative time delta is a gain. At -0.01 s or below it is green, at +0.01 s or above it
        /// is red, and anything between counts as level and is dim.
        /// </summary>
        static string TimeColor(double d) => d <= -0.01 ? Colors.Green : d >= 0.01 ? Colors.Red : Colors.Dim;
        /// <summary>
        /// A delta of -0.5 or above is green, including any positive value. A delta of -2 or below
        /// is red. Anything between is amber, so -1.2 gives amber.
        /// </summary>
        static string SpeedColor(double d) => d >= -0.5 ? Colors.Green : d <= -2 ? Colors.Red : Colors.Amber;
        /// <summary>
        /// Within ±5 m either way is green and anything further is amber, so the sign does not
        /// change the colour.
        /// </summary>
        static string PointColor(double d) => Math.Abs(d) <= 5 ? Colors.Green : Colors.Amber;
        /// <summary>
        /// Rejects NaN and infinities so that formatting never prints them; callers show "--"
        /// instead.
        /// </summary>
        static bool Ok(double x) => !(double.IsNaN(x) || double.IsInfinity(x));

        /// <summary>
        /// Several getters call V more than once, so they mix values if V returns a different view
        /// partway through a single read.
        /// </summary>
        public static void AddTo(Action<string, Func<object>> add, Func<FastView> V)
        {
            // When Z is null no corner has finished yet, and every Fast.Last getter then returns
            // its placeholder.
            Func<CornerResult> Z = () => V().Last;  // last finished corner

            add("Fast.Has", () => V().Has);
            add("Fast.Status", () => V().Status);
            // Reliable and RefIsYou read false whenever Has is false, whatever else the view
            // holds.
            add("Fast.Reliable", () => V().Has && V().Reliable);
            add("Fast.RefIsYou", () => V().Has && V().RefIsYou);
            add("Fast.RefName", () => V().Has ? (V().RefIsYou ? "You" : V().RefName) : "");
            // The "-:--.---" placeholder keeps the lap-time layout when there is no data.
            add("Fast.RefLap", () => V().Has ? PropertyTable.LapText(V().RefLapS) : "-:--.---");
            add("Fast.YourLap", () => V().Has ? PropertyTable.LapText(V().YourLapS) : "-:--.---");
            // The gap is your lap minus the reference lap, so a slower lap is positive: 92.450
            // against 91.800 gives "+0.650". A YourLapS of zero or less counts as no lap yet.
            add("Fast.Gap", () => (V().Has && V().YourLapS > 0) ? Signed(V().YourLapS - V().RefLapS, 3) : "");
            add("Fast.GapColor", () => (V().Has && V().YourLapS > 0) ? TimeColor(V().YourLapS - V().RefLapS) : Colors.Fg);
            add("Fast.Title", () => !V().Has ? "VS FASTEST"
                : (V().RefIsYou ? "VS FASTEST · you are the fastest in your class"
                                : "VS FASTEST · " + V().RefName + " " + PropertyTable.LapText(V().RefLapS)));
            // The fraction becomes a whole-number percent, so 0.874 gives 87.
            add("Fast.Quality", () => V().Has ? Math.Round(V().Quality * 100) : 0);
            add("Fast.QualityText", () => !V().Has ? "" : (V().RefIsYou ? "Reference is your own lap"
                                                       : (V().Reliable ? "Their speed is worked out from position: brake points about ±8 m"
                                                                       : "Rough position data: corner times only")));
            // Only a view that has data but is not reliable turns amber; both other cases stay
            // dim.
            add("Fast.QualityColor", () => !V().Has ? Colors.Dim : (V().Reliable ? Colors.Dim : Colors.Amber));

            // 12 rows, empty rows hidden (VS FASTEST)
            for (int slot = 0; slot < FastView.MaxRows; slot++)
            {
                // Copies the loop index into i so that each closure keeps its own slot. The prefix
                // looks like "Fast.Row.03.".
                int i = slot; string pre = "Fast.Row." + i.ToString("00") + ".";
                // Returns null for slots past the current row count, and every row getter treats
                // null as an empty row.
                Func<CornerResult> R = () => { var rr = V(); return i < rr.Rows.Length ? rr.Rows[i] : null; };
                Func<bool> Rel = () => V().Reliable;

                add(pre + "Visible", () => i < V().Rows.Length);
                add(pre + "Label",   () => i < V().Rows.Length ? "T" + (i + 1) : "");
                // Bounds-checked against RowPrev's own length, separately from Rows.
                add(pre + "Prev",    () => i < V().RowPrev.Length && V().RowPrev[i]);
                // Reference equality with V().Last marks the row that holds the last finished
                // corner.
                add(pre + "IsLast",  () => { var r = R(); return r != null && r == V().Last; });
                // The brake, minimum and exit cells need both a measured corner (r.Ok) and
                // reliable data; otherwise they show "--".
                add(pre + "Brake",   () => { var r = R(); return (r != null && r.Ok && Rel()) ? Signed(r.BrakeDeltaM, 0) + " m" : "--"; });
                add(pre + "BrakeColor", () => { var r = R(); return (r != null && r.Ok && Rel()) ? PointColor(r.BrakeDeltaM) : Colors.Dim; });
                add(pre + "Min",     () => { var r = R(); return (r != null && r.Ok && Rel()) ? Signed(r.MinDeltaKmh, 0) : "--"; });
                add(pre + "MinColor",() => { var r = R(); return (r != null && r.Ok && Rel()) ? SpeedColor(r.MinDeltaKmh) : Colors.Dim; });
                // Exit also needs a finite ExitDeltaKmh, beyond the checks the brake and minimum
                // cells make.
                add(pre + "Exit",    () => { var r = R(); return (r != null && r.Ok && Rel() && Ok(r.ExitDeltaKmh)) ? Signed(r.ExitDeltaKmh, 0) : "--"; });
                add(pre + "ExitColor", () => { var r = R(); return (r != null && r.Ok && Rel() && Ok(r.ExitDeltaKmh)) ? SpeedColor(r.ExitDeltaKmh) : Colors.Dim; });
                // Time needs only a finite delta, so it still shows on unreliable data or when
                // r.Ok is false, with two decimals.
                add(pre + "Time",    () => { var r = R(); return (r != null && Ok(r.TimeDeltaS)) ? Signed(r.TimeDeltaS, 2) : "--"; });
                add(pre + "TimeColor", () => { var r = R(); return (r != null && Ok(r.TimeDeltaS)) ? TimeColor(r.TimeDeltaS) : Colors.Dim; });
            }

            // LAST CORNER VS FASTEST
            add("Fast.Last.Has", () => Z() != null);
            // LastLabel is read without checking Z, so it comes straight from the view.
            add("Fast.Last.Label", () => V().LastLabel);
            add("Fast.Last.Title", () => Z() == null ? "LAST CORNER VS FASTEST" : "LAST CORNER VS FASTEST · " + V().LastLabel);
            add("Fast.Last.Time", () => (Z() == null || !Ok(Z().TimeDeltaS)) ? "--" : Signed(Z().TimeDeltaS, 2) + " s");
            add("Fast.Last.TimeColor", () => (Z() == null || !Ok(Z().TimeDeltaS)) ? Colors.Fg : TimeColor(Z().TimeDeltaS));
            add("Fast.Last.TimeSub", () => { var z = Z(); if (z == null || !Ok(z.TimeDeltaS)) return "";
                // Anything under 0.01 s either way reads as the same; a positive delta means time
                // lost.
                return Math.Abs(z.TimeDeltaS) < 0.01 ? "same as the fastest" : (z.TimeDeltaS > 0 ? "lost through the corner" : "gained through the corner"); });
            add("Fast.Last.Brake", () => { var z = Z(); return (z != null && z.Ok && V().Reliable) ? Signed(z.BrakeDeltaM, 0) + " m" : "--"; });
            add("Fast.Last.BrakeSub", () => { var z = Z(); if (z == null || !z.Ok || !V().Reliable) return "";
                // A negative brake delta reads as braking earlier. Within ±5 m counts as the same,
                // matching PointColor's green band.
                return Math.Abs(z.BrakeDeltaM) <= 5 ? "about the same" : (z.BrakeDeltaM < 0 ? "you brake earlier" : "you brake later"); });
            add("Fast.Last.BrakeColor", () => { var z = Z(); return (z != null && z.Ok && V().Reliable) ? PointColor(z.BrakeDeltaM) : Colors.Fg; });
            add("Fast.Last.Min", () => { var z = Z(); return (z != null && z.Ok && V().Reliable) ? Signed(z.MinDeltaKmh, 0) + " km/h" : "--"; });
            add("Fast.Last.MinSub", () => { var z = Z(); if (z == null || !z.Ok || !V().Reliable) return "";
                // Shows both cars' absolute minimum speeds rather than the delta.
                return "slowest point: you " + z.You.MinKmh.ToString("0", IC) + ", fastest " + z.Ref.MinKmh.ToString("0", IC); });
            add("Fast.Last.MinColor", () => { var z = Z(); return (z != null && z.Ok && V().Reliable) ? SpeedColor(z.MinDeltaKmh) : Colors.Fg; });
            // Rounds the pickup delta to the nearest 5 m before adding the sign: 12 m becomes "+10
            // m" and 13 m becomes "+15 m".
            add("Fast.Last.Pickup", () => { var z = Z(); return (z != null && z.Ok && V().Reliable) ? Signed(Math.Round(z.PickupDeltaM / 5) * 5, 0) + " m" : "--"; });
            add("Fast.Last.PickupSub", () => { var z = Z(); if (z == null || !z.Ok || !V().Reliable) return "";
                // Uses a wider ±10 m band than brake points, and a positive delta means you start
                // accelerating later.
                return Math.Abs(z.PickupDeltaM) <= 10 ? "speeding up at about the same place"
                     : (z.PickupDeltaM > 0 ? "you start speeding up later" : "you start speeding up earlier"); });
            add("Fast.Last.Exit", () => { var z = Z(); return (z != null && z.Ok && V().Reliable && Ok(z.ExitDeltaKmh)) ? Signed(z.ExitDeltaKmh, 0) + " km/h" : "--"; });
            // the window after the point
            add("Fast.Last.ExitSub", () => { var z = Z(); return (z != null && z.Ok && V().Reliable) ? CornerMath.ExitM.ToString("0", IC) + " m after their slowest point" : ""; });
            add("Fast.Last.ExitColor", () => { var z = Z(); return (z != null && z.Ok && V().Reliable && Ok(z.ExitDeltaKmh)) ? SpeedColor(z.ExitDeltaKmh) : Colors.Fg; });
            // The advice text comes from Advice, which applies its own ordering of cases.
            add("Fast.Last.Advice", () => Advice(Z(), V()));

            // SPEED THROUGH THE CORNER
            add("Fast.Trace.Has", () => Z() != null && V().TraceMax > V().TraceMin);
            add("Fast.Trace.Title", () => Z() == null ? "SPEED THROUGH THE CORNER"
                : (V().LastLabel + (V().Reliable ? " · SPEED: YOU vs FASTEST" : " · YOUR SPEED (fastest car hidden: rough data)")));
            add("Fast.Trace.MaxText", () => V().TraceMax > V().TraceMin ? V().TraceMax.ToString("0", IC) + " km/h" : "");
            add("Fast.Trace.MinText", () => V().TraceMax > V().TraceMin ? V().TraceMin.ToString("0", IC) + " km/h" : "");
            // CornerResult.TraceN points per line, as many as TraceYou and TraceRef hold.
            for (int s = 0; s < CornerResult.TraceN; s++)
            {
                // b copies s for each closure, so names run from "Fast.Trace.00.You" up to TraceN
                // minus one.
                int b = s; string pre = "Fast.Trace." + b.ToString("00");
                add(pre + ".You", () => V().TraceYou[b]);
                add(pre + ".Ref", () => V().TraceRef[b]);
            }
        }

        /// <summary>One line of advice for the last corner.</summary>
        public static string Advice(CornerResult z, FastView v)
        {
            // Cases are checked in priority order: no data, reference is you, no corner, corner
            // not measured, rough data. The coaching cases come only after all of these. Pro only
            // changes which no-data message is given.
            if (!v.Has) return v.Pro ? "Drive a clean lap: the fastest lap by anyone in your class becomes the reference."
                                    : "A licence adds this screen: each corner compared with the session's fastest lap in your class (iRacing).";
            if (v.RefIsYou) return "You hold the fastest lap: this compares you with your own best.";
            if (z == null) return "Finish a corner to compare it.";
            if (!z.Ok) return "Couldn't measure this corner cleanly.";

            // Rough data gives a time verdict only, with a 0.02 s dead band. A TimeDeltaS of 0.137
            // yields "Lost 0.14 s here".
            if (!v.Reliable)
                return Math.Abs(z.TimeDeltaS) < 0.02 ? "Same time as the fastest here." : ((z.TimeDeltaS > 0 ? "Lost " : "Gained ") + Math.Abs(z.TimeDeltaS).ToString("0.00", IC) + " s here (position data too rough for more).");

            // Every gain passes here too, because any negative delta is below 0.02.
            if (z.TimeDeltaS < 0.02) return "As quick as the fastest here.";
            // Counts as slower at 2 km/h down at the slowest point, and at 3 km/h down on exit
            // when the exit delta is finite.
            bool speedDown = z.MinDeltaKmh <= -2.0;
            bool exitDown = Ok(z.ExitDeltaKmh) && z.ExitDeltaKmh <= -3.0;
            // Braking more than 6 m earlier together with a minimum-speed deficit: a BrakeDeltaM
            // of -14.6 gives "about 15 m later".
            if (z.BrakeDeltaM < -6 && speedDown) return "Brake later: they brake about " + Math.Round(-z.BrakeDeltaM).ToString("0", IC) + " m later and carry more speed.";
            if (z.BrakeDeltaM > 6 && speedDown) return "You brake later but are slower in the middle: try a touch earlier.";
            if (speedDown) return "Carry more speed: " + Math.Round(-z.MinDeltaKmh).ToString("0", IC) + " km/h slower at the slowest point.";
            // Exit advice fires on the exit deficit or on a pickup more than 10 m later than the
            // reference.
            if (exitDown || z.PickupDeltaM > 10) return "Exit: they get going sooner. Get back to full throttle earlier.";
            if (z.BrakeDeltaM < -6) return "Brake later: about " + Math.Round(-z.BrakeDeltaM).ToString("0", IC) + " m in it.";
            // This fallback is reached when none of the brake, speed or exit patterns match.
            return "Lost " + z.TimeDeltaS.ToString("0.00", IC) + " s: compare the speed lines below.";
        }
    }
}
