/*
 * Keeps Yarn values in Unity PlayerPrefs as strings and works out their type again on read. Every
 * write and Clear is followed by PlayerPrefs.Save, and the store reports no variable names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia.Yarn
{
    public class PlayerPrefsVariableStorage : IExpandedVariableStorage, IVariableStorage
    {
        public IEnumerable<string> VariableNames => Array.Empty<string>();

        public void Clear()
        {
            // DeleteAll wipes every PlayerPrefs key in the app, not only those written here.
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
        }

        public Value GetValue(string variableName)
        {
            string val = PlayerPrefs.GetString(variableName);

            // Parse order decides the type: "3" returns a number, "True" fails the float parse and
            // returns a bool, and anything else returns a string, so a stored string such as "42"
            // comes back as a number. A missing key reads as the empty string.
            if (float.TryParse(val, out float valFloat))
                return new Value(valFloat);

            if (bool.TryParse(val, out bool valBool))
                return new Value(valBool);
            
            return new Value(val);
        }

        /// <summary>
        /// HasKey tells a missing key apart from a stored empty string, which GetValue alone
        /// cannot.
        /// </summary>
        public bool TryGetValue(string variableName, out Value value)
        {
            if (!PlayerPrefs.HasKey(variableName))
            {
                value = new Value();
                return false;
            }

            value = GetValue(variableName);
            return true;
        }

        void IExpandedVariableStorage.SetValue(string variableName, Value value, bool ignoredBool)
        {
            SetValue(variableName, value);
        }

        public void SetValue(string variableName, Value value)
        {
            switch (value.type)
            {
                case Value.Type.Number:
                case Value.Type.String:
                case Value.Type.Bool:
                    PlayerPrefs.SetString(variableName, value.AsString);
                    break;
                // A reference to another variable is resolved through VariableStorage and the
                // result is stored instead; a missing target throws before anything is written.
                case Value.Type.Var:
                    string referencedName = value.variableName;

                    value = VariableStorage.GetVariable(referencedName);
                    
                    if(value is null)
                        throw new MemberAccessException($"No variable set with name: {referencedName}");

                    SetValue(variableName, value);
                    break;
            }
            PlayerPrefs.Save();
        }

        void IExpandedVariableStorage.RemoveValue(string variableName, bool ignoredBool)
        {
            RemoveValue(variableName);
        }

        public void RemoveValue(string variableName)
        {
            PlayerPrefs.DeleteKey(variableName);
        }
    }
}
