/*
 * Links a game object to a Yarn variable and an event, both named from the object's own name. It
 * reads the variable through VariableStorage. Assigning the setter properties either shows or
 * hides the object, or dispatches the event, depending on how the variable's bool value compares
 * with the value assigned.
 */
using MileRel.Pelbelia.Yarn;
using UnityEngine;

namespace MileRel.Pelbelia.Utility
{
    public class DeserializationUtility : UnityEventUtility
    {
        public bool RemoveVariableOnDestroy = false;

        public string VariableFormat = "Object_{0}";
        /// <summary>
        /// With the default format, an object named Door reads the variable Object_Door, so
        /// renaming the object changes which variable is used.
        /// </summary>
        public string VariableName { get => string.Format(VariableFormat, gameObject.name); }
        public string EventFormat = "Event_{0}";
        public string EventName { get => string.Format(EventFormat, gameObject.name); }
        
        public global::Yarn.Value YarnVariable
        {
            get
            {
                VariableStorage.TryGetVariable(VariableName, out global::Yarn.Value val);
                return val;
            }
        }

        public void RemoveVariable()
        {
            VariableStorage.RemoveVariable(VariableName);
        }

        public bool SetActiveToVariableEqualsValue
        {
            set
            {
                // Assigning true shows the object when the variable is true; assigning false shows
                // it when the variable is false.
                gameObject.SetActive(YarnVariable.AsBool == value);
            }
        }

        public bool DispatchEventIfVariableAsBool
        {
            set
            {
                if(YarnVariable.AsBool == value)
                {
                    EventSystem.DispatchEvent(gameObject, EventName);
                }
            }
        }

        void OnDestroy()
        {
            if (RemoveVariableOnDestroy)
                RemoveVariable();
        }
    }
}
