using System;
using GameReaderCommon;
using Newtonsoft.Json;

namespace NordaDex.TelemetryPlugin.Models
{
    /// <summary>
    /// High-rate live frame published over MQTT at the configured rate.
    /// </summary>
    public class TelemetryFrame
    {
        /// <summary>
        /// Payload schema version for consumers.
        /// </summary>
        [JsonProperty("v")] public int V { get; set; } = 1;
        /// <summary>
        /// Unix epoch milliseconds in UTC at build time.
        /// </summary>
        [JsonProperty("ts")] public long Ts { get; set; }
        [JsonProperty("game")] public string Game { get; set; }
        [JsonProperty("driver")] public string Driver { get; set; }
        [JsonProperty("car")] public string Car { get; set; }
        [JsonProperty("carClass")] public string CarClass { get; set; }
        [JsonProperty("track")] public string Track { get; set; }
        [JsonProperty("trackConfig")] public string TrackConfig { get; set; }
        [JsonProperty("trackId")] public string TrackId { get; set; }
        [JsonProperty("carId")] public string CarId { get; set; }
        /// <summary>
        /// Null when the game reports zero.
        /// </summary>
        [JsonProperty("trackLengthM")] public double? TrackLengthM { get; set; }
        [JsonProperty("session")] public string Session { get; set; }
        [JsonProperty("speedKmh")] public double? SpeedKmh { get; set; }
        [JsonProperty("gear")] public int? Gear { get; set; }
        /// <summary>
        /// Truncated from the fractional value.
        /// </summary>
        [JsonProperty("rpm")] public int? Rpm { get; set; }
        [JsonProperty("maxRpm")] public int? MaxRpm { get; set; }
        [JsonProperty("throttlePct")] public double? ThrottlePct { get; set; }
        [JsonProperty("brakePct")] public double? BrakePct { get; set; }
        [JsonProperty("clutchPct")] public double? ClutchPct { get; set; }
        [JsonProperty("fuelL")] public double? FuelL { get; set; }
        [JsonProperty("position")] public int? Position { get; set; }
        /// <summary>
        /// Nullable in the type, but the builder always sets it.
        /// </summary>
        [JsonProperty("inPit")] public bool? InPit { get; set; }
        /// <summary>Horizontal position. Game world coordinates.</summary>
        [JsonProperty("x")] public double? X { get; set; }
        /// <summary>Forward/back coordinate. Game world coordinates.</summary>
        [JsonProperty("z")] public double? Z { get; set; }
        [JsonProperty("airTempC")] public double? AirTempC { get; set; }
        [JsonProperty("trackTempC")] public double? TrackTempC { get; set; }
        [JsonProperty("sessionTimeLeftS")] public double? SessionTimeLeftS { get; set; }
        /// <summary>green | yellow | white | blue | black | orange | checkered — null if none lit.</summary>
        [JsonProperty("flag")] public string Flag { get; set; }
        [JsonProperty("lap")] public TelemetryLap Lap { get; set; }
        [JsonProperty("rig")] public TelemetryRig Rig { get; set; }
        /// <summary>The driver the rig's current driver code resolved to.</summary>
        [JsonProperty("nordadexDriver")] public TelemetryNordadexDriver NordadexDriver { get; set; }
    }

    /// <summary>The rig this plugin is running on. Distinct from Driver,
    /// which is the person driving the car.</summary>
    public class TelemetryRig
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }

    /// <summary>Public display subset of the resolved driver.</summary>
    public class TelemetryNordadexDriver
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("nickname")] public string Nickname { get; set; }
        [JsonProperty("driverNumber")] public string DriverNumber { get; set; }
        [JsonProperty("nationality")] public string Nationality { get; set; }
        [JsonProperty("photoUrl")] public string PhotoUrl { get; set; }
    }

    public class TelemetryLap
    {
        // completed/current are lap numbers, not durations; the `*S` fields are seconds.
        [JsonProperty("completed")] public int? Completed { get; set; }
        /// <summary>
        /// These are lap counts from the game, not durations.
        /// </summary>
        [JsonProperty("current")] public int? Current { get; set; }
        [JsonProperty("currentS")] public double? CurrentS { get; set; }
        [JsonProperty("lastS")] public double? LastS { get; set; }
        [JsonProperty("bestS")] public double? BestS { get; set; }
        /// <summary>
        /// Fraction of the lap completed, rounded to 4 decimals.
        /// </summary>
        [JsonProperty("trackPct")] public double? TrackPct { get; set; }
        /// <summary>Index of the current sector.</summary>
        [JsonProperty("sector")] public int? Sector { get; set; }
        /// <summary>Seconds, 3 entries (index 2 reserved / null).</summary>
        [JsonProperty("sectorsS")] public double?[] SectorsS { get; set; }
        /// <summary>Seconds, 3 entries.</summary>
        [JsonProperty("lastSectorsS")] public double?[] LastSectorsS { get; set; }
    }
}
