// Stand-in for SimHub's game data: what a game reader hands the plug-ins each frame. Only the
// members the NordaDex plug-in reads, as plain settable properties so frames can be read from JSON.
using System;

namespace GameReaderCommon
{
    public class GameData
    {
        public string GameName { get; set; }
        public bool GameRunning { get; set; }
        /// <summary>The newest frame; null while no game sends data.</summary>
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public string PlayerName { get; set; }
        public string CarModel { get; set; }
        public string CarClass { get; set; }
        public string CarId { get; set; }
        public string TrackName { get; set; }
        public string TrackConfig { get; set; }
        public string TrackId { get; set; }
        public double TrackLength { get; set; }
        public string SessionTypeName { get; set; }
        public int TotalLaps { get; set; }
        public int RemainingLaps { get; set; }
        public TimeSpan SessionTimeLeft { get; set; }
        public double AirTemperature { get; set; }
        public double RoadTemperature { get; set; }

        public double SpeedKmh { get; set; }
        public string Gear { get; set; }
        public double Rpms { get; set; }
        public double MaxRpm { get; set; }
        public double Throttle { get; set; }
        public double Brake { get; set; }
        public double Clutch { get; set; }
        public double Fuel { get; set; }
        public int Position { get; set; }
        public int IsInPit { get; set; }
        /// <summary>World position: X, Y, Z.</summary>
        public double[] CarCoordinates { get; set; }

        public int Flag_Checkered { get; set; }
        public int Flag_Black { get; set; }
        public int Flag_Orange { get; set; }
        public int Flag_Yellow { get; set; }
        public int Flag_Blue { get; set; }
        public int Flag_White { get; set; }
        public int Flag_Green { get; set; }

        public int CompletedLaps { get; set; }
        public int CurrentLap { get; set; }
        public TimeSpan CurrentLapTime { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public TimeSpan BestLapTime { get; set; }
        public bool IsLapValid { get; set; }
        public double TrackPositionPercent { get; set; }
        public int CurrentSectorIndex { get; set; }
        public TimeSpan? Sector1Time { get; set; }
        public TimeSpan? Sector2Time { get; set; }
        public TimeSpan? Sector1LastLapTime { get; set; }
        public TimeSpan? Sector2LastLapTime { get; set; }
        public TimeSpan? Sector3LastLapTime { get; set; }
    }
}
