/*
 * Describes a session as LapTracker captures it on the session's first frame: game, car, track,
 * session type, lap counts and temperatures at that moment, under a fresh SessionId that its laps
 * and session end reuse.
 */
using System;

namespace NordaDex.SimHubPlugin.Models
{
    public class SessionData
    {
        public string SessionId { get; set; }
        public string PlayerName { get; set; }
        public string Game { get; set; }
        public string CarModel { get; set; }
        public string CarClass { get; set; }
        public string CarId { get; set; }
        public string Track { get; set; }
        public string TrackConfig { get; set; }
        public string SessionType { get; set; }
        public int TotalLaps { get; set; }
        public int RemainingLaps { get; set; }
        public double AirTemperatureC { get; set; }
        public double RoadTemperatureC { get; set; }
        public double RainDensity { get; set; }
        public DateTime StartedAtUtc { get; set; }
    }
}
