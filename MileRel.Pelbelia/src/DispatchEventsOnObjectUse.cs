/*
 * When this object gets a mouse-up-as-button event, compares the item selected in SelectableGroup
 * with ObjectEventPairs and dispatches exactly one of the NoObject, RightObject or WrongObject
 * events, followed each time by AnyObjectEvent. A matching pair also invokes its own UnityEvent
 * before RightObject is sent. The public helpers set or toggle Yarn bool variables and start
 * dialogue through the game session.
 */
using System;
using System.Collections.Generic;
using MileRel.GameSession;
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia
{
    public class DispatchEventsOnObjectUse : MonoBehaviour
    {
        [Serializable]
        public class ObjectUsedEvent : UnityEngine.Events.UnityEvent<ObjectEventPair>
        {
        }

        [Serializable]
        public class ObjectEventPair
        {
            public GameObject Object;
            public UnityEngine.Events.UnityEvent OnUsedEvent;
        }

        [Serializable]
        public class StringFormats
        {
            public string EventFormat = "Selected_{0}";
            public string VariableFormat = "Object_{0}";
            public string DialogueFormat = "Dialogue_{0}";
        }

        public ToggleableObjectGroup SelectableGroup;
        public List<ObjectEventPair> ObjectEventPairs = new();
        public Events WrongObjectEvent = "WrongObject";
        public Events RightObjectEvent = "RightObject";
        public Events AnyObjectEvent = "AnyObject";
        public Events NoObjectEvent = "NoObject";

        private void Awake()
        {
            EventSystem.Connect(gameObject, "Mouse/MouseUpAsButton", OnMouseUpAsButtonEvent);
        }

        private void OnMouseUpAsButtonEvent(EventData obj)
        {
            DispatchSelectedObjectEvent();
            EventSystem.DispatchEvent(gameObject, AnyObjectEvent);
        }

        public void ToggleBoolVariable(string variableName)
        {
            // The TryGetVariable result is not checked; whatever Value it outputs is negated and
            // stored.
            Yarn.VariableStorage.TryGetVariable(variableName, out Value v);
            SetBoolVariable(variableName, !v.boolValue);
        }

        public void SetBoolVariableFalse(string variableName) => SetBoolVariable(variableName, false);

        public void SetBoolVariableTrue(string variableName) => SetBoolVariable(variableName, true);


        public void StartDialogue(string nodeName)
        {
            EventSystem.DispatchEvent(Game.GameSession, "StartDialogue", new StringEvent(nodeName));
        }

        private void SetBoolVariable(string variableName, bool val)
        {
            // Always passes true as the third SetVariable argument, where CycleYarnVariableOnEvent
            // exposes it as a field.
            Yarn.VariableStorage.SetVariable(variableName, new Value(val), true);
        }

        private void DispatchSelectedObjectEvent()
        {
            // Unity's bool test treats a null or destroyed SelectedObject as no selection.
            if (!SelectableGroup.SelectedObject)
            {
                EventSystem.DispatchEvent(gameObject, NoObjectEvent);
                return;
            }

            // Only the first pair whose Object matches counts; later pairs for the same object are
            // never invoked.
            foreach (var pair in ObjectEventPairs)
            {
                if (SelectableGroup.SelectedObject == pair.Object)
                {
                    pair.OnUsedEvent?.Invoke();
                    EventSystem.DispatchEvent(gameObject, RightObjectEvent);
                    return;
                }
            }
            EventSystem.DispatchEvent(gameObject, WrongObjectEvent);
        }
    }
}
