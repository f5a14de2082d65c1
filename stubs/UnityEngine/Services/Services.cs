// Stand-in for the Unity Gaming Services used here (Unity.Services.Core, .Authentication, .RemoteConfig) written
// for this build: no server is reached; initialization and an anonymous sign-in complete locally, and a fetch
// brings no remote values, so the config stays at its defaults and each getter returns the default it is given.
using System.Threading.Tasks;
using Unity.Services.RemoteConfig;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static class UnityServices
    {
        static volatile int s_State;
        public static ServicesInitializationState State => (ServicesInitializationState)s_State;

        public static Task InitializeAsync()
        {
            s_State = (int)ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Authentication
{
    public sealed class AuthenticationService
    {
        volatile bool m_SignedIn;
        AuthenticationService() { }

        public static AuthenticationService Instance { get; } = new AuthenticationService();
        public bool IsSignedIn => m_SignedIn;

        public Task SignInAnonymouslyAsync()
        {
            m_SignedIn = true;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.RemoteConfig
{
    public enum ConfigOrigin { Default, Cached, Remote }

    public struct ConfigResponse
    {
        public ConfigOrigin origin;
    }

    public static class Utilities
    {
        // This build reaches no network, so there is never a connection to the config server.
        public static bool CheckForInternetConnection() => false;
    }

    public class RuntimeConfig
    {
        public ConfigOrigin origin => ConfigOrigin.Default;
        public string GetString(string key, string defaultValue = "") => defaultValue;
    }

    public sealed class RemoteConfigService
    {
        RemoteConfigService() { }

        public static RemoteConfigService Instance { get; } = new RemoteConfigService();
        public RuntimeConfig appConfig { get; } = new RuntimeConfig();

        public Task<ConfigResponse> FetchConfigsAsync<TUserAttributes, TAppAttributes>(TUserAttributes userAttributes, TAppAttributes appAttributes)
            => Task.FromResult(new ConfigResponse { origin = ConfigOrigin.Default });
    }
}
