using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MileRel.Pelbelia.InputManager
{
    /// <summary>
    /// The game's input actions: an asset with a UI map and a Player map whose actions are made by
    /// name. One instance, made and enabled on first use (the earliest is before the first scene
    /// loads).
    /// </summary>
    public class PelbeliaInputActions
    {
        private static PelbeliaInputActions s_Instance;
        private static Action s_Initialized;

        public static PelbeliaInputActions Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new PelbeliaInputActions();
                    s_Instance.asset.Enable();
                    var initialized = s_Initialized;
                    s_Initialized = null;
                    initialized?.Invoke();
                }
                return s_Instance;
            }
        }

        /// <summary>
        /// Raised when the instance is made. A handler added after that runs at once, so assets
        /// enabled later still get their actions.
        /// </summary>
        public static event Action Initialized
        {
            add
            {
                if (s_Instance != null) value();
                else s_Initialized += value;
            }
            remove { s_Initialized -= value; }
        }

        public InputActionAsset asset { get; } = ScriptableObject.CreateInstance<InputActionAsset>();
        public UIActions UI { get; }
        public PlayerActions Player { get; }

        private PelbeliaInputActions()
        {
            asset.name = "PelbeliaInputActions";
            UI = new UIActions(asset.AddActionMap("UI"));
            Player = new PlayerActions(asset.AddActionMap("Player"));
        }

        public class UIActions
        {
            public InputAction Point { get; }
            public InputAction ScrollWheel { get; }
            public InputAction UseInventoryObject { get; }
            public InputAction UseSelectedInventoryObject { get; }

            public UIActions(InputActionMap map)
            {
                Point = map.AddAction("Point", InputActionType.PassThrough);
                ScrollWheel = map.AddAction("ScrollWheel", InputActionType.PassThrough);
                UseInventoryObject = map.AddAction("UseInventoryObject", InputActionType.Button);
                UseSelectedInventoryObject = map.AddAction("UseSelectedInventoryObject", InputActionType.Button);
            }
        }

        public class PlayerActions
        {
            public InputAction Select { get; }
            public InputAction Deselect { get; }
            public InputAction NextPage { get; }
            public InputAction Skip { get; }
            public InputAction ToggleUI { get; }
            public InputAction PageUp { get; }
            public InputAction PageDown { get; }
            public InputAction Option1 { get; }
            public InputAction Option2 { get; }
            public InputAction Option3 { get; }
            public InputAction Option4 { get; }
            public InputAction Option5 { get; }
            public InputAction Option6 { get; }
            public InputAction Option7 { get; }
            public InputAction Up { get; }
            public InputAction Down { get; }
            public InputAction Left { get; }
            public InputAction Right { get; }

            public PlayerActions(InputActionMap map)
            {
                Select = map.AddAction("Select", InputActionType.Button);
                Deselect = map.AddAction("Deselect", InputActionType.Button);
                NextPage = map.AddAction("NextPage", InputActionType.Button);
                Skip = map.AddAction("Skip", InputActionType.Button);
                ToggleUI = map.AddAction("ToggleUI", InputActionType.Button);
                PageUp = map.AddAction("PageUp", InputActionType.Button);
                PageDown = map.AddAction("PageDown", InputActionType.Button);
                Option1 = map.AddAction("Option1", InputActionType.Button);
                Option2 = map.AddAction("Option2", InputActionType.Button);
                Option3 = map.AddAction("Option3", InputActionType.Button);
                Option4 = map.AddAction("Option4", InputActionType.Button);
                Option5 = map.AddAction("Option5", InputActionType.Button);
                Option6 = map.AddAction("Option6", InputActionType.Button);
                Option7 = map.AddAction("Option7", InputActionType.Button);
                Up = map.AddAction("Up", InputActionType.Button);
                Down = map.AddAction("Down", InputActionType.Button);
                Left = map.AddAction("Left", InputActionType.Button);
                Right = map.AddAction("Right", InputActionType.Button);
            }
        }
    }
}
