using Newtonsoft.Json;

namespace NordaDex.TelemetryPlugin.Models
{
    /// <summary>
    /// Per-rig MQTT config served by GET /simhub/config.
    /// </summary>
    public class PluginConfig
    {
        [JsonProperty("mqtt_url")] public string MqttUrl { get; set; }
        [JsonProperty("mqtt_username")] public string MqttUsername { get; set; }
        [JsonProperty("mqtt_password")] public string MqttPassword { get; set; }
        [JsonProperty("publish_hz")] public int PublishHz { get; set; }

        /// <summary>True when connection-relevant fields differ (reconnect needed).</summary>
        public bool BrokerDiffers(PluginConfig other)
        {
            return other == null
                || MqttUrl != other.MqttUrl
                || MqttUsername != other.MqttUsername
                || MqttPassword != other.MqttPassword;
        }
    }
}
