using System;

namespace NordaDex.SimHubPlugin.Models
{
    public class SessionEndData
    {
        public string SessionId { get; set; }

        public DateTime EndedAtUtc { get; set; }

        /// <summary>
        /// Never negative; 0 also covers a session ended before any lap.
        /// </summary>
        public int CompletedLaps { get; set; }

        // game_stopped (game closed), session_change (driver switched active session),
        // or a reason passed in when the session is ended explicitly.
        public string Reason { get; set; }
    }
}
