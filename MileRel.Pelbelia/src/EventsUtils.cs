namespace MileRel.Pelbelia
{
    public static class EventsUtils
    {
        public static class AnimationEvents
        {
            /// <summary>Sent on an animator's object with the trigger name (StringEvent).</summary>
            public const string SetTrigger = "SetTrigger";
        }
    }
}
