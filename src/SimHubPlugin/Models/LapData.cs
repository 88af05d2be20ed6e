/*
 * Holds one completed lap as LapTracker builds it on the frame where the completed-lap count
 * rises; sector times are 0 when the game reports none, and fuel used is clamped to zero or more.
 */
using System;

namespace NordaDex.SimHubPlugin.Models
{
    public class LapData
    {
        public string SessionId { get; set; }
        public int LapNumber { get; set; }
        public double LapTimeSeconds { get; set; }
        public double Sector1Seconds { get; set; }
        public double Sector2Seconds { get; set; }
        public double Sector3Seconds { get; set; }
        public bool Valid { get; set; }
        public double FuelUsedLitres { get; set; }
        public double TopSpeedKmh { get; set; }
        public double AverageSpeedKmh { get; set; }
        public string TyreCompound { get; set; }
        public DateTime CompletedAtUtc { get; set; }
    }
}
