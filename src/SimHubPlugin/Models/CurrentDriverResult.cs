/*
 * Carries the deserialized reply of the current-driver request: the organization slug plus nested
 * rig and driver objects, with each snake_case JSON field mapped to a property through
 * JsonProperty.
 */
using System;
using Newtonsoft.Json;

namespace NordaDex.SimHubPlugin.Models
{
    /// <summary>Result of GET /simhub/current-driver: the rig and its current driver.</summary>
    public class CurrentDriverResult
    {
        [JsonProperty("organization_slug")]
        public string OrganizationSlug { get; set; }

        [JsonProperty("rig")]
        public CurrentRig Rig { get; set; }

        [JsonProperty("driver")]
        public CurrentDriver Driver { get; set; }
    }

    public class CurrentRig
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Driver and booking details; every identifier, DriverNumber included, is kept as a string
    /// exactly as received.
    /// </summary>
    public class CurrentDriver
    {
        [JsonProperty("booking_id")]
        public string BookingId { get; set; }

        [JsonProperty("user_id")]
        public string UserId { get; set; }

        [JsonProperty("nickname")]
        public string Nickname { get; set; }

        [JsonProperty("driver_number")]
        public string DriverNumber { get; set; }

        [JsonProperty("nationality")]
        public string Nationality { get; set; }

        [JsonProperty("photo_url")]
        public string PhotoUrl { get; set; }

        /// <summary>
        /// Nullable, so a missing or null booking end time stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("booking_ends_at")]
        public DateTime? BookingEndsAt { get; set; }
    }
}
