using System;
using System.Threading;
using System.Threading.Tasks;
using NordaDex.SimHubPlugin.Models;
using SimHub.Plugins;

namespace NordaDex.TelemetryPlugin.Services {

    /// <summary>
    /// Keeps the answer to "who is driving this rig's booking right now?".
    ///
    /// Bookings start and end while SimHub runs, so a one-off lookup at launch
    /// would soon be wrong. This re-asks the server on a timer, off the SimHub
    /// thread and never in parallel with itself, and serves the last answer otherwise.
    /// </summary>
    public sealed class DriverAssignment : IDisposable {

        /// <summary>
        /// Timer-driven lookups run every 30 seconds whether or not anything triggered a refresh.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan MinRefreshGap = TimeSpan.FromSeconds(5);

        private readonly Func<Task<CurrentDriverResult>> _fetch;
        private readonly Timer _timer;
        private int _inFlight;
        private DateTime _lastFetchUtc = DateTime.MinValue;

        /// <summary>Last driver result, or null until the first successful lookup.</summary>
        public CurrentDriverResult Current { get; private set; }

        /// <summary>Whether at least one lookup has returned - even an empty one.</summary>
        public bool Attempted { get; private set; }

        public DriverAssignment(Func<Task<CurrentDriverResult>> fetch) {
            _fetch = fetch;
            _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, PollInterval);
        }

        /// <summary>
        /// Re-fetch soon - call this when the session or the API key changes.
        /// Throttled, so a burst of triggers is one request.
        /// </summary>
        public void RequestRefresh() {
            // Measured from the start of the last fetch, not its end; a trigger within five
            // seconds is dropped rather than deferred, and the next timer tick covers it.
            if (DateTime.UtcNow - _lastFetchUtc < MinRefreshGap) return;
            Poll();
        }

        private void Poll() {
            if (Interlocked.Exchange(ref _inFlight, 1) == 1) return;   // a lookup is already running
            // Stamped before the fetch starts so triggers that arrive while it runs are throttled
            // too.
            _lastFetchUtc = DateTime.UtcNow;

            Task.Run(async () => {
                try {
                    var result = await _fetch().ConfigureAwait(false);
                    // Keep the last known driver when a request fails - better than
                    // the dashboard flipping to nobody during a network blip.
                    if (result != null) Current = result;
                } catch (Exception ex) {
                    SimHub.Logging.Current.Warn("[NordaDex Telemetry] driver lookup failed: " + ex.Message);
                } finally {
                    // Set even when the lookup failed, so CurrentTopic stops waiting for the first
                    // lookup after any attempt completes.
                    Attempted = true;
                    Interlocked.Exchange(ref _inFlight, 0);
                }
            });
        }

        public void Dispose() => _timer.Dispose();
    }
}
