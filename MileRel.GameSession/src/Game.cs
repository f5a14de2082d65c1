using MileRel.Extensions.Component;
using MileRel.Extensions.GameObject;
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using static MileRel.SingletonScriptableObject.SingletonScriptableObjectRuntime;

namespace MileRel.GameSession
{
    /// <summary>
    /// Registers the event names and their payload types so they can be dispatched on the game
    /// session object; untyped events carry no data, SetPaused and PausedStateChanged carry a
    /// BoolEvent, and the time-scale events a FloatEvent.
    /// </summary>
    [RegisterEvents(
        Game.EditorUpdate,
        Game.EngineUpdate)]
    [RegisterEvents(typeof(BoolEvent),
        Game.SetPaused,
        Game.PausedStateChanged)]
    [RegisterEvents(typeof(FloatEvent),
        Game.SetTimeScale,
        Game.TimeScaleChanged)]
    public class Game : MonoBehaviour
    {
        /// <summary>
        /// Name of the addressable game event handler prefab used by the game session.
        /// </summary>
        public const string c_gameEventHandlerPrefabName = "GameEventHandler";

        /// <summary>
        /// Name of the addressable game session prefab used by the game system.
        /// </summary>
        public const string c_gameSessionPrefabName = "GameSession";

        /// <summary>
        /// Path to game event registration from root.
        /// </summary>
        public const string c_gameEventPath = "Game/";

        /// <summary>
        /// Event dispatched when the game is updated outside of play state.
        /// </summary>
        public const string EditorUpdate = c_gameEventPath + "EditorUpdate";

        /// <summary>
        /// Event dispatched when the game is updating.
        /// </summary>
        public const string EngineUpdate = c_gameEventPath + "EngineUpdate";

        /// <summary>
        /// Path to time event registration from root.
        /// </summary>
        public const string c_timeEventPath = "Time/";

        /// <summary>
        /// For dispatching if the game time is paused.
        /// </summary>
        public const string SetPaused = c_timeEventPath + "SetPaused";

        /// <summary>
        /// For when the games paused state has changed.
        /// </summary>
        public const string PausedStateChanged = c_timeEventPath + "PausedStateChanged";

        /// <summary>
        /// For dispatching if the game time scale has changed.
        /// </summary>
        public const string SetTimeScale = c_timeEventPath + "SetTimeScale";

        /// <summary>
        /// For when game timescale changes.
        /// </summary>
        public const string TimeScaleChanged = c_timeEventPath + "TimeScaleChanged";

        /// <summary>
        /// The current paused state of the game.
        /// </summary>
        private static bool s_paused;

        /// <summary>
        /// Path to the game session defaults package.
        /// </summary>
        private const string c_DefaultsPackagePath = "Packages/net.milerel.gamesession/Editor/GameSessionDefaults";

        /// <summary>
        /// The loaded game session instance.
        /// </summary>
        private static GameObject s_gameSession;

        /// <summary>
        /// The loaded game event handler instance. This will only be used to create and instance and then discarded.
        /// </summary>
        private static GameObject s_handlerResource;

        /// <summary>
        /// Actions component on the session object, fetched or added once the session prefab has
        /// loaded; OnLogicUpdate relies on it being set, so it is only connected after this
        /// assignment.
        /// </summary>
        private static ObjectActions s_actions;

        /// <summary>
        /// Acces and change the currently time scale of the game.
        /// </summary>
        public static float TimeScale
        {
            get { return Time.timeScale; }
            set
            {
                // Unity's time scale is written first so listeners of TimeScaleChanged read the
                // new value back through the getter.
                Time.timeScale = value;
                // Dispatching goes through GameSession, which logs an error if the session is not
                // loaded yet, so setting this before InitializeGame completes still changes
                // Time.timeScale but reports through that error path.
                EventSystem.DispatchEvent(
                    GameSession,
                    TimeScaleChanged,
                    new FloatEvent(TimeScale));
            }
        }

