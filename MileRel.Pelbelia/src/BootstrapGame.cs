/*
 * Initializes the game and removes the loading indicator once the event handler is ready. Once the
 * game is ready and settings have loaded, it loads the startup scene and then destroys itself.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using MileRel.GameSession;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace MileRel.Pelbelia
{
	public class BootstrapGame : MonoBehaviour
	{
		public AssetReference startupScene;

		public GameObject bootstrapLoadingIndicator;

		void Start()
		{
			// Kept across the scene load so the load's completion callback can still destroy this
			// object.
			DontDestroyOnLoad(gameObject);
			Game.InitializeGame();
			Game.WhenGameIsReadyToLoad(OnGameReadyToLoad);
			Game.WhenGameEventHandlerIsReady(OnGameEventHandlerReady);
		}

		private void OnGameReadyToLoad(object sender, System.EventArgs e)
		{
			EventRoutine.Create(Game.GameSession, Events.SettingsLoaded, () =>
			{
				Addressables.LoadSceneAsync(startupScene.RuntimeKey, LoadSceneMode.Single).Completed += (x) => Destroy(gameObject);
			});
		}

		private void OnGameEventHandlerReady(object sender, System.EventArgs e)
		{
			Destroy(bootstrapLoadingIndicator);
		}
	}
}
