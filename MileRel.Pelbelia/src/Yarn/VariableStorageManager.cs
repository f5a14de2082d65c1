/*
 * Serves as Yarn's variable storage by forwarding reads and writes to VariableStorage's static
 * helpers. It keeps two static registries, one from holder name to variable storage and one to
 * array storage. Dotted names are resolved here: a name without a dot goes to WorldManager's
 * global storage, "CC" is replaced by the CurrentCharacter variable's value, and otherwise the
 * first part picks a registered holder. On a miss the manager asks WorldManager to register its
 * holders and tries once more. The registries are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia.Yarn
{
    public class VariableStorageManager : MonoBehaviour, IVariableStorage
    {
        public static VariableStorageManager Instance;

        
        /// <summary>
        /// Retypes Float values as Number in every registered VariableStorage holder and every
        /// array holder; holders of other storage types, and any registered later, are not touched.
        /// </summary>
        public static void UpgradeFromV5_3_0()
        {
            static V ValueOf<K, V>(KeyValuePair<K, V> pair) => pair.Value;

            var all = VariableHolders.Values
                .OfType<VariableStorage>()
                .SelectMany(s => s.AllVariables.Select(ValueOf))
                .Concat(YarnArrayHolders.Values
                    .SelectMany(s => s.AllArrays.SelectMany(ValueOf)));
            
            foreach (var val in all)
            {
                FixYarnValueTypesV5_3_0(val);
            }
        }

        // https://github.com/YarnSpinnerTool/YarnSpinner/blob/master/Runtime/ProgramIntegrity.cs
        // https://github.com/YarnSpinnerTool/YarnSpinner/blob/master/Runtime/Value.cs
        private static void FixYarnValueTypesV5_3_0(Value val)
        {
            // Float-typed values from older saves become numbers, keeping their value.
            if (val is null)
	            return;

			// detect bad float type
			if (val.type == Value.Type.Float)
				val.type = Value.Type.Number;
		}

		/// <summary>
		/// Lists each registered holder name, then its variable names indented by a tab, one per
		/// line, such as "Alice\n\tMood\n".
		/// </summary>
		public static string VariableNamesString
        {
            get
            {
                string output = string.Empty;

                foreach (var storageKey in VariableHolders.Keys)
                {
                    output += $"{storageKey}\n";

                    foreach (var varName in VariableHolders[storageKey].VariableNames)
                        output += $"\t{varName}\n";
                    
                }
                return output;
            }
        }

        /// <summary>
        /// Backed by WorldManager.Instance, so it needs that object in place.
        /// </summary>
        public VariableStorage GlobalVariables { get => WorldManager.Instance.GlobalVariables; set => WorldManager.Instance.GlobalVariables = value; }

        private static Dictionary<string, IExpandedVariableStorage> VariableHolders = new Dictionary<string, IExpandedVariableStorage>();

        private static Dictionary<string, YarnArrayStorage> YarnArrayHolders = new Dictionary<string, YarnArrayStorage>();

        /// <summary>
        /// With several managers, Instance points at the last one to wake.
        /// </summary>
        public void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Clears only the global variables and arrays; named holders keep their values.
        /// </summary>
        public void Clear()
        {
            // Remove all variables
            GlobalVariables.Clear();

            WorldManager.Instance.YarnArrays.Clear();
        }

        public Value GetValue(string variableName)
        {
            return VariableStorage.GetVariable(variableName);
        }

        public void SetValue(string variableName, Value value)
        {
            VariableStorage.SetVariable(variableName, value);
        }

        /// <summary>
        /// Only the first two parts count: "Mood" goes to the global storage, "Alice.Mood" to
        /// holder "Alice" with varName "Mood", and "a.b.c" to holder "a" with "b". An unresolved
        /// holder is logged and returned as null, which callers skip with the null-conditional
        /// call.
        /// </summary>
        public static IExpandedVariableStorage GetStorageFromName(string name, out string varName)
        {
            string[] splitVarName = name.Split('.');

            if (splitVarName.Length == 1)
            {
                varName = name;
                return WorldManager.Instance.GlobalVariables;
            }

            if (splitVarName[0] == "CC")
            {
                Value currentCharacter;
                // The lookup name has no dot, so it reads the global storage and cannot loop back
                // here. If it fails, a holder named "CC" itself is tried.
                if (VariableStorage.TryGetVariable("CurrentCharacter", out currentCharacter))
                {
                    splitVarName[0] = currentCharacter.AsString;
                }
                else
                {
                    Debug.LogError("Failed to find CurrentCharacter.");
                }
            }

            varName = splitVarName[1];
            if (!VariableHolders.TryGetValue(splitVarName[0], out var returnStorage))
            {
                WorldManager.Instance.RegisterVariableHolders();
                if (!VariableHolders.TryGetValue(splitVarName[0], out returnStorage))
                    Debug.Log("Could not find a variable storage with name: " + splitVarName[0]);
            }

            return returnStorage;
        }

        /// <summary>
        /// Uses the same routing for arrays, but strips '$' itself, and a failed CurrentCharacter
        /// lookup falls through to a holder named "CC" without logging.
        /// </summary>
        public static YarnArrayStorage GetYarnArrayStorageFromName(string name, out string varName)
        {
            if (name[0] == '$')
            {
                name = name.Remove(0, 1);
            }

            string[] splitVarName = name.Split('.');

            if (splitVarName.Length == 1)
            {
                varName = name;
                return WorldManager.Instance.YarnArrays;
            }

            if (splitVarName[0] == "CC")
            {
                if (VariableStorage.TryGetVariable("CurrentCharacter", out var currentCharacter))
                {
                    splitVarName[0] = currentCharacter.AsString;
                }
            }

            varName = splitVarName[1];
            if (!YarnArrayHolders.TryGetValue(splitVarName[0], out var returnStorage))
            {
                WorldManager.Instance.RegisterVariableHolders();
                if (!YarnArrayHolders.TryGetValue(splitVarName[0], out returnStorage))
                    Debug.Log("Could not find a variable storage with name: " + splitVarName[0]);
            }
            return returnStorage;
        }

        /// <summary>
        /// Registering an existing name replaces its storage.
        /// </summary>
        public static void RegisterVariableHolder(string holderName, IExpandedVariableStorage storage)
        {
            VariableHolders[holderName] = storage;
        }

        public static bool TryGetVariableHolder(string holderName, out IExpandedVariableStorage storage)
        {
            return VariableHolders.TryGetValue(holderName, out storage);
        }

        public static void RegisterYarnArrayHolder(string holderName, YarnArrayStorage storage)
        {
            YarnArrayHolders[holderName] = storage;
        }

        public static bool TryGetYarnArrayHolder(string holderName, out YarnArrayStorage storage)
        {
            return YarnArrayHolders.TryGetValue(holderName, out storage);
        }
    }
}