        /// <summary>
        /// Acces and change the current paused state of the game.
        /// </summary>
        public static bool Paused
        {
            get { return s_paused; }
            set
            {
                // ObjectActions is told first, then the cached flag, so the PausedStateChanged
                // payload built from Paused carries the new value.
                ObjectActions.Paused = value;
                s_paused = value;
                EventSystem.DispatchEvent(
                    GameSession,
                    PausedStateChanged,
                    new BoolEvent(Paused));
            }
        }

        /// <summary>
        /// True if the game was playing before the current state.
        /// </summary>
        public static bool GameWasPlaying { get; private set; }

        /// <summary>
        /// True if the game was paused before the current state.
        /// </summary>
        public static bool GameWasPaused { get; private set; }

        /// <summary>
        /// Has the game session been initialized and loaded?
        /// </summary>
        public static bool IsGameSessionReady { get; private set; }
        /// <summary>
        /// The event to listen to for when the game session has been initialized and loaded.
        /// </summary>
        public static event EventHandler GameSessionReady;

        /// <summary>
        /// Is the game ready to load?
        /// </summary>
        public static bool IsGameReadyToLoad { get; private set; }
        /// <summary>
        /// The event to listen to for when the game is ready to load.
        /// </summary>
        public static event EventHandler GameReadyToLoad;

        /// <summary>
        /// Has the game event handler been initialized for the current game session?
        /// </summary>
        public static bool IsGameEventHandlerReady { get; private set; }
        /// <summary>
        /// The event to listen to for when the game event handler has been initialized and loaded.
        /// </summary>
        public static event EventHandler GameEventHandlerReady;

        /// <summary>
        /// The loaded game session instance.
        /// </summary>
        public static GameObject GameSession
        {
            get
            {
                if (!s_gameSession)
                {
                    // A Unity object that was destroyed still compares false but the reference is
                    // non-null, so a non-zero hash separates "destroyed" from "never assigned".
                    if ((s_gameSession?.GetHashCode() ?? 0) == 0)
                        Debug.LogError("No instance of GameSession exists yet.");
                    else
                        Debug.LogError("The instance of GameSession has been destroyed.");
                }
                // Returned even when missing or destroyed; callers must check it themselves.
                return s_gameSession;
            }
        }

        /// <summary>
        /// The global game event handler for the game session.
        /// </summary>
        public static GameEventHandler GameEventHandler => s_gameEventHandler;

        private static Game s_gameComp { get; set; }
        private static GameEventHandler s_gameEventHandler { get; set; }

