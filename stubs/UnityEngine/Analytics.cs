// Stand-in for UnityEngine.Analytics written for this build: no analytics service exists here, so no event is
// sent: the events are kept in Sent, and the answer says the service is not initialized.
using System.Collections.Generic;

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled }

    public static class Analytics
    {
        /// <summary>Not package API: the events the game asked to send, in order.</summary>
        public static readonly List<(string name, IDictionary<string, object> data)> Sent = new List<(string, IDictionary<string, object>)>();

        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            Sent.Add((customEventName, eventData));
            return AnalyticsResult.NotInitialized;
        }
    }
}
