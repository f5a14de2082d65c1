namespace MileRel.Pelbelia.ScriptableObjects
{
    public partial class ConfigManager
    {
        /// <summary>
        /// Remote Config targeting attributes: the game targets no user or app property, so both
        /// are empty.
        /// </summary>
        public struct DefaultUserAttributes { }

        public struct DefaultAppAttributes { }
    }
}
