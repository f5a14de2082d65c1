/*
 * Binds one named dialogue variable to typed properties, so buttons and events can read or write
 * it without code.
 */
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using Yarn;


namespace MileRel.Pelbelia.Utility
{
    public class YarnVariable : MonoBehaviour
    {
        public string VariableName;
        /// <summary>
        /// Despite the name, the write happens in Start, and only when VariableName is not empty.
        /// </summary>
        public bool   SetOnAwake;

        // for things like buttons, the value you want to set when you trigger something
        public Value DefaultValue;

        private void Start()
        {
            // An empty name skips the write, so a component that is not set up leaves storage
            // untouched.
            if (SetOnAwake && !string.IsNullOrEmpty(VariableName))
            {
                VariableStorage.SetVariable(VariableName, DefaultValue);
            }
        }

        public Value Value
        {
            // Getters pass the name straight to storage; the typed ones read a missing variable
            // as null.
            get => VariableStorage.GetVariable(VariableName);
            // Setters ignore writes when no name is set, with no error.
            set { if (!string.IsNullOrEmpty(VariableName)) { VariableStorage.SetVariable(VariableName, value); } }
        }
        
        public bool BoolValue
        {
            // When storage returns null, Value.NULL is converted instead, so a missing variable
            // does not throw.
            get => (VariableStorage.GetVariable(VariableName) ?? Value.NULL).AsBool;
            set { if (!string.IsNullOrEmpty(VariableName)) { VariableStorage.SetVariable(VariableName, new Value(value)); } }
        }

        public string StringValue
        {
            get => (VariableStorage.GetVariable(VariableName) ?? Value.NULL).AsString;
            set { if (!string.IsNullOrEmpty(VariableName)) { VariableStorage.SetVariable(VariableName, new Value(value)); } }
        }

        public float FloatValue
        {
            get => (VariableStorage.GetVariable(VariableName) ?? Value.NULL).AsNumber;
            set { if (!string.IsNullOrEmpty(VariableName)) { VariableStorage.SetVariable(VariableName, new Value(value)); } }
        }

        public int IntValue
        {
            // The cast truncates toward zero: 2.9 reads as 2 and -2.9 as -2.
            get => (int)(VariableStorage.GetVariable(VariableName) ?? Value.NULL).AsNumber;
            // The int is stored as a new Value built from it, so IntValue and FloatValue share one
            // stored variable.
            set { if (!string.IsNullOrEmpty(VariableName)) { VariableStorage.SetVariable(VariableName, new Value(value)); } }
        }
    }
}
