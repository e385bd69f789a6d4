using System;
using GameAnalyticsSDK;

namespace Analytics
{
    /// <summary>
    /// How the current gameplay session was started.
    /// </summary>
    public enum SessionStartType { NewGame, CommunityLibrary, DeepLink, Generator }

    /// <summary>
    /// Thin static facade over GameAnalyticsSDK.GameAnalytics for gameplay session analytics
    /// (progression events and session lifecycle).
    /// Uses the SDK's static calls — no MonoBehaviour required.
    /// </summary>
    public static class AnalyticsService
    {
        /// <summary>
        /// Static state lasts for the whole app domain, so only one session can be tracked at a
        /// time.
        /// </summary>
        private static DateTime? sessionStartTime;
        private static string currentGameId;
        private static SessionStartType currentStartType;
        private static bool isSessionActive;

        /// <summary>
        /// Start type recorded by the next <see cref="LogGameplaySessionStart"/>.
        /// </summary>
        public static SessionStartType PendingStartType { get; set; } = SessionStartType.NewGame;

        /// <summary>
        /// Called when an actual game launches. Ends any still-active session first.
        /// </summary>
        public static void LogGameplaySessionStart(string gameId, string gameTitle)
        {
            // A prior session that never logged an end is finished as "new_session" so the
            // new session's duration is measured from a fresh start time.
            if (isSessionActive) LogGameplaySessionEnd("new_session");

            sessionStartTime = DateTime.UtcNow;
            currentGameId = gameId;
            // PendingStartType is read but not reset, so it carries over to later sessions until
            // it is set again.
            currentStartType = PendingStartType;
            isSessionActive = true;

            GameAnalytics.NewProgressionEvent(
                GAProgressionStatus.Start,
                "game",
                gameId ?? "unknown"
            );
            // The enum name is lowercased, e.g. "session:start_type:deeplink".
            GameAnalytics.NewDesignEvent($"session:start_type:{currentStartType.ToString().ToLowerInvariant()}");
        }

        /// <summary>
        /// Ends the active session. reason == "game_completed" logs a Complete progression event;
        /// any other reason logs Fail. The session duration is sent as a design event keyed by reason.
        /// </summary>
        public static void LogGameplaySessionEnd(string reason)
        {
            // Ending with no active session does nothing, so repeat calls do not send duplicate
            // events.
            if (!isSessionActive) return;

            // Whole seconds, truncated: 59.9 s reports 59.
            long durationSeconds = sessionStartTime.HasValue
                ? (long)(DateTime.UtcNow - sessionStartTime.Value).TotalSeconds
                : 0;

            // Exact, case-sensitive match; any other reason, including "new_session", is logged as
            // Fail.
            bool completed = reason == "game_completed";

            GameAnalytics.NewProgressionEvent(
                completed ? GAProgressionStatus.Complete : GAProgressionStatus.Fail,
                "game",
                currentGameId ?? "unknown"
            );

            // The reason text becomes part of the event id, so each distinct reason is its own
            // event.
            GameAnalytics.NewDesignEvent($"session:duration:{reason}", durationSeconds);

            sessionStartTime = null;
            currentGameId = null;
            isSessionActive = false;
        }

        public static void LogGameplaySessionPaused()
        {
            if (!isSessionActive) return;
            // Time paused is not subtracted; this reports wall time since the session started.
            long durationSeconds = sessionStartTime.HasValue
                ? (long)(DateTime.UtcNow - sessionStartTime.Value).TotalSeconds
                : 0;
            GameAnalytics.NewDesignEvent("session:paused", durationSeconds);
        }

        public static void LogGameplaySessionResumed()
        {
            if (!isSessionActive) return;
            GameAnalytics.NewDesignEvent("session:resumed");
        }

        public static bool IsSessionActive => isSessionActive;

        /// <summary>Elapsed seconds of the active session (0 when none).</summary>
        public static long CurrentSessionDurationSeconds =>
            sessionStartTime.HasValue ? (long)(DateTime.UtcNow - sessionStartTime.Value).TotalSeconds : 0;
    }
}
