/*
 * In play mode, enabling starts an async chain without waiting on it. The chain checks for an
 * internet connection and initializes Unity Services if needed. It then signs in anonymously, and
 * fetches remote config unless the current config already came from the remote source. Each step
 * that fails returns false and stops the chain. Steps already done are skipped, so a later call
 * retries only what is missing. GetApplicationConfig runs the same chain and then returns
 * appConfig whatever the outcome.
 */
using System;
using System.Threading.Tasks;
using MileRel.SingletonScriptableObject;
using MileRel.Versioning;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.RemoteConfig;
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = "ConfigManager", menuName = "Settings/ConfigManager", order = 1)]
	public partial class ConfigManager : SingletonScriptableObject<ConfigManager>
	{		
		protected override void OnEnable()
		{
			base.OnEnable();
			
			// Runs on the main thread, which the engine calls need, up to its first await.
			// OnEnable does not wait for initialization to finish.
			_ = OnEnableAsync();
		}

		private static async Task OnEnableAsync()
		{
			if (Application.isPlaying)
			{
				await TryCheckInitialization();
			}
		}

		private static async Task<bool> TryCheckInitialization()
		{
			if (!Application.isPlaying)
				return false;
			
			if (UnityServices.State != ServicesInitializationState.Initialized)
			{
				if (!await TryInitializeRemoteConfig())
				{
					return false;
				}
			}

			if (!AuthenticationService.Instance.IsSignedIn)
			{
				if (!await TrySignIn())
				{
					return false;
				}
			}
			
			// The fetch runs only if the held config's origin is not Remote.
			if (RemoteConfigService.Instance.appConfig.origin != ConfigOrigin.Remote)
			{
				if (!await FetchDefaultConfigs())
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Without an internet connection, initialization is not attempted and false is returned.
		/// </summary>
		private static async Task<bool> TryInitializeRemoteConfig()
		{
			if (!await CheckForInternetConnection())
				return false;

			await UnityServices.InitializeAsync();

			return UnityServices.State == ServicesInitializationState.Initialized;
		}

		private static async Task<bool> TrySignIn()
		{
			await AuthenticationService.Instance.SignInAnonymouslyAsync();
			
			return AuthenticationService.Instance.IsSignedIn;
		}

		private static async Task<bool> FetchDefaultConfigs()
		{
			// Any origin other than Remote counts as failure.
			ConfigResponse response = await RemoteConfigService.Instance.FetchConfigsAsync(new DefaultUserAttributes(), new DefaultAppAttributes());
			return response.origin == ConfigOrigin.Remote;
		}

		private static Task<bool> CheckForInternetConnection()
		{
			// Task.Run moves the connectivity check onto the thread pool, off the main thread.
			return Task.Run(Utilities.CheckForInternetConnection);
		}
		
		/// <summary>
		/// Callback form of the overload below. task.Result rethrows if the chain faulted.
		/// </summary>
		public static void GetApplicationConfig(Action<RuntimeConfig> onConfigLoaded)
		{
			Task<RuntimeConfig> task = GetApplicationConfig();
			task.GetAwaiter().OnCompleted(() => onConfigLoaded?.Invoke(task.Result));
		}

		/// <summary>
		/// The returned config may not be remote if any step failed.
		/// </summary>
		public static async Task<RuntimeConfig> GetApplicationConfig()
		{
			await TryCheckInitialization();
			return RemoteConfigService.Instance.appConfig;
		}
	}
}
