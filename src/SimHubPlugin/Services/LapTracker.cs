/*
 * Turns the SimHub GameData feed into session and lap events. Update derives a key from game,
 * session type, track and car id; a key change or a drop in the lap count fires SessionEnded then
 * SessionStarted, and a rise in the count fires LapCompleted. Between laps it accumulates top and
 * average speed and keeps the lap-start fuel. A null _currentSessionKey means no session is
 * running, and events run synchronously inside Update or EndCurrentSession.
 */
using System;
using GameReaderCommon;
using NordaDex.SimHubPlugin.Models;
using SimHub.Logging;

namespace NordaDex.SimHubPlugin.Services
{
    public class LapTracker
    {
        private string _currentSessionKey;
        private string _currentSessionId;
        /// <summary>
        /// -1 marks an unknown lap count; FireSessionEnded reports it as 0.
        /// </summary>
        private int _lastCompletedLaps = -1;
        private double _lapStartFuelLitres;
        private double _topSpeedKmh;
        private double _speedSumKmh;
        private int _speedSamples;

        public event Action<SessionData> SessionStarted;

        public event Action<LapData> LapCompleted;

        // Fires when the active session ends: the game stops, the driver
        // switches to another track/car/session, or a caller ends it.
        public event Action<SessionEndData> SessionEnded;

        public void Update(GameData data)
        {
            if (!data.GameRunning || data.NewData == null)
            {
                // Game closed: only ends a session that is actually running.
                if (_currentSessionKey != null)
                {
                    FireSessionEnded("game_stopped");
                }

                // FireSessionEnded cleared the key, so later frames while the game stays closed
                // return here without firing again.
                return;
            }

            // Example: laps seen at 5, then 0 on a later frame with the same key, counts as a
            // restart and opens a new session.
            string key = BuildSessionKey(data);
            // Any change in game, session type, track or car id starts a new session with a fresh
            // id, as does a drop in the completed laps: the driver restarted the session.
            if (key != _currentSessionKey || data.NewData.CompletedLaps < _lastCompletedLaps)
            {
                // A live session is already running and the driver switched to
                // another track/car/session or restarted it: close that one before starting this one.
                if (_currentSessionKey != null)
                {
                    FireSessionEnded("session_change");
                }

                // New state is set before SessionStarted so handlers see the new id; this frame
                // returns before accumulating speed, so the first sample comes from the next
                // frame.
                _currentSessionKey = key;
                _currentSessionId = Guid.NewGuid().ToString("N");
                _lastCompletedLaps = data.NewData.CompletedLaps;
                ResetLapAccumulators(data.NewData.Fuel);
                SessionStarted?.Invoke(BuildSessionData(data));
                return;
            }

            // Speed is summed before the lap check, so the frame that completes a lap counts
            // toward that lap; the average is per sample, not weighted by time or distance.
            AccumulateLapMetrics(data.NewData.SpeedKmh);

            // A rise in CompletedLaps is the lap-complete signal.
            if (data.NewData.CompletedLaps > _lastCompletedLaps && _lastCompletedLaps >= 0)
            {
                // Built before _lastCompletedLaps and the accumulators are reset because it reads
                // them; a jump from 3 to 5 in one frame yields a single lap numbered 5.
                LapData completedLap = BuildCompletedLap(data);
                _lastCompletedLaps = data.NewData.CompletedLaps;
                ResetLapAccumulators(data.NewData.Fuel);
                LapCompleted?.Invoke(completedLap);
            }
        }

        /// <summary>Force-close the running session with the given reason.</summary>
        public void EndCurrentSession(string reason)
        {
            // Does nothing without a running session, so repeated calls fire SessionEnded at most
            // once.
            if (_currentSessionKey != null)
            {
                FireSessionEnded(reason);
            }
        }

        public void Reset()
        {
            // Clears state without firing SessionEnded; lap-start fuel becomes 0.
            _currentSessionKey = null;
            _currentSessionId = null;
            _lastCompletedLaps = -1;
            ResetLapAccumulators(0);
        }

        private void FireSessionEnded(string reason)
        {
            var ev = new SessionEndData
            {
                SessionId = _currentSessionId,
                EndedAtUtc = DateTime.UtcNow,
                CompletedLaps = Math.Max(0, _lastCompletedLaps),
                Reason = reason,
            };
            // Values are captured in ev first; clearing state before invoking means a handler that
            // calls back into the tracker finds no running session.
            _currentSessionKey = null;
            _currentSessionId = null;
            _lastCompletedLaps = -1;
            SessionEnded?.Invoke(ev);
        }

        private void AccumulateLapMetrics(double speedKmh)
        {
            if (speedKmh > _topSpeedKmh)
            {
                _topSpeedKmh = speedKmh;
            }

            _speedSumKmh += speedKmh;
            _speedSamples += 1;
        }

        private void ResetLapAccumulators(double currentFuelLitres)
        {
            _lapStartFuelLitres = currentFuelLitres;
            _topSpeedKmh = 0;
            _speedSumKmh = 0;
            _speedSamples = 0;
        }

        private LapData BuildCompletedLap(GameData data)
        {
            StatusDataBase status = data.NewData;
            // Fuel example: 40.0 at lap start and 37.5 now gives 2.5; a refuel that raises the
            // level gives 0 after the clamp.
            return new LapData
            {
                SessionId = _currentSessionId,
                LapNumber = status.CompletedLaps,
                LapTimeSeconds = status.LastLapTime.TotalSeconds,
                Sector1Seconds = status.Sector1LastLapTime?.TotalSeconds ?? 0,
                Sector2Seconds = status.Sector2LastLapTime?.TotalSeconds ?? 0,
                Sector3Seconds = status.Sector3LastLapTime?.TotalSeconds ?? 0,
                Valid = status.IsLapValid,
                FuelUsedLitres = Math.Max(0, _lapStartFuelLitres - status.Fuel),
                TopSpeedKmh = _topSpeedKmh,
                AverageSpeedKmh = _speedSamples > 0 ? _speedSumKmh / _speedSamples : 0,
                TyreCompound = "",
                CompletedAtUtc = DateTime.UtcNow,
            };
        }

        private SessionData BuildSessionData(GameData data)
        {
            StatusDataBase status = data.NewData;
            return new SessionData
            {
                SessionId = _currentSessionId,
                PlayerName = status.PlayerName,
                Game = data.GameName,
                CarModel = status.CarModel,
                CarClass = status.CarClass,
                CarId = status.CarId,
                Track = status.TrackName,
                TrackConfig = status.TrackConfig,
                SessionType = status.SessionTypeName,
                TotalLaps = status.TotalLaps,
                RemainingLaps = status.RemainingLaps,
                AirTemperatureC = status.AirTemperature,
                RoadTemperatureC = status.RoadTemperature,
                RainDensity = 0,
                StartedAtUtc = DateTime.UtcNow,
            };
        }

        private static string BuildSessionKey(GameData data)
        {
            StatusDataBase s = data.NewData;
            // Joins game, session type, track and car id with '|', null parts as empty strings, so
            // only these four fields decide session identity.
            return (data.GameName ?? "") + "|" +
                   (s?.SessionTypeName ?? "") + "|" +
                   (s?.TrackName ?? "") + "|" +
                   (s?.CarId ?? "");
        }
    }
}
