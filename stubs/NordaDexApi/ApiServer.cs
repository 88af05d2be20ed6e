// Stand-in for the NordaDex lap-time service, the server the plug-in uploads to. It answers the
// plug-in's requests from a JSON data file (API keys; organizations with their broker settings,
// rigs and bookings) and keeps the sessions, laps and session ends it is sent, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NordaDex.Stubs.Api
{
    public sealed class ApiServer : IDisposable
    {
        private readonly ApiData _data;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _recordsLock = new object();
        private readonly Dictionary<string, JObject> _sessions = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _laps = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _sessionEnds = new Dictionary<string, JObject>();

        public ApiServer(ApiData data)
        {
            _data = data;
        }

        public static ApiData LoadData(string path) => JsonConvert.DeserializeObject<ApiData>(File.ReadAllText(path));

        /// <summary>A loopback port that nothing listens on right now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>http://127.0.0.1:PORT, without a trailing slash.</summary>
        public string BaseUrl { get; private set; }

        public IList<JObject> Sessions => Snapshot(_sessions);
        public IList<JObject> Laps => Snapshot(_laps);
        public IList<JObject> SessionEnds => Snapshot(_sessionEnds);
        /// <summary>How many records arrived that it already held.</summary>
        public int Replacements { get; private set; }

        public void Start(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "NordaDex API stand-in" }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; } // the listener was closed
                try { Handle(context); }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                    try { Reply(context, 500, new JObject { ["error"] = ex.Message }); }
                    catch (Exception) { } // the response was already closed
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var auth = request.Headers["Authorization"] ?? "";
            var apiKey = auth.StartsWith("Bearer ", StringComparison.Ordinal)
                ? _data.ApiKeys.FirstOrDefault(k => k.Key == auth.Substring(7).Trim())
                : null;
            if (apiKey == null)
            {
                Reply(context, 401, new JObject { ["error"] = "unknown API key" });
                return;
            }
            var organization = _data.Organizations.FirstOrDefault(o => o.Slug == apiKey.Organization);

            switch (request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/'))
            {
                case "POST /simhub/ping":
                    Reply(context, 200, new JObject { ["ok"] = true, ["api_key_owner"] = apiKey.Owner });
                    return;
                case "GET /simhub/current-driver":
                    Reply(context, 200, CurrentDriver(organization,
                        request.Headers["X-NordaDex-Rig-Slug"], request.Headers["X-NordaDex-Rig-IPs"]));
                    return;
                case "GET /simhub/config":
                    Reply(context, 200, organization?.Config ?? new JObject());
                    return;
                case "POST /simhub/sessions":
                    StoreBody(context, body => Store("session", body));
                    return;
                case "POST /simhub/laps":
                    StoreBody(context, body => Store("lap", body));
                    return;
                case "POST /simhub/sessions/end":
                    StoreBody(context, body => Store("session_end", body));
                    return;
                case "POST /simhub/envelope":
                    StoreBody(context, body => Store((string)body["kind"], body["payload"] as JObject));
                    return;
                default:
                    Reply(context, 404, new JObject { ["error"] = "not found" });
                    return;
            }
        }

        /// <summary>The rig named by slug, else by one of the rig's local IPs, and the booking on it that runs now.</summary>
        private static JObject CurrentDriver(Organization organization, string rigSlug, string rigIps)
        {
            var ips = (rigIps ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ip => ip.Trim());
            var rigs = organization?.Rigs ?? new List<Rig>();
            var rig = rigs.FirstOrDefault(r => !string.IsNullOrEmpty(rigSlug) && r.Slug == rigSlug)
                      ?? rigs.FirstOrDefault(r => r.LocalIps.Intersect(ips).Any());
            var now = DateTime.UtcNow;
            var booking = rig?.Bookings.FirstOrDefault(b => b.StartsAt <= now && now < b.EndsAt);
            return new JObject
            {
                ["organization_slug"] = organization?.Slug,
                ["rig"] = rig == null ? null : new JObject { ["id"] = rig.Id, ["slug"] = rig.Slug, ["name"] = rig.Name },
                ["driver"] = booking == null ? null : new JObject
                {
                    ["booking_id"] = booking.BookingId,
                    ["user_id"] = booking.UserId,
                    ["nickname"] = booking.Nickname,
                    ["driver_number"] = booking.DriverNumber,
                    ["nationality"] = booking.Nationality,
                    ["photo_url"] = booking.PhotoUrl,
                    ["booking_ends_at"] = booking.EndsAt,
                },
            };
        }

        private static void StoreBody(HttpListenerContext context, Func<JObject, bool> store)
        {
            JObject body;
            try
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = JObject.Parse(reader.ReadToEnd());
            }
            catch (JsonReaderException)
            {
                Reply(context, 400, new JObject { ["error"] = "unreadable JSON" });
                return;
            }
            if (store(body)) Reply(context, 200, new JObject { ["ok"] = true });
            else Reply(context, 400, new JObject { ["error"] = "unknown kind or no payload" });
        }

        /// <summary>Kept by SessionId (laps by SessionId and LapNumber): a record sent again replaces its copy.</summary>
        private bool Store(string kind, JObject record)
        {
            if (record == null) return false;
            Dictionary<string, JObject> records;
            var key = (string)record["SessionId"];
            switch (kind)
            {
                case "session": records = _sessions; break;
                case "session_end": records = _sessionEnds; break;
                case "lap": records = _laps; key += "#" + (int?)record["LapNumber"]; break;
                default: return false;
            }
            bool replaced;
            lock (_recordsLock)
            {
                replaced = records.ContainsKey(key);
                records[key] = record;
                if (replaced) Replacements++;
            }
            Console.WriteLine((replaced ? "replaced " : "stored ") + kind + " " + record.ToString(Formatting.None));
            return true;
        }

        private IList<JObject> Snapshot(Dictionary<string, JObject> records)
        {
            lock (_recordsLock) return records.Values.ToList();
        }

        private static void Reply(HttpListenerContext context, int status, JToken body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }

    /// <summary>The stand-in's state, read from its JSON data file.</summary>
    public class ApiData
    {
        [JsonProperty("api_keys")] public List<ApiKey> ApiKeys { get; set; } = new List<ApiKey>();
        [JsonProperty("organizations")] public List<Organization> Organizations { get; set; } = new List<Organization>();
    }

    public class ApiKey
    {
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("owner")] public string Owner { get; set; }
        /// <summary>The organization's slug.</summary>
        [JsonProperty("organization")] public string Organization { get; set; }
    }

    public class Organization
    {
        [JsonProperty("slug")] public string Slug { get; set; }
        /// <summary>Broker settings: mqtt_url, mqtt_username, mqtt_password, publish_hz.</summary>
        [JsonProperty("config")] public JObject Config { get; set; }
        [JsonProperty("rigs")] public List<Rig> Rigs { get; set; } = new List<Rig>();
    }

    public class Rig
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("slug")] public string Slug { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("local_ips")] public List<string> LocalIps { get; set; } = new List<string>();
        [JsonProperty("bookings")] public List<Booking> Bookings { get; set; } = new List<Booking>();
    }

    public class Booking
    {
        [JsonProperty("booking_id")] public string BookingId { get; set; }
        [JsonProperty("user_id")] public string UserId { get; set; }
        [JsonProperty("nickname")] public string Nickname { get; set; }
        [JsonProperty("driver_number")] public string DriverNumber { get; set; }
        [JsonProperty("nationality")] public string Nationality { get; set; }
        [JsonProperty("photo_url")] public string PhotoUrl { get; set; }
        [JsonProperty("starts_at")] public DateTime StartsAt { get; set; }
        [JsonProperty("ends_at")] public DateTime EndsAt { get; set; }
    }
}