        /// <summary>
        /// Loads the main game session prefab for the game and game session.
        /// </summary>
        public static void InitializeGame()
        {
            // Three stages follow in a fixed order: session ready, then ready to load, then event
            // handler ready; each flag is set before its event fires so callbacks that query the
            // flag see true.
            AsyncOperationHandle<GameObject> loadOp = LoadGameSession();
            loadOp.Completed += (AsyncOperationHandle<GameObject> op) =>
            {
                // Get the game session components.
                s_gameComp = GameSession.GetOrAddComponent<Game>();
                // Must be set before OnLogicUpdate is connected below, since that handler calls
                // s_actions.Update().
                s_actions = s_gameComp.GetOrAddComponent<ObjectActions>();

                // Subscribe to important events for the session.
                EventSystem.Disconnect(GameSession, Update.Events.Update, s_gameComp.OnLogicUpdate);
                // Disconnect before Connect keeps a second InitializeGame call from registering
                // the same handler twice.
                EventSystem.Connect(GameSession, Update.Events.Update, s_gameComp.OnLogicUpdate);
                EventSystem.Disconnect<FloatEvent>(GameSession, SetTimeScale, s_gameComp.OnSetTimeScale);
                EventSystem.Connect<FloatEvent>(GameSession, SetTimeScale, s_gameComp.OnSetTimeScale);
                EventSystem.Disconnect<BoolEvent>(GameSession, SetPaused, s_gameComp.OnSetPaused);
                EventSystem.Connect<BoolEvent>(GameSession, SetPaused, s_gameComp.OnSetPaused);

                // The session is ready.
                IsGameSessionReady = true;
                // The event is cleared after firing so each waiter is called once; later waiters
                // go through WhenGameSessionIsReady, which calls them at once because the flag is
                // already true.
                GameSessionReady?.Invoke(null, null);
                GameSessionReady = null;

                // Initialize all the singletons we created as addressable.
                AsyncOperationHandle initOp;
                // Addressable singletons are only initialized in play mode; outside play a
                // completed operation keeps the same continuation path.
                if (Application.isPlaying)
                    initOp = InitializeAddressable();
                else
                    initOp = Addressables.ResourceManager.CreateCompletedOperation<object>(null, null);
                
                initOp.Completed += (AsyncOperationHandle initDone) =>
                {
                    // Load the addressable prefab for the global event handler.
                    AsyncOperationHandle<GameObject> handlerOp = LoadAddressablePrefabAsync(c_gameEventHandlerPrefabName);
                    handlerOp.Completed += (AsyncOperationHandle<GameObject> handlerLoaded) =>
                    {
                        // LoadAddressablePrefabAsync yields a null result rather than a failure
                        // when the asset is missing, so that case is handled here.
                        s_handlerResource = handlerLoaded.Result;
                        if (!s_handlerResource)
                        {
                            // Fallback when no "GameEventHandler" prefab exists: a hidden template
                            // object with the handler and DontDestroyOnLoad components.
                            s_handlerResource = new GameObject(
                                c_gameEventHandlerPrefabName,
                                new Type[]
                                {
                                        typeof(GameEventHandler),
                                        typeof(DontDestroyOnLoad)
                                })
                            { 
                                // Hidden and not saved so the template never shows in the
                                // hierarchy nor persists into a scene in the editor.
                                hideFlags = HideFlags.HideAndDontSave
                            };
                            // Kept inactive so the template's own GameEventHandler never runs
                            // Start or Update; only the instantiated copy does.
                            s_handlerResource.SetActive(false);
                        }

                        // Load is ready at this point.
                        IsGameReadyToLoad = true;
                        GameReadyToLoad?.Invoke(null, null);
                        GameReadyToLoad = null;

                        // The game event handler can be created at this point.
                        InitializeGameEventHandler();
                        // Set after InitializeGameEventHandler so the handler exists when waiters
                        // run; if no handler was created the flag is still set.
                        IsGameEventHandlerReady = true;
                        GameEventHandlerReady?.Invoke(null, null);
                        GameEventHandlerReady = null;
                    };
                };
            };
        }

        /// <summary>
        /// Load the game session only if not already loaded.
        /// </summary>
        /// <returns></returns>
        private static AsyncOperationHandle<GameObject> LoadGameSession()
        {
            ResourceManager rm = Addressables.ResourceManager;
            // Wraps the prefab load so the session is stored before Completed handlers run; a
            // failed load yields a failed handle carrying the original exception.
            return rm.CreateChainOperation<GameObject, GameObject>(
            LoadAddressablePrefabAsync(c_gameSessionPrefabName),
            (AsyncOperationHandle<GameObject> dependency) =>
            {
                // A missing asset still arrives as Succeeded with a null result, because
                // LoadAddressablePrefabAsync never reports failure, so the null check below is
                // what catches it.
                if (dependency.Status == AsyncOperationStatus.Succeeded)
                {
                    s_gameSession = dependency.Result;

                    // Make sure the game session has loaded successfully.
                    if (!s_gameSession)
                        throw new Exception("A prefab addressable by \"" + c_gameSessionPrefabName + "\" must exist.");

                    return rm.CreateCompletedOperation(s_gameSession, null);
                }
                else
                    return rm.CreateCompletedOperationWithException(default(GameObject), dependency.OperationException);
            });
        }

        /// <summary>
        /// Load a prefab with dependencies using an addressable with the given name.
        /// </summary>
        private static AsyncOperationHandle<GameObject> LoadAddressablePrefabAsync(string name)
        {
            ResourceManager rm = Addressables.ResourceManager;
            // Any load failure is turned into a successful operation with a null result, and the
            // exception is dropped, so callers must test the result for null.
            return rm.CreateChainOperation<GameObject, GameObject>(
            Addressables.LoadAssetAsync<GameObject>(name),
            (AsyncOperationHandle<GameObject> dependency) =>
            {
                if (dependency.Status == AsyncOperationStatus.Succeeded)
                {
                    GameObject prefab = dependency.Result;
                    return rm.CreateCompletedOperation(prefab, null);
                }
                else
                    return rm.CreateCompletedOperation(default(GameObject), null);
            });
        }

