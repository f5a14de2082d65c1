/*
 * Sends a named event to a target object when a chosen input action fires. The action is stored as
 * an input asset plus an action id and is resolved only when first needed. Awake hooks the
 * action's performed or canceled callback and OnDestroy removes it, while the Pressed state is
 * polled in Update instead. Changing the action or the state always disconnects under the old
 * settings before connecting under the new ones.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MileRel.Pelbelia.UEATResources.CustomOnEventScripts
{
    /// <summary>
    /// Dispatches an event when an InputAction is executed.
    /// </summary>
    public class DispatchEventOnInput : MonoBehaviour
    {
        public Events dispatchEventName = (Events)"DefaultEvent";
        public bool ignoreIfPaused = false;
        public GameObject targetObject = null;
        [SerializeField, HideInInspector] private InputState inputType = InputState.Performed;
        [SerializeField, HideInInspector] private InputActionAsset inputActionAsset = default;
        [SerializeField, HideInInspector] private string inputActionId = default;

        /// <summary>
        /// Specifies input type that invokes an event: started, performed or canceled. 
        /// </summary>
        public InputState InputType 
        { 
            get => inputType; 
            set
            {
                // Must run before inputType changes, because DisconnectAction uses the current
                // state to pick which callback to remove.
                DisconnectAction();
                inputType = value;
                ConnectAction();
            }
        }
   
        /// <summary>
        /// Reference to the action driving this behavior.
        /// </summary>
        private InputActionReference ActionReference 
        { 
            get => InputActionReference.Create(Action);
            set => SetAction(value ? value.ToInputAction() : null); 
        }

        public InputAction Action 
        { 
            // Found in the asset by id on first use and then cached. With no asset or no match it
            // stays null and is looked up again on the next access.
            get => cachedAction ??= inputActionAsset ? inputActionAsset.FindAction(inputActionId ?? string.Empty) : default; 
            set => SetAction(value); 
        }

        InputAction cachedAction = default;
        /// <summary>
        /// True only when ConnectAction enabled the action itself, so DisconnectAction disables
        /// only actions that this component turned on.
        /// </summary>
        bool shouldDisableAction = default;

        private void Awake()
        {
            ConnectAction();
        }
        private void OnDestroy()
        {
            DisconnectAction();
        }

        private void Update()
        {
            var action = Action;
            if (action == null)
                return;

            // Dispatches on every frame the action is held, not once per press.
            if (InputType == InputState.Pressed && action.IsPressed())
                Dispatch();
        }

        private void Dispatch()
        {
            if (!isActiveAndEnabled)
                return;
            // With ignoreIfPaused set, a time scale of exactly 0 blocks the event.
            if (Time.timeScale is 0 && ignoreIfPaused)
                return;

            EventSystem.DispatchEvent(targetObject, dispatchEventName);
        }

        /// <summary>
        /// Sets the input action connected to the input. The action is referenced through the
        /// asset of its action map.
        /// </summary>
        /// <param name="action">Input action.</param>
        /// <exception cref="ArgumentException">Thrown when the action belongs to no action map.</exception>
        private void SetAction(InputAction action)
        {
            if (action == null)
            {
                DisconnectAction();
                inputActionAsset = default;
                inputActionId = default;
                cachedAction = default;
                return;
            }

            // An action outside any map has no asset to store, so it is refused before anything
            // changes.
            var actionMap = action.actionMap ?? throw new ArgumentException("Singleton actions are not allowed.");
            // Runs while the old asset and id are still stored, so the old action is the one that
            // gets unhooked.
            DisconnectAction();

            inputActionAsset = actionMap.asset;
            inputActionId = action.id.ToString();

            cachedAction = inputActionAsset.FindAction(inputActionId);

            // If the id does not resolve in the asset, the stored reference is cleared and the
            // ConnectAction below finds no action.
            if (cachedAction == null)
            {
                inputActionAsset = default;
                inputActionId = default;
            }

            ConnectAction();
        }

        private void ConnectAction()
        {
            var action = Action;
            if (action == null)
                return;

            //Subscribe to one action type
            switch (inputType)
            {
                // Only Performed and Canceled get a callback; any other state, such as Pressed,
                // subscribes nothing here.
                case InputState.Performed:
                    action.performed += ActionCallback;
                    break;
                case InputState.Canceled:
                    action.canceled += ActionCallback;
                    break;
            }

            // An action that was already enabled is left alone and is not disabled later.
            if (action.enabled)
                shouldDisableAction = default;
            else
            {
                action.Enable();
                shouldDisableAction = true;
            }


        }
        private void DisconnectAction()
        {
            var action = Action;
            if (action == null)
                return;

            if (shouldDisableAction)
            {
                action.Disable();
                shouldDisableAction = default;
            }

            switch (inputType)
            { 
                case InputState.Performed:
                    action.performed -= ActionCallback;
                    break;
                case InputState.Canceled:
                    action.canceled -= ActionCallback;
                    break;
            }
        }

        private void ActionCallback(InputAction.CallbackContext context)
        {
            Dispatch();
        }

    }
}
