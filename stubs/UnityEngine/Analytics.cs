// Stand-in for UnityEngine.Analytics written for this build: no analytics service exists here, so no event is
// sent or kept, and the answer says the service is not initialized.
using System.Collections.Generic;

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled }

    public static class Analytics
    {
        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData) => AnalyticsResult.NotInitialized;
    }
}
