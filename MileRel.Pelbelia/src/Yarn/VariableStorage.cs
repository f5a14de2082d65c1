/*
 * Holds Yarn values by name in a Unity-serializable object, plus static helpers that route names
 * such as "$Alice.Mood" to the right storage through VariableStorageManager. Unity does not
 * serialize the Dictionary, so OnBeforeSerialize copies it into SerializedVariables and
 * OnAfterDeserialize copies it back and empties the list. Between those calls only the Dictionary
 * holds data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia.Yarn
{
    [Serializable]
    public class VariableStorage : IExpandedVariableStorage, IVariableStorage, ISerializationCallbackReceiver
    {
        [Serializable]
        public struct Variable
        {
            public string Name;
            public Value Value;

            public Variable(string name, Value value)
            {
                Name = name;
                Value = value;
            }
        }

        private Dictionary<string, Value> Variables = new Dictionary<string, Value>();

        [SerializeField]
        private List<Variable> SerializedVariables = new List<Variable>();

        public IEnumerable<string> VariableNames => Variables.Keys;
        public IEnumerable<KeyValuePair<string, Value>> AllVariables => Variables;
        public int Count => Variables.Count;
        public int SerializedVariableCount => SerializedVariables.Count;


        public virtual void Clear()
        {
            Variables.Clear();
            SerializedVariables.Clear();
        }

        public virtual bool Contains(string variableName)
        {
            return Variables.ContainsKey(variableName);
        }

        /// <summary>
        /// A missing name yields the default null, whereas TryGetValue gives Value.NULL;
        /// SetVariable relies on that null to detect a missing reference.
        /// </summary>
        public virtual Value GetValue(string variableName)
        {
            Variables.TryGetValue(variableName, out Value val);

            return val;
        }

        public virtual bool TryGetValue(string variableName, out Value value)
        {
            bool success = Variables.TryGetValue(variableName, out value);

            if (!success)
                value = Value.NULL;

            return success;
        }

        public virtual void SetValue(string variableName, Value value)
        {
            SetValue(variableName, value, true);
        }

        /// <summary>
        /// A new name stores a Value built from the argument. An existing name keeps its Value
        /// object and updates it with CopyFrom, so objects returned earlier by GetValue see the
        /// change.
        /// </summary>
        public virtual void SetValue(string variableName, Value value, bool serializeVariable)
        {
            if (!Variables.TryGetValue(variableName, out var val))
            {
                value = new Value(value);
                Variables.Add(variableName, value);
                return;
            }
            val.CopyFrom(value);
        }

        /// <summary>
        /// Only the Dictionary entry goes; SerializedVariables catches up at the next
        /// OnBeforeSerialize. A missing name does nothing.
        /// </summary>
        public virtual void RemoveValue(string variableName, bool includeSerialized = true)
        {
            if (Variables.TryGetValue(variableName, out _))
            {
                Variables.Remove(variableName);
            }
        }

        public virtual void OnBeforeSerialize()
        {
            SerializedVariables.Clear();
            foreach (var pair in Variables)
            {
                SerializedVariables.Add(new Variable(pair.Key, pair.Value));
            }
        }

        /// <summary>
        /// Duplicate names in the list resolve to the last one.
        /// </summary>
        public virtual void OnAfterDeserialize()
        {
            Variables.Clear();
            foreach (var variable in SerializedVariables)
            {
                Variables[variable.Name] = variable.Value;
            }

            SerializedVariables.Clear();
        }

        /// <summary>
        /// For "$CC.Mood", the '$' is stripped, and the manager picks the holder and leaves "Mood".
        /// An empty name or a lone "$" gives Value.NULL.
        /// </summary>
        public static Value GetVariable(string variableName)
        {
            if (!TryGetValidVariableName(variableName, out variableName))
                return Value.NULL;

            // An unknown holder reads as a missing variable.
            return VariableStorageManager.GetStorageFromName(variableName, out variableName)?.GetValue(variableName);
        }

        /// <summary>
        /// Returns false, with value set to Value.NULL, for an invalid name or an unknown holder;
        /// otherwise the holder's own TryGetValue decides.
        /// </summary>
        public static bool TryGetVariable(string variableName, out Value value)
        {
            value = Value.NULL;
            if (!TryGetValidVariableName(variableName, out variableName))
                return false;

            var storage = VariableStorageManager.GetStorageFromName(variableName, out variableName);

            if (storage is null)
                return false;

            return storage.TryGetValue(variableName, out value);
        }

        public static void SetVariable(string variableName, Value value, bool serializeVariable = true)
        {
            if (!TryGetValidVariableName(variableName, out variableName))
                return;

            // A Var value names another variable; that variable's current value is looked up and
            // stored instead, and a missing one throws.
            if (!(value is null) && value.type == Value.Type.Var)
            {
                string referencedName = value.variableName;

                value = GetVariable(referencedName);

                if (value is null)
                {
                    throw new MemberAccessException($"No variable set with name: {referencedName}");
                }
            }

            // An unknown holder drops the write without error.
            VariableStorageManager.GetStorageFromName(variableName, out variableName)?.SetValue(variableName, value, serializeVariable);
        }

        /// <summary>
        /// Strips one leading '$': "x" and "$x" both give "x", while null, empty or "$" fail.
        /// </summary>
        private static bool TryGetValidVariableName(string name, out string validName)
        {
            validName = name;

            if (string.IsNullOrEmpty(name))
                return false;

            if (name.StartsWith('$'))
            {
                validName = name.Remove(0, 1);
            }

            return validName.Length > 0;
        }

        public static void RemoveVariable(string variableName)
        {
            if (string.IsNullOrEmpty(variableName))
                return;

            if (variableName.StartsWith('$'))
            {
                variableName = variableName.Remove(0, 1);
            }

            VariableStorageManager.GetStorageFromName(variableName, out variableName)?.RemoveValue(variableName);

        }
    }
}