        /// <summary>
        /// Effectively a delegate for when the game session asset has been loaded. Listen for a callback for when that asset is loaded.
        /// </summary>
        public static void WhenGameSessionIsReady(EventHandler callback)
        {
            // Late subscribers are called at once and synchronously, because the ready event is
            // cleared after firing and would never reach them.
            if (IsGameSessionReady)
            {
                callback(null, null);
                return;
            }
            GameSessionReady += callback;
        }

        /// <summary>
        /// Effectively a delegate for when the game is ready to load. Listen for a callback for when that state is reached.
        /// </summary>
        public static void WhenGameIsReadyToLoad(EventHandler callback)
        {
            if (IsGameReadyToLoad)
            {
                callback(null, null);
                return;
            }
            GameReadyToLoad += callback;
        }

        /// <summary>
        /// Effectively a delegate for when the game event handler has been initialized.
        /// </summary>
        public static void WhenGameEventHandlerIsReady(EventHandler callback)
        {
            if (IsGameEventHandlerReady)
            {
                callback(null, null);
                return;
            }
            GameEventHandlerReady += callback;
        }

        /// <summary>
        /// Creates the game event handler using the resource preloaded in the session.
        /// </summary>
        public static void InitializeGameEventHandler()
        {
            // Creates at most one handler; a no-op when a handler already exists or no template
            // was loaded.
            if (!s_gameEventHandler && s_handlerResource)
                (s_gameEventHandler = GameObject.Instantiate(s_handlerResource).GetComponent<GameEventHandler>()).gameObject.SetActive(true);
        }

        /// <summary>
        /// Event for setting the Time.timeScale.
        /// </summary>
        private void OnSetTimeScale(FloatEvent obj)
            => TimeScale = obj;

        /// <summary>
        /// Event for setting the paused state.
        /// </summary>
        private void OnSetPaused(BoolEvent obj)
            => Paused = obj;

        /// <summary>
        /// Logic update function. Used by the event handler.
        /// </summary>
        private void OnLogicUpdate()
        {
            // Recorded before actions update, so it holds the paused state as it was at the start
            // of this frame.
            GameWasPaused = Paused;
            s_actions.Update();
            EventSystem.DispatchEvent(GameSession, EngineUpdate);
        }

        /// <summary>
        /// Starts a coroutine on the gameEventHandler mono.
        /// 
        /// This coroutine will continue through scene loads.
        /// </summary>
        /// <param name="routine"></param>
        public static void StartGlobalCoroutine(IEnumerator routine) => s_gameEventHandler?.StartCoroutine(routine);

        /// <summary>
        /// Stops a coroutine running on the game event handler that does not end with scene loads.
        /// </summary>
        /// <param name="routine"></param>
        public static void StopGlobalCoroutine(IEnumerator routine) => s_gameEventHandler?.StopCoroutine(routine);

        /// <summary>
        /// Stops all global coroutines on the game event handler.
        /// </summary>
        public static void StopAllGlobalCoroutines() => s_gameEventHandler?.StopAllCoroutines();

        /// <summary>
        /// Editor path: outside play mode this dispatches EditorUpdate and then EngineUpdate; in
        /// play mode EngineUpdate comes from OnLogicUpdate instead.
        /// </summary>
        private void GlobalUpdate()
        {
            // Recorded before the session check so it updates even when no session is loaded.
            GameWasPlaying = Application.isPlaying;
            if (!s_gameSession)
                return;
            if (!Application.isPlaying)
            {
                EventSystem.DispatchEvent(GameSession, EditorUpdate);
                EventSystem.DispatchEvent(GameSession, EngineUpdate);
            }
        }
    }
}
