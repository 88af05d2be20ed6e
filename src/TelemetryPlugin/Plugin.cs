/*
 * Runs as a SimHub data plugin that hands each game update to a session uploader and publishes
 * throttled JSON telemetry frames to an MQTT broker. Init reads saved settings, builds the
 * uploader, exposes status values to SimHub, and starts two background pollers: one for the rig's
 * current driver and one for remote settings that carry the broker URL and publish rate. Configure
 * and OnConfigFetched both lead into Reconnect, which swaps the publisher under a shared lock. The
 * topic is built from the driver lookup's organization slug and rig id, and a settings control
 * re-reads the status texts every second.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows.Media;
using GameReaderCommon;
using NordaDex.SimHubPlugin.Models;
using NordaDex.TelemetryPlugin.Models;
using NordaDex.TelemetryPlugin.Services;
using Newtonsoft.Json;
using SimHub.Plugins;

namespace NordaDex.TelemetryPlugin {
    [PluginDescription("Uploads sessions and laps to NordaDex and streams live telemetry to live.racing-telemetry.example.")]
    [PluginAuthor("NordaDex")]
    [PluginName("NordaDex")]
    public class NordaDexTelemetry : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings {

        public TelemetryPluginSettings Settings { get; private set; }
        public PluginManager PluginManager { get; set; }

        public string PluginVersion { get; } = typeof(NordaDexTelemetry).Assembly.GetName().Version?.ToString(3) ?? "unknown";
        public ImageSource PictureIcon => this.ToIcon(MenuIcon.Value);
        public string LeftMenuTitle => "GT//Lane";

        /// <summary>The standalone NordaDex.SimHubPlugin assembly, when present in AppData.</summary>
        private const string SimplePluginAssembly = "NordaDex.SimHubPlugin";

        /// <summary>
        /// Uploading is skipped in DataUpdate while the other assembly is loaded, so that case gets
        /// its own message; "Idle" covers the time before Init creates the uploader.
        /// </summary>
        public string LastStatus =>
            SimplePluginLoaded
                ? "Sessions & laps are uploaded by the NordaDex plugin (both installed)"
                : (_uploader?.LastStatus ?? "Idle");

        /// <summary>
        /// The checks run in order: disabled, then no publisher (no remote settings yet, or a
        /// broker URL that did not parse), then no topic (still waiting on the first lookup, or a
        /// lookup came back with nothing usable), then the publisher's connection state.
        /// </summary>
        public string LiveStatus {
            get {
                if (!Settings.LiveEnabled) return "Disabled";
                // Copied once because Reconnect can replace _publisher from a poller thread while
                // this getter runs.
                var publisher = _publisher;
                if (publisher == null)
                    return Settings.RemoteConfig == null
                        ? "Waiting for settings from NordaDex (check the API key)"
                        : "Invalid broker URL from NordaDex";
                if (CurrentTopic() == null)
                    return (_assignment?.Attempted ?? false) ? "Set the API key" : "Looking up rig...";
                switch (publisher.CurrentState) {
                    case MqttPublisher.State.Connecting: return "Connecting...";
                    case MqttPublisher.State.Connected:
                        // _topic holds the last topic actually published to, and the computed
                        // topic stands in before the first frame is sent.
                        return $"Connected — {publisher.SentCount} frame(s) sent to {_topic ?? CurrentTopic()}. {DriverStatus()}";
                    default:
                        return string.IsNullOrEmpty(publisher.LastError) ? "Disconnected" : "Disconnected: " + publisher.LastError;
                }
            }
        }

        public void Init(PluginManager pluginManager) {
            SimHub.Logging.Current.Info("[NordaDex Telemetry] Starting plugin");

            Settings = this.ReadCommonSettings("GeneralSettings", () => new TelemetryPluginSettings());

            var outboxPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NordaDex", "TelemetryPlugin", "outbox.ndjson");
            // The uploader must exist before Configure and the two pollers, since each of them
            // calls into it.
            _uploader = new SessionUploader(outboxPath);

            this.AttachDelegate("NordaDexTelemetry.Status", () => LastStatus);
            this.AttachDelegate("NordaDexTelemetry.LiveStatus", () => LiveStatus);
            this.AttachDelegate("NordaDexTelemetry.Enabled", () => Settings.Enabled);
            this.AttachDelegate("NordaDexTelemetry.LiveEnabled", () => Settings.LiveEnabled);
            this.AttachDelegate("NordaDexTelemetry.Rig", () => _assignment?.Current?.Rig?.Name);
            this.AttachDelegate("NordaDexTelemetry.Driver", () => _assignment?.Current?.Driver?.Nickname);
            this.AttachDelegate("NordaDexTelemetry.DriverNumber", () => _assignment?.Current?.Driver?.DriverNumber);
            this.AddAction("SyncBuffer", (pm, args) => { _ = _uploader.SyncBufferAsync(); });
            _startedUtc = DateTime.UtcNow;
            // This runs while _assignment and _configPoller are still null, so their refresh
            // requests are skipped, but their constructors poll at once anyway. Reconnect can
            // already use a RemoteConfig saved from an earlier run.
            Configure();

            _assignment = new DriverAssignment(() => _uploader.GetCurrentDriverAsync());
            _configPoller = new ConfigPoller(() => _uploader.GetPluginConfigAsync(), OnConfigFetched);

            _ = _uploader.SyncBufferAsync();
        }

        private DateTime _lastPublishUtc = DateTime.MinValue;

        public void DataUpdate(PluginManager pluginManager, ref GameReaderCommon.GameData data) {
            // Sessions & laps are owned by the standalone NordaDex plugin when it runs
            // alongside this one - two trackers would upload the same session twice.
            if (Settings.Enabled && !SimplePluginLoaded) {
                try { _uploader.Update(data); }
                catch (Exception ex) { SimHub.Logging.Current.Warn("[NordaDex Telemetry] tracker error: " + ex.Message); }
            }

            var publisher = _publisher;
            // The local copy keeps one publisher for the whole frame even if Reconnect swaps the
            // field meanwhile.
            if (publisher == null || !data.GameRunning || data.NewData == null) return;

            // Re-read the rig's driver when the thing a booking is made of (game,
            // track, car, session, player) changes.
            var n = data.NewData;
            // Changing car, track, session type or player name produces a new key and asks for a
            // driver refresh, which DriverAssignment throttles to one request per 5 seconds.
            var sessionKey = data.GameName + "|" + n.TrackName + "|" + n.CarModel + "|" + n.SessionTypeName + "|" + n.PlayerName;
            if (sessionKey != _sessionKey) {
                _sessionKey = sessionKey;
                _assignment?.RequestRefresh();
            }

            // No topic resolves yet: skip the frame.
            var topic = CurrentTopic();
            var now = DateTime.UtcNow;
            if (topic == null) return;

            // Throttle to the settings' publish rate.
            var hertz = Settings.RemoteConfig?.PublishHz ?? DefaultPublishHz;
            // The rate is clamped to 1..60 Hz: 10 Hz gives 100 ms, while 0 gives 1000 ms and 120
            // gives about 16.7 ms.
            var minIntervalMs = 1000.0 / Math.Max(1, Math.Min(hertz, 60));
            if ((now - _lastPublishUtc).TotalMilliseconds < minIntervalMs) return;
            // The timestamp moves before the frame is built, so a failing build or publish still
            // waits a full interval before the next try.
            _lastPublishUtc = now;

            try {
                var frame = TelemetryFrameBuilder.Build(data);
                StampDriver(frame, _assignment?.Current);
                _topic = topic;
                publisher.Publish(topic, JsonConvert.SerializeObject(frame), retain: false);
            } catch (Exception ex) {
                SimHub.Logging.Current.Warn("[NordaDex Telemetry] publish error: " + ex.Message);
            }
        }

        public void End(PluginManager pluginManager) {
            this.SaveCommonSettings("GeneralSettings", Settings);
            // Errors from ending the session are only logged, so the disposals below still run.
            try { _uploader?.EndCurrentSession("plugin_shutdown"); }
            catch (Exception ex) { SimHub.Logging.Current.Warn("[NordaDex Telemetry] End: " + ex.Message); }
            // The polling timers are disposed before the publisher and uploader they call into, so
            // no new poll starts against disposed objects.
            _assignment?.Dispose();
            _configPoller?.Dispose();
            _publisher?.Dispose();
            _uploader?.Dispose();
        }

        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager) {
            return new SettingsControl(this);
        }

        public void ApplySettings() {
            Configure();
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public System.Threading.Tasks.Task<PingResult> PingAsync() => _uploader.PingAsync();
        public System.Threading.Tasks.Task SyncBufferAsync() => _uploader.SyncBufferAsync();

        /// <summary>
        /// Passes the key and rig id to the uploader, asks both pollers to fetch again with them,
        /// and rebuilds the MQTT client from the current settings.
        /// </summary>
        private void Configure() {
            _uploader.Configure(Settings.ApiKey, Settings.RigId);
            _assignment?.RequestRefresh();
            _configPoller?.RequestRefresh();
            Reconnect();
        }

        /// <summary>
        /// Adopt the settings NordaDex handed out. Reconnects only when the broker
        /// changed, so a 10-minute poll never drops a healthy connection.
        /// </summary>
        private void OnConfigFetched(PluginConfig config) {
            // Called from the poller's thread pool task, and this lock is shared with Reconnect.
            // Monitor locks are re-entrant, so calling Reconnect inside it does not deadlock.
            lock (_configLock) {
                var brokerChanged = config.BrokerDiffers(Settings.RemoteConfig);
                var changed = brokerChanged || config.PublishHz != Settings.RemoteConfig.PublishHz;
                // The fetched config is always stored, but it is saved and logged only when the
                // broker or rate changed.
                Settings.RemoteConfig = config;
                if (!changed) return;

                this.SaveCommonSettings("GeneralSettings", Settings);
                SimHub.Logging.Current.Info($"[NordaDex Telemetry] settings from NordaDex: {config.PublishHz} fps");
                // A rate-only change needs no reconnect, because DataUpdate reads PublishHz again
                // on every frame.
                if (brokerChanged) Reconnect();
            }
        }

        private void Reconnect() {
            lock (_configLock) {
                _publisher?.Dispose();
                _publisher = null;
                // Clearing _topic makes LiveStatus fall back to the computed topic until the new
                // client publishes.
                _topic = null;

                var config = Settings.RemoteConfig;
                // With live disabled or no remote settings there is no publisher, and LiveStatus
                // reports that case.
                if (!Settings.LiveEnabled || config == null) return;

                var endpoint = MqttEndpoint.Parse(config.MqttUrl, config.MqttUsername, config.MqttPassword);
                if (endpoint == null) {
                    SimHub.Logging.Current.Warn("[NordaDex Telemetry] invalid broker URL from NordaDex: " + config.MqttUrl);
                    return;
                }
                // One client per PC - two computers using the same rig would evict
                // each other (clean-session takeover) and flap forever.
                var clientId = "nordadex-"
                    + TelemetryPluginSettings.TopicSegment(Environment.MachineName) + "-"
                    + TelemetryPluginSettings.TopicSegment(Settings.RigId);
                // Both parts are normalized, so a machine named "RIG PC 1" contributes "rig-pc-1".
                _publisher = new MqttPublisher(endpoint, clientId,
                    msg => SimHub.Logging.Current.Info("[NordaDex Telemetry] " + msg));
                SimHub.Logging.Current.Info($"[NordaDex Telemetry] publishing to {endpoint}");
            }
        }

        /// <summary>Topic frames are currently published to, or null when none resolve.</summary>
        public string CurrentTopic() {
            var assigned = _assignment?.Current;
            // During the first 15 seconds, with no lookup answer yet, this returns null so early
            // frames are skipped rather than sent without a rig. After that, a missing
            // organization slug still makes TelemetryTopic return null.
            if (assigned == null && _assignment?.Attempted != true && DateTime.UtcNow - _startedUtc < FirstLookupWait) return null;
            // The server's rig id takes precedence over the locally configured one.
            var rigId = assigned?.Rig?.Id ?? Settings.RigId;
            return TelemetryPluginSettings.TelemetryTopic(assigned?.OrganizationSlug, rigId);
        }

        /// <summary>
        /// Normalized like a topic segment, and empty while no lookup result carries a slug.
        /// </summary>
        public string LiveOrgSlug => TelemetryPluginSettings.TopicSegment(_assignment?.Current?.OrganizationSlug);

        /// <summary>
        /// Add the NordaDex rig + driver the dashboard's driver card keys on.
        /// Stays empty when the key is bad or no booking is running, so the
        /// dashboard falls back to the game's driver name instead of showing
        /// somebody else's.
        /// </summary>
        private static void StampDriver(TelemetryFrame frame, CurrentDriverResult assigned) {
            // Rig and driver are set independently, so a rig with no running booking still carries
            // its rig block.
            if (assigned?.Rig != null) {
                frame.Rig = new TelemetryRig {
                    Id = assigned.Rig.Id,
                    Name = assigned.Rig.Name
                };
            }
            var d = assigned?.Driver;
            if (d != null) {
                frame.NordadexDriver = new TelemetryNordadexDriver {
                    // A user can hold several slots in one booking - one person, several numbers.
                    Id = d.BookingId ?? d.UserId,
                    Nickname = d.Nickname,
                    DriverNumber = d.DriverNumber,
                    Nationality = d.Nationality,
                    PhotoUrl = d.PhotoUrl
                };
            }
        }

        private string DriverStatus() {
            var a = _assignment?.Current;
            // A null Rig also covers the case where no lookup has succeeded yet.
            if (a?.Rig == null) return "Rig slug \"" + Settings.RigId + "\" matches no rig in NordaDex admin.";
            var d = a.Driver;
            return d == null ? $"{a.Rig.Name}: no booking now." : $"{a.Rig.Name}: {d.Nickname ?? "driver"} #{d.DriverNumber}.";
        }

        // ── Private ───────────────────────────────────────────────────────────

        /// <summary>
        /// How long the first frames leave time for the initial driver lookup,
        /// so the payload really carries the rig instead of skipping it.
        /// </summary>
        private static readonly TimeSpan FirstLookupWait = TimeSpan.FromSeconds(15);
        private const int DefaultPublishHz = 10;

        private SessionUploader _uploader;
        private DriverAssignment _assignment;
        private ConfigPoller _configPoller;
        private readonly object _configLock = new object();
        private MqttPublisher _publisher;
        private string _topic;
        private string _sessionKey;
        private DateTime _startedUtc;
        /// <summary>
        /// Null until first read; after that the cached answer is kept, so an assembly loaded later
        /// is not noticed.
        /// </summary>
        private bool? _simplePluginLoaded;

        /// <summary>True when the standalone NordaDex plugin is also loaded.</summary>
        private bool SimplePluginLoaded {
            get {
                if (!_simplePluginLoaded.HasValue) {
                    // Compares the simple assembly name only, ignoring version and culture.
                    _simplePluginLoaded = AppDomain.CurrentDomain.GetAssemblies()
                        .Any(a => a.GetName().Name == SimplePluginAssembly);
                    if (_simplePluginLoaded.Value)
                        SimHub.Logging.Current.Warn("[NordaDex Telemetry] NordaDex plugin is also installed; leaving session/lap upload to it");
                }
                return _simplePluginLoaded.Value;
            }
        }

        /// <summary>
        /// The NordaDex bitmap, read from the plugin's embedded resource rather than as a
        /// WPF resource - the C#-compiled stub has no Resources, so SimHub's
        /// ImageSource lookup (`{PluginAssemblyShortName}.menuicon.png` pack URI) fails.
        /// </summary>
        private static System.Drawing.Bitmap LoadMenuIcon() {
            var assembly = typeof(NordaDexTelemetry).Assembly;
            using (var stream = assembly.GetManifestResourceStream("NordaDex.TelemetryPlugin.menuicon.png")) {
                if (stream == null) return null;

                using (var source = new System.Drawing.Bitmap(stream)) {
                    // A GDI+ bitmap built from a stream needs that stream kept open, so the copy
                    // detaches it and lets both the stream and the source be disposed.
                    return new System.Drawing.Bitmap(source);
                }
            }
        }

        /// <summary>
        /// Lazy loads the icon once, on the first PictureIcon read, and is thread-safe by default.
        /// </summary>
        private static readonly Lazy<System.Drawing.Bitmap> MenuIcon = new Lazy<System.Drawing.Bitmap>(LoadMenuIcon);
    }

    // ── Settings model ────────────────────────────────────────────────────

    public class TelemetryPluginSettings {

        public string ApiKey { get; set; } = "";
        /// <summary>
        /// Defaults to the machine name, which TopicSegment then normalizes wherever it is used.
        /// </summary>
        public string RigId { get; set; } = Environment.MachineName;
        public bool Enabled { get; set; } = true;
        public bool LiveEnabled { get; set; } = true;

        /// <summary>Settings NordaDex handed out for the API key's rig.</summary>
        public PluginConfig RemoteConfig { get; set; }

        /// <summary>MQTT topic for a rig, or null when either part is empty.</summary>
        public static string TelemetryTopic(string orgSlug, string rigId) {
            // Both parts are normalized first, so ("My Org", "Rig 1") puts my-org and rig-1
            // between the fixed prefix and suffix.
            var org = TopicSegment(orgSlug);
            var rig = TopicSegment(rigId);
            if (org.Length == 0 || rig.Length == 0) return null;
            return "nordadex/" + org + "/" + rig + "/telemetry";
        }

        /// <summary>Lower-case a value and replace anything but a-z, 0-9, '-' and '_' with '-'.</summary>
        public static string TopicSegment(string value) {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var sb = new System.Text.StringBuilder();
            // Lower-casing is invariant, and any non-ASCII letter becomes '-', just like
            // punctuation does.
            foreach (var c in value.Trim().ToLowerInvariant()) {
                var allowed = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
                sb.Append(allowed ? c : '-');
            }
            // Only leading and trailing dashes are removed and inner runs stay: " Rig #1! "
            // becomes "rig--1", and "!!" becomes "".
            return sb.ToString().Trim('-');
        }
    }

    // ── Settings UI ───────────────────────────────────────────────────────

    public partial class SettingsControl : System.Windows.Controls.UserControl {

        public NordaDexTelemetry Plugin { get; }

        /// <summary>
        /// Without a plugin, Plugin stays null, which is why every handler below checks it.
        /// </summary>
        public SettingsControl() {
            InitializeComponent();
        }

        public SettingsControl(NordaDexTelemetry plugin) : this() {
            Plugin = plugin;
            DataContext = this;
            // A WPF PasswordBox's Password cannot be data-bound, so it is filled in by hand here
            // and read back in PasswordChanged.
            ApiKeyBox.Password = plugin.Settings.ApiKey ?? "";
            _refresh.Tick += (s, e) => RefreshStatus();
            // The timer runs only while the control is on screen and stops when it is unloaded.
            Loaded += (s, e) => { RefreshStatus(); _refresh.Start(); };
            Unloaded += (s, e) => _refresh.Stop();
        }

        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so RefreshStatus can set text without
        /// marshalling.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _refresh =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        private void RefreshStatus() {
            if (Plugin == null) return;
            UploadStatusText.Text = "Sessions & laps: " + Plugin.LastStatus;
            LiveStatusText.Text = "Live telemetry: " + Plugin.LiveStatus;
            var topic = Plugin.CurrentTopic();
            TopicText.Text = topic == null
                ? "Set the API key to enable live telemetry."
                : $"Topic: {topic} — dashboard: https://live.racing-telemetry.example/?org={Plugin.LiveOrgSlug}";
        }

        private void ApiKeyBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e) {
            // The key is stored in settings at once but only reaches the uploader and pollers when
            // Apply calls Configure.
            if (Plugin != null) Plugin.Settings.ApiKey = ApiKeyBox.Password;
        }

        private void ApplyButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            Plugin?.ApplySettings();
            RefreshStatus();
        }

        private async void SyncButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (Plugin != null) await Plugin.SyncBufferAsync();
        }

        /// <summary>Open the page where an API key is issued.</summary>
        private void GetApiKeyButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                // UseShellExecute hands the URL to the default browser, and a failure is only
                // logged.
                Process.Start(new ProcessStartInfo("https://go.racing-telemetry.example/get-simhub-api-key") { UseShellExecute = true });
            } catch (Exception ex) {
                SimHub.Logging.Current.Warn("[NordaDex Telemetry] could not open browser for https://go.racing-telemetry.example/get-simhub-api-key: " + ex.Message);
            }
        }

        private async void PingButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (Plugin == null) return;
            PingResultText.Text = "Pinging...";
            // The await resumes on the UI thread, so the result text can be set directly.
            var result = await Plugin.PingAsync();
            PingResultText.Text = result.Ok
                ? "Connected. API key owner: " + result.ApiKeyOwner
                : "Ping failed: " + result.ErrorMessage;
        }
    }
}
