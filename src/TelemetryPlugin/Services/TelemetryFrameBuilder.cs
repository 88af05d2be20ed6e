/*
 * Turns one SimHub GameData snapshot into a TelemetryFrame ready for JSON, reading only NewData.
 * Values are rounded to fixed precision, and readings that look absent are sent as null: zero
 * track length or temperature, non-positive max RPM or position, zero-zero coordinates, and zero
 * or negative lap and sector times. Flag reduces the flag bits to one name, and ParseGear turns
 * gear text into a number.
 */
using System;
using GameReaderCommon;
using NordaDex.TelemetryPlugin.Models;

namespace NordaDex.TelemetryPlugin.Services
{
    /// <summary>
    /// Map SimHub GameData into the live MQTT frame. All reads come from NewData.
    /// </summary>
    public static class TelemetryFrameBuilder
    {
        public static TelemetryFrame Build(GameData data)
        {
            var d = data.NewData;
            double[] xyz = d.CarCoordinates;
            // Both X and Z being exactly zero is taken to mean no position, so a car truly at X=0,
            // Z=0 also reports null.
            bool posAvailable = xyz != null && xyz.Length >= 3
                                && (xyz[0] != 0.0 || xyz[2] != 0.0);

            // Ts is Unix milliseconds when the frame is built. Speed and pedals keep one decimal,
            // fuel two, track percent four, and session time left whole seconds. Rpm is always
            // filled in, even at zero.
            return new TelemetryFrame
            {
                Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Game = data.GameName,
                Driver = d.PlayerName,
                Car = d.CarModel,
                CarClass = d.CarClass,
                Track = d.TrackName,
                TrackConfig = d.TrackConfig,
                TrackId = d.TrackId,
                CarId = d.CarId,
                TrackLengthM = NonZero(d.TrackLength, 1),
                Session = d.SessionTypeName,

                SpeedKmh = Math.Round(d.SpeedKmh, 1),
                Gear = ParseGear(d.Gear),
                Rpm = (int)d.Rpms,
                MaxRpm = d.MaxRpm > 0 ? (int?)d.MaxRpm : null,
                ThrottlePct = Math.Round(d.Throttle, 1),
                BrakePct = Math.Round(d.Brake, 1),
                ClutchPct = Math.Round(d.Clutch, 1),
                FuelL = Math.Round(d.Fuel, 2),
                Position = d.Position > 0 ? (int?)d.Position : null,
                InPit = d.IsInPit != 0,

                // (0, _, 0) means "position not available" (spectating etc).
                X = posAvailable ? (double?)Math.Round(xyz[0], 2) : null,
                Z = posAvailable ? (double?)Math.Round(xyz[2], 2) : null,

                AirTempC = NonZero(d.AirTemperature, 1),
                TrackTempC = NonZero(d.RoadTemperature, 1),
                SessionTimeLeftS = d.SessionTimeLeft.TotalSeconds > 0
                    ? (double?)Math.Round(d.SessionTimeLeft.TotalSeconds)
                    : null,

                Flag = Flag(d),

                Lap = new TelemetryLap
                {
                    Completed = d.CompletedLaps,
                    Current = d.CurrentLap,
                    CurrentS = Seconds(d.CurrentLapTime),
                    LastS = Seconds(d.LastLapTime),
                    BestS = Seconds(d.BestLapTime),
                    TrackPct = Math.Round(d.TrackPositionPercent, 4),
                    Sector = d.CurrentSectorIndex,
                    SectorsS = new double?[] { Seconds(d.Sector1Time), Seconds(d.Sector2Time), null },
                    LastSectorsS = new double?[]
                    {
                        Seconds(d.Sector1LastLapTime), Seconds(d.Sector2LastLapTime), Seconds(d.Sector3LastLapTime),
                    },
                },
            };
        }

        /// <summary>
        /// Checks run in fixed priority, so with yellow and blue both lit the result is yellow, and
        /// checkered outranks every other flag.
        /// </summary>
        public static string Flag(StatusDataBase status)
        {
            if (status.Flag_Checkered != 0) return "checkered";
            if (status.Flag_Black != 0) return "black";
            if (status.Flag_Orange != 0) return "orange";
            if (status.Flag_Yellow != 0) return "yellow";
            if (status.Flag_Blue != 0) return "blue";
            if (status.Flag_White != 0) return "white";
            if (status.Flag_Green != 0) return "green";
            return null;
        }

        /// <summary>
        /// Examples: " r " gives -1, "N" gives 0, "4" gives 4, and any other non-numeric text gives
        /// null.
        /// </summary>
        public static int? ParseGear(string gear)
        {
            if (string.IsNullOrWhiteSpace(gear)) return null;
            string g = gear.Trim().ToUpperInvariant();
            if (g == "R") return -1;
            if (g == "N") return 0;
            int n;
            return int.TryParse(g, out n) ? (int?)n : null;
        }

        /// <summary>
        /// Zero becomes null; otherwise the value is rounded, so 24.56 at one digit gives 24.6.
        /// </summary>
        private static double? NonZero(double value, int digits) =>
            value == 0.0 ? null : (double?)Math.Round(value, digits);

        private static double Seconds(TimeSpan t) => Math.Round(t.TotalSeconds, 3);

        /// <summary>
        /// Zero or negative times count as not set; 83.45678 s becomes 83.457.
        /// </summary>
        private static double? Seconds(TimeSpan? t) =>
            t.HasValue && t.Value > TimeSpan.Zero ? (double?)Seconds(t.Value) : null;
    }
}
