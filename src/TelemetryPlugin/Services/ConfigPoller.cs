using System;
using System.Threading;
using System.Threading.Tasks;
using NordaDex.TelemetryPlugin.Models;
using SimHub.Plugins;

namespace NordaDex.TelemetryPlugin.Services {

    /// <summary>
    /// Keeps the settings NordaDex hands out for the API key's rig.
    ///
    /// Polled because a broker URL that changes means dropping and redoing a
    /// MQTT session, and a 10-minute lag on a URL that rarely changes costs
    /// nothing.
    /// </summary>
    public sealed class ConfigPoller : IDisposable {

        // Answers rarely change; no need to ask often.
        private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(10);
        // Until the first answer lands there is no broker - poll faster so a
        // plugin that started offline does not wait out the 10-minute cadence.
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

        private readonly Func<Task<PluginConfig>> _fetch;
        private readonly Action<PluginConfig> _onFetched;
        private readonly Timer _timer;
        private int _inFlight;
        private bool _gotAnswer;

        public ConfigPoller(Func<Task<PluginConfig>> fetch, Action<PluginConfig> onFetched) {
            _fetch = fetch;
            _onFetched = onFetched;
            // Query right away: this runs at plugin init, with nothing racing it.
            _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, RetryInterval);
        }

        /// <summary>Re-fetch soon - the API key just changed.</summary>
        public void RequestRefresh() => Poll();

        private void Poll() {
            // Only one fetch runs at a time; a timer tick or refresh that arrives mid-fetch is
            // dropped, not queued.
            if (Interlocked.Exchange(ref _inFlight, 1) == 1) return;
            Task.Run(async () => {
                try {
                    var config = await _fetch().ConfigureAwait(false);
                    // Empty answer = no key, no rig, or the server refused.
                    // Keep retrying at the short interval so a late key still lands.
                    if (config == null || string.IsNullOrWhiteSpace(config.MqttUrl)) return;
                    _onFetched(config);
                    // After the first usable answer the timer moves to the ten-minute interval for
                    // good.
                    if (!_gotAnswer) {
                        _gotAnswer = true;
                        _timer.Change(PollInterval, PollInterval);
                    }
                } catch (Exception ex) {
                    SimHub.Logging.Current.Warn("[NordaDex Telemetry] config fetch failed: " + ex.Message);
                } finally {
                    Interlocked.Exchange(ref _inFlight, 0);
                }
            });
        }

        public void Dispose() => _timer.Dispose();
    }
}
