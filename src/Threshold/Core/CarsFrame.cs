namespace LanreTia.Threshold.Core
{
    /// One telemetry frame covering every car in the session, indexed by car.
    public class CarsFrame
    {
        public double T;
        /// <summary>
        /// Every array shares one index per car, and Player is the index of the player's own car.
        /// </summary>
        public float[] Pct;
        public float[] LastLapS;
        public int[] ClassId;
        public bool[] OnPit;
        public int Player;
        public double TrackLengthM;
        public System.Func<int, string> Name;
    }
}
