namespace MileRel.Pelbelia
{
    /// <summary>
    /// Names of the room and UI events sent on the game session; each equals the literal that the
    /// other side of the event writes.
    /// </summary>
    public static class GameSessionEvents
    {
        public const string RoomsLoaded = "RoomsLoaded";
        public const string UIInitialized = "UIInitialized";
        public const string UIOff = "UIOff";
        public const string UIOn = "UIOn";
        public const string FadeOut = "FadeOut";
        public const string FadeOutDone = "FadeOutDone";
        public const string FadeIn = "FadeIn";
        public const string FadeInDone = "FadeInDone";
        public const string RoomExit = "RoomExit";
        public const string PreRoomLoaded = "PreRoomLoaded";
        public const string RoomLoaded = "RoomLoaded";
        public const string PostRoomLoaded = "PostRoomLoaded";
        public const string WorldTimeUpdated = "WorldTimeUpdated";
    }
}
