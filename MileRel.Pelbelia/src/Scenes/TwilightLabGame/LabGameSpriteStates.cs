/*
 * Swaps the machine sprite through a list of stages as the controller's slider maximum rises,
 * shaking the screen and dispatching "MachineBreak" for each stage.
 */
using System.Collections.Generic;

using UnityEngine;
using MileRel.Pelbelia.ScriptableObjects;

namespace MileRel.Pelbelia.Scenes.TwilightLabGame
{
    [RequireComponent(typeof(LabGameController))]
    public class LabGameSpriteStates : MonoBehaviour
    {
        [System.Serializable]
        public struct StateInfo
        {
            public float StateTriggeredVal;
            public Sprite MachineSprite;
        }
        
        public List<StateInfo> States = new List<StateInfo>();
        public SpriteRenderer MachineSprite;
        private int Index;
        private LabGameController Controller;
        
        void Awake()
        {
            Controller = GetComponent<LabGameController>();
        }

        /// <summary>
        /// Only the current entry is checked, and at most one advances per frame, so entries fire
        /// in list order. A later entry with a lower threshold still waits for the earlier one, and
        /// Index never goes back.
        /// </summary>
        void Update()
        {
            if (Index >= States.Count) return;

            StateInfo curState = States[Index];

            if (Controller.ProgressSlider!.MaxHandleValue < curState.StateTriggeredVal) return;
            
            MachineSprite.sprite = curState.MachineSprite;
            
            EventSystem.DispatchEvent(GameSession.Game.GameSession, "ScreenShake", new ShakeOnEvent.ShakeEvent(0.33f, 0.5f, "both"));
            EventSystem.DispatchEvent(gameObject, "MachineBreak");
            Index++;

        }
    }
}
