// Stand-in for the GameAnalytics SDK's event calls: progression and design events are kept in memory (Events) and
// sent nowhere.
using System.Collections.Generic;

namespace GameAnalyticsSDK
{
    public enum GAProgressionStatus { Undefined = 0, Start = 1, Complete = 2, Fail = 3 }

    public partial class GameAnalytics
    {
        private static readonly List<string> s_Events = new List<string>();

        /// <summary>Events recorded so far, e.g. "progression:Start:game:42" or "design:session:paused=3".</summary>
        public static IReadOnlyList<string> Events { get { lock (s_Events) return s_Events.ToArray(); } }

        private static void Record(string e) { lock (s_Events) s_Events.Add(e); }

        /// <summary>
        /// Any string is recorded as given, null or empty included. The SDK checks progression and
        /// design event ids and drops the invalid ones.
        /// </summary>
        public static void NewProgressionEvent(GAProgressionStatus status, string progression01) => Record($"progression:{status}:{progression01}");
        public static void NewProgressionEvent(GAProgressionStatus status, string progression01, string progression02) => Record($"progression:{status}:{progression01}:{progression02}");
        public static void NewProgressionEvent(GAProgressionStatus status, string progression01, string progression02, string progression03) => Record($"progression:{status}:{progression01}:{progression02}:{progression03}");
        public static void NewProgressionEvent(GAProgressionStatus status, string progression01, int score) => Record($"progression:{status}:{progression01}={score}");
        public static void NewDesignEvent(string eventName) => Record($"design:{eventName}");
        public static void NewDesignEvent(string eventName, float eventValue) => Record($"design:{eventName}={eventValue.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
    }
}
