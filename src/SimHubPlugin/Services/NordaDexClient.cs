/*
 * Sends tracker output to the remote service over one shared HttpClient with a 10-second timeout,
 * and reads ping and current-driver data back. Configure or ConfigureForRig must set the API key
 * first; without it posts only log their body and return false, GetJsonAsync returns null and
 * PingAsync reports an error, all with no network call. Every request passes through AddHeaders,
 * which adds the bearer key, one rig identification header and the SimHub and plugin versions read
 * once in the constructor. HTTP and transport failures are caught and become false, null or a
 * PingResult with ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using NordaDex.SimHubPlugin.Models;
using Newtonsoft.Json;
using SimHub.Logging;

namespace NordaDex.SimHubPlugin.Services
{
    public class NordaDexClient : IDisposable
    {
        /// <summary>
        /// Read on every access, so a changed environment variable applies to the next request; a
        /// trailing '/' is trimmed because every path starts with '/', and an unset variable falls
        /// back to the built-in address.
        /// </summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("NORDADEX_API_URL")?.TrimEnd('/') ?? "https://api.laptime-service.example";

        private readonly HttpClient _http;
        private readonly string _simHubVersion;
        private readonly string _pluginVersion;
        private string _apiKey;
        /// <summary>
        /// This and _rigSlugHeader are set together by the two Configure methods, so at most one of
        /// them is non-empty.
        /// </summary>
        private string _rigIpsHeader = "";
        private string _rigSlugHeader = "";

        public NordaDexClient()
        {
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            _simHubVersion = DetectSimHubVersion();
            _pluginVersion = DetectPluginVersion();
        }

        public void Configure(string apiKey)
        {
            _apiKey = apiKey;
            // Local addresses are read once here, not per request; an empty list joins to an empty
            // string, which AddHeaders then omits.
            _rigIpsHeader = string.Join(",", GetLocalIPv4Addresses());
            _rigSlugHeader = "";
        }

        public void ConfigureForRig(string apiKey, string rigSlug)
        {
            _apiKey = apiKey;
            _rigIpsHeader = "";
            // A null slug becomes an empty string and so sends no slug header; surrounding
            // whitespace is trimmed.
            _rigSlugHeader = (rigSlug ?? "").Trim();
        }

        public Task<bool> SendSessionAsync(SessionData session)
        {
            return PostJsonAsync("/simhub/sessions", session);
        }

        public Task<bool> SendLapAsync(LapData lap)
        {
            return PostJsonAsync("/simhub/laps", lap);
        }

        public Task<bool> SendSessionEndAsync(SessionEndData ev)
        {
            return PostJsonAsync("/simhub/sessions/end", ev);
        }

        /// <summary>Sends a pre-built envelope JSON ({ "kind": ..., "payload": ... }) as-is.</summary>
        public Task<bool> SendRawEnvelopeAsync(string envelopeJson)
        {
            // Unlike the typed senders, this skips serialization entirely.
            return PostRawAsync("/simhub/envelope", envelopeJson);
        }

        public async Task<PingResult> PingAsync()
        {
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                return new PingResult { Ok = false, ErrorMessage = "No API key configured" };
            }

            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/simhub/ping"))
                {
                    req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    AddHeaders(req);
                    using (HttpResponseMessage res = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // The body is read even on a failure status, although only a success body
                        // is parsed.
                        string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!res.IsSuccessStatusCode)
                        {
                            // Example: a 401 response with that reason phrase yields ErrorMessage
                            // "HTTP 401 Unauthorized".
                            return new PingResult
                            {
                                Ok = false,
                                ErrorMessage = string.Format("HTTP {0} {1}", (int)res.StatusCode, res.ReasonPhrase),
                            };
                        }

                        // A body of "null" or an empty body deserializes to null, which becomes
                        // the "Empty response" error; malformed JSON throws and lands in the
                        // catch.
                        PingResult parsed = JsonConvert.DeserializeObject<PingResult>(text);
                        return parsed ?? new PingResult { Ok = false, ErrorMessage = "Empty response" };
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and parse errors all end here.
                Current.Warn("[NordaDex] ping failed: " + ex.Message);
                return new PingResult { Ok = false, ErrorMessage = ex.Message };
            }
        }

        public Task<CurrentDriverResult> GetCurrentDriverAsync()
        {
            return GetJsonAsync<CurrentDriverResult>("/simhub/current-driver");
        }

        /// <summary>Generic GET helper. Returns null when no API key is set or on HTTP/transport errors.</summary>
        public async Task<T> GetJsonAsync<T>(string path) where T : class
        {
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                return null;
            }

            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path))
                {
                    AddHeaders(req);
                    using (HttpResponseMessage res = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        if (!res.IsSuccessStatusCode)
                        {
                            Current.Warn(string.Format("[NordaDex] GET {0}: HTTP {1}", path, (int)res.StatusCode));
                            return null;
                        }

                        string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A success body of "null" also yields null, so callers cannot tell it
                        // apart from a failure.
                        return JsonConvert.DeserializeObject<T>(body);
                    }
                }
            }
            catch (Exception ex)
            {
                Current.Warn("[NordaDex] GET " + path + " failed: " + ex.Message);
                return null;
            }
        }

        private void AddHeaders(HttpRequestMessage req)
        {
            // The key is always sent; every caller checks it is non-blank before calling this.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            // Optional headers are added only when non-empty, so an empty value never goes out as
            // a blank header.
            if (!string.IsNullOrEmpty(_rigSlugHeader))
            {
                req.Headers.Add("X-NordaDex-Rig-Slug", _rigSlugHeader);
            }

            if (!string.IsNullOrEmpty(_rigIpsHeader))
            {
                req.Headers.Add("X-NordaDex-Rig-IPs", _rigIpsHeader);
            }

            if (!string.IsNullOrEmpty(_simHubVersion))
            {
                req.Headers.Add("X-NordaDex-SimHubVersion", _simHubVersion);
            }

            if (!string.IsNullOrEmpty(_pluginVersion))
            {
                req.Headers.Add("X-NordaDex-PluginVersion", _pluginVersion);
            }
        }

        private async Task<bool> PostJsonAsync(string path, object body)
        {
            string json = JsonConvert.SerializeObject(body);
            return await PostRawAsync(path, json).ConfigureAwait(false);
        }

        private async Task<bool> PostRawAsync(string path, string body)
        {
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                // Logs the full body at Info level so the data stays visible while no key is
                // configured.
                Current.Info("[NordaDex] (stub: no API key) " + path + ": " + body);
                return false;
            }

            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path))
                {
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    AddHeaders(req);
                    using (HttpResponseMessage res = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // Only the status code decides the result; the response body is never
                        // read.
                        return res.IsSuccessStatusCode;
                    }
                }
            }
            catch (Exception ex)
            {
                Current.Warn("[NordaDex] POST " + path + " failed: " + ex.Message);
                return false;
            }
        }

        private static string DetectSimHubVersion()
        {
            try
            {
                // Uses the process's entry assembly file; FileVersion is preferred, then
                // ProductVersion, then an empty string, which AddHeaders omits.
                Assembly assembly = Assembly.GetEntryAssembly();
                if (assembly == null || string.IsNullOrEmpty(assembly.Location))
                {
                    return "";
                }

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
                return info.FileVersion ?? info.ProductVersion ?? "";
            }
            catch (Exception ex)
            {
                Current.Warn("[NordaDex] could not detect SimHub version: " + ex.Message);
                return "";
            }
        }

        private static string DetectPluginVersion()
        {
            try
            {
                Version v = typeof(NordaDexClient).Assembly.GetName().Version;
                return v == null ? "" : v.ToString(3);
            }
            catch (Exception ex)
            {
                Current.Warn("[NordaDex] could not detect plugin version: " + ex.Message);
                return "";
            }
        }

        private static IEnumerable<string> GetLocalIPv4Addresses()
        {
            var addresses = new List<string>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }

                    foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue; // IPv4 only
                        }

                        string ip = unicast.Address.ToString();
                        if (ip.StartsWith("169.254."))
                        {
                            continue; // link-local
                        }

                        addresses.Add(ip);
                    }
                }
            }
            catch (Exception ex)
            {
                // Addresses gathered before the failure are still returned.
                Current.Warn("[NordaDex] could not enumerate local IPs: " + ex.Message);
            }

            return addresses;
        }

        public void Dispose()
        {
            // Releases the shared HttpClient; no request can be sent through this instance
            // afterwards.
            _http?.Dispose();
        }
    }
}
