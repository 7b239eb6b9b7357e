/*
 * Declares shared core types: ARGB hex color constants with full alpha, a license-check contract,
 * and a mutable struct of numeric readings plus a pit flag.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanreTia.Threshold.Core
{
    // ------------------------------------------------------------------ colors
    public static class Colors
    {
        public const string Green  = "#FF36D67E"; // on target
        public const string Amber  = "#FFFFB02E"; // warn / hint
        public const string Red    = "#FFFF4D4D"; // over limit
        public const string Purple = "#FFB46CFF";
        public const string Fg     = "#FFE8EAED";
        public const string Dim    = "#FF8A9099";
        public const string Off    = "#FF3A414B";
    }

    // ------------------------------------------------------------------ license
    public interface ILicenseProvider
    {
        /// <summary>
        /// Callers pass in the current UTC date, so a check can run against any date.
        /// </summary>
        LicenseResult Check(string key, string product, DateTime todayUtc);
    }

    // ------------------------------------------------------------------ sample
    public struct Sample
    {
        /// <summary>
        /// Sample is a struct, so assigning or passing it copies every field.
        /// </summary>
        public double T;
        public double Pct;
        public double Brake;
        public double Throttle;
        public double SpeedKmh;
        public bool   InPit;
    }
}
