/*
 * Turns lap-tracker events into uploads to the web app while keeping an outbox of everything not
 * yet delivered. Update feeds each game frame to a LapTracker. Its session-start, lap and
 * session-end events each append a wrapped envelope to the LapBuffer before trying a direct send,
 * and after a successful send the whole outbox is drained and resent, minus the envelope just
 * delivered. LastStatus holds a short text describing the latest outcome.
 */
using System.Threading.Tasks;
using NordaDex.SimHubPlugin.Models;
using NordaDex.SimHubPlugin.Services;
using SimHub.Logging;

namespace NordaDex.TelemetryPlugin.Services
{
    /// <summary>
    /// Bridges the HTTP client + offline buffer to the web app.
    /// </summary>
    public sealed class SessionUploader : System.IDisposable
    {
        private readonly LapBuffer _buffer;
        private readonly LapTracker _tracker = new LapTracker();
        private readonly NordaDexClient _client = new NordaDexClient();

        public string LastStatus { get; private set; } = "Idle";

        public SessionUploader(string outboxPath)
        {
            _buffer = new LapBuffer(outboxPath);
            _tracker.SessionStarted += OnSessionStarted;
            _tracker.LapCompleted += OnLapCompleted;
            _tracker.SessionEnded += OnSessionEnded;
        }

        public void Configure(string apiKey, string rigSlug) => _client.ConfigureForRig(apiKey, rigSlug);

        /// <summary>Foreground pump — call every DataUpdate.</summary>
        public void Update(GameReaderCommon.GameData data) => _tracker.Update(data);

        /// <summary>End any live session (idle / plugin close).</summary>
        public void EndCurrentSession(string reason) => _tracker.EndCurrentSession(reason);

        /// <summary>
        /// LastStatus is set both before and after the call, so a status display shows progress
        /// while the ping runs.
        /// </summary>
        public async Task<PingResult> PingAsync()
        {
            LastStatus = "Pinging...";
            PingResult ping = await _client.PingAsync().ConfigureAwait(false);
            LastStatus = ping.Ok ? ("Connected as " + ping.ApiKeyOwner) : ("Ping failed: " + ping.ErrorMessage);
            return ping;
        }

        public Task<CurrentDriverResult> GetCurrentDriverAsync() => _client.GetCurrentDriverAsync();

        public Task<Models.PluginConfig> GetPluginConfigAsync() =>
            _client.GetJsonAsync<Models.PluginConfig>("/simhub/config");

        /// <summary>
        /// sentEnvelope is one a handler has just sent directly: it is taken out with the rest but
        /// not sent again.
        /// </summary>
        public async Task SyncBufferAsync(string sentEnvelope = null)
        {
            // DrainAll empties the outbox up front; any entry not sent must be appended back here
            // or it is lost.
            var pending = _buffer.DrainAll();
            // Remove drops the first matching entry, so the envelope a handler just delivered is
            // not sent twice.
            pending.Remove(sentEnvelope);
            if (pending.Count == 0)
            {
                // A handler's own send keeps its status.
                if (sentEnvelope == null) LastStatus = "Nothing to sync";
                return;
            }

            int sent = 0;
            for (int i = 0; i < pending.Count; i++)
            {
                // Sends run one at a time in outbox order. Example: with five pending and the
                // third failing, entries three to five are re-appended and the status reads 2/5
                // sent, 3 retained.
                if (!await _client.SendRawEnvelopeAsync(pending[i]).ConfigureAwait(false))
                {
                    // Stop at first failure, re-append the unsent tail.
                    for (int j = i; j < pending.Count; j++) _buffer.Append(pending[j]);
                    LastStatus = $"Sync stopped: {sent}/{pending.Count} sent, {pending.Count - sent} retained";
                    return;
                }
                sent++;
            }
            LastStatus = $"Sync complete: {sent} envelope(s) sent";
        }

        private async void OnSessionStarted(SessionData session)
        {
            string envelope = LapBuffer.Wrap("session", session);
            // The envelope is appended before the send, so it stays in the outbox if the send
            // fails.
            _buffer.Append(envelope);
            bool sent = await _client.SendSessionAsync(session).ConfigureAwait(false);
            LastStatus = sent ? "Session sent" : "Session buffered";
            // Only after a successful send is the buffer flushed; the entry just appended is
            // dropped from it, as it has been sent.
            if (sent) await SyncBufferAsync(envelope).ConfigureAwait(false);
        }

        private async void OnLapCompleted(LapData lap)
        {
            string envelope = LapBuffer.Wrap("lap", lap);
            _buffer.Append(envelope);
            Current.Info($"[NordaDex Telemetry] Lap {lap.LapNumber} captured: {lap.LapTimeSeconds:F3}s");
            bool sent = await _client.SendLapAsync(lap).ConfigureAwait(false);
            LastStatus = sent ? $"Lap {lap.LapNumber} sent" : $"Lap {lap.LapNumber} buffered";
            if (sent) await SyncBufferAsync(envelope).ConfigureAwait(false);
        }

        private async void OnSessionEnded(SessionEndData ev)
        {
            string envelope = LapBuffer.Wrap("session_end", ev);
            // As with sessions and laps, a failed send leaves the envelope in the outbox for the
            // next successful sync.
            _buffer.Append(envelope);
            Current.Info($"[NordaDex Telemetry] Session ended ({ev.Reason}) after {ev.CompletedLaps} lap(s)");
            bool sent = await _client.SendSessionEndAsync(ev).ConfigureAwait(false);
            LastStatus = sent ? $"Session ended ({ev.Reason}) — sent" : $"Session ended ({ev.Reason}) — buffered";
            if (sent) await SyncBufferAsync(envelope).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes only the HTTP client.
        /// </summary>
        public void Dispose() => _client.Dispose();
    }
}
