// Stand-in for UnityEngine.RemoteSettings written for this build: no remote settings reach it, so each getter
// returns the default it is given.
namespace UnityEngine
{
    public static class RemoteSettings
    {
        public static bool GetBool(string key, bool defaultValue = false) => defaultValue;
    }
}
