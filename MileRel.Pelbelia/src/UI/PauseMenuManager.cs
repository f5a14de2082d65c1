/*
 * Tracks open menus as a stack of UILayerObject layers and pauses the game while any is open.
 * Pushing the first layer sets Game.Paused, sets Time.timeScale to 0 and shows the blocking
 * background; popping the last one hides it and unpauses unless a save is loading. Escape closes
 * the top layer by sending it SetInactive, or forwards EscapePressedFollowup when no layer is
 * open. Layers call OnAddUILayer and OnRemoveUILayer themselves, and fade events turn
 * IsPauseMenuEnabled off from FadeOut until FadeInDone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia.UI
{
    public class PauseMenuManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; IsPaused reads it, so an instance has to exist before IsPaused is used.
        /// </summary>
        public static PauseMenuManager Instance;

        public GameObject BlockingBackground;
        private Canvas BlockingCanvas;
        private Stack<UILayerObject> MenuLayers = new Stack<UILayerObject>();
        public static bool IsPauseMenuEnabled = true;

        /// <summary>
        /// Allowed when no room is loaded or the current room permits it, and never during a fade.
        /// </summary>
        public static bool CanActivatePauseMenu => (!RoomLoader.CurrentRoom || (RoomLoader.CurrentRoom && RoomLoader.CurrentRoom.AllowPauseMenu)) && IsPauseMenuEnabled;
        public static bool IsPaused => Instance.MenuLayers.Count > 0;

        void Awake()
        {
            Instance = this;
            BlockingCanvas = this.BlockingBackground.GetComponent<Canvas>();
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "GameLoaded", OnGameLoaded);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "EscapePressed", OnEscapePressed);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "FadeOut", OnFadeOutStart);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "FadeInDone", OnFadeInDone);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "RemoveAllUILayers", OnRemoveAllUILayers);
        }

        private void OnRemoveAllUILayers(EventData obj) => DisableAllLayers();

        private void OnFadeInDone(EventData obj) => IsPauseMenuEnabled = true;

        private void OnFadeOutStart(EventData obj) => IsPauseMenuEnabled = false;

        private void OnGameLoaded(EventData obj)
        {
            // Peek is read on every pass, so if a layer removes itself in answer to SetInactive,
            // the next pass reaches the layer below.
            for (int i = MenuLayers.Count; i > 0; i--)
                EventSystem.DispatchEvent(MenuLayers.Peek().gameObject, "SetInactive");
        }

        private void OnEscapePressed(EventData obj)
        {
            if (MenuLayers.Count <= 0)
            {
                EventSystem.DispatchEvent(MileRel.GameSession.Game.GameSession, "EscapePressedFollowup");
                return;
            }

            // Only the top layer is told to close; the stack shrinks once that layer calls
            // OnRemoveUILayer.
            EventSystem.DispatchEvent(MenuLayers.Peek().gameObject, "SetInactive");
        }

        public void OnAddUILayer(UILayerObject layer)
        {
            if (this.MenuLayers.Count == 0)
            {
                MileRel.GameSession.Game.Paused = true;
                Time.timeScale = 0;
                this.BlockingBackground.SetActive(true);
                if (this.BlockingCanvas)
                {
                    this.BlockingCanvas.sortingOrder = layer.BlockingLayer;
                }
            }
            this.MenuLayers.Push(layer);
        }

        public void OnRemoveUILayer(UILayerObject layer)
        {
            RemoveLayer(layer);
        }

        void RemoveLayer(UILayerObject layer)
        {
            // Only the top layer can be removed; a request for any other layer is ignored, so
            // layers must close in reverse order of opening.
            if (this.MenuLayers.Count == 0 || this.MenuLayers.Peek() != layer) return;

            this.MenuLayers.Pop();

            if (this.MenuLayers.Count == 0)
            {
                this.BlockingBackground.SetActive(false);

                // While a save is loading, the game stays paused with time stopped.
                if (!SaveGameManager.LoadingGame)
                {
                    MileRel.GameSession.Game.Paused = false;
                    Time.timeScale = 1;
                }
            }
            else if (this.BlockingCanvas)
                this.BlockingCanvas.sortingOrder = this.MenuLayers.Peek().BlockingLayer;
        }

        public void DisableAllLayers()
        {
            while (MenuLayers.Count > 0)
            {
                var layer = MenuLayers.Peek();
                // The layer is the top one, so RemoveLayer always pops it and the loop ends once
                // the stack is empty.
                layer.gameObject.SetActive(false);
                RemoveLayer(layer);
            }
        }
    }
}
