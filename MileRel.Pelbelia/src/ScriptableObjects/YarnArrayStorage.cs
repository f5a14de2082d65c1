/*
 * Keeps named lists and priority queues of Yarn values in dictionaries, and flattens them for
 * Unity serialization, which cannot store dictionaries. OnBeforeSerialize copies each entry into a
 * list of named structs, storing a queue's items and priorities as pairs. OnAfterDeserialize
 * rebuilds the dictionaries from those lists and then empties them, so between these calls the
 * dictionaries are the only live data. The static helpers pass a name to VariableStorageManager,
 * which returns the owning storage and the name to use inside it; they then read, add or remove
 * there.
 */
#nullable enable

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [System.Serializable]
    public sealed class YarnArrayStorage : ISerializationCallbackReceiver
    {
        /// <summary>
        /// Live views of the dictionaries; as with any Dictionary, enumerating them while entries
        /// are added or removed throws.
        /// </summary>
        public IEnumerable<KeyValuePair<string, List<global::Yarn.Value>>> AllArrays => YarnArrays;
        public IEnumerable<KeyValuePair<string, PriorityQueue<global::Yarn.Value, float>>> AllPriorityQueues => YarnPriorityQueues;
        
        private Dictionary<string, List<global::Yarn.Value>> YarnArrays = new Dictionary<string, List<global::Yarn.Value>>(); 
        private Dictionary<string, PriorityQueue<global::Yarn.Value, float>> YarnPriorityQueues = new Dictionary<string, PriorityQueue<global::Yarn.Value, float>>(); 
        
        [SerializeField]
        private List<YarnArray> SerializedArrays = new List<YarnArray>();
        [SerializeField]
        private List<YarnPriorityQueue> SerializedPriorityQueues = new List<YarnPriorityQueue>();
        
        [System.Serializable]
        public struct YarnArray
        {
            public string Name;
            public List<global::Yarn.Value> Values;

            public YarnArray(string name, List<global::Yarn.Value> values)
            {
                Name = name;
                Values = values;
            }
        }
        [System.Serializable]
        public struct YarnPriorityQueue
        {
            public string Name;
            public List<YarnPriorityQueueValue> Values;

            public YarnPriorityQueue(string name, PriorityQueue<global::Yarn.Value, float> values)
            {
                Name = name;
                // Queues are saved as element and priority pairs taken from UnorderedItems, so the
                // saved order is not priority order. The rebuilt queue restores ordering from the
                // priorities.
                Values = values.UnorderedItems.Select(YarnPriorityQueueValue.New).ToList();
            }
        }
        [System.Serializable]
        public struct YarnPriorityQueueValue
        {
            public global::Yarn.Value Element;
            public float Priority;

            public static (global::Yarn.Value, float) ToTuple(YarnPriorityQueueValue value) =>
                (value.Element, value.Priority);
            public static YarnPriorityQueueValue New((global::Yarn.Value Element, float Priority) tuple) => 
                new YarnPriorityQueueValue { Element = tuple.Element, Priority = tuple.Priority };
        }
        
        public void Clear()
        {
            YarnArrays.Clear();
            YarnPriorityQueues.Clear();
            SerializedArrays.Clear();
            SerializedPriorityQueues.Clear();
        }
        
        public bool ContainsArray(string variableName) => YarnArrays.ContainsKey(variableName);
        
        public bool ContainsPriorityQueue(string variableName) => YarnPriorityQueues.ContainsKey(variableName);

        /// <summary>
        /// Logs a warning and returns null for an unknown name. The returned list is the stored
        /// instance, so changes to it change the storage.
        /// </summary>
        public List<global::Yarn.Value>? GetArray(string variableName)
        {
            if (!YarnArrays.TryGetValue(variableName, out var outVal))
            {
                Debug.LogWarning("No array " + variableName + " was found.");
            }
            return outVal;
        }

        public PriorityQueue<global::Yarn.Value, float>? GetPriorityQueue(string variableName)
        {
            if (!YarnPriorityQueues.TryGetValue(variableName, out var outVal))
            {
                Debug.LogWarning("No priority queue " + variableName + " was found.");
            }
            return outVal;
        }

        /// <summary>
        /// Unlike GetArray, a missing name logs nothing here.
        /// </summary>
        public bool TryGetArray(string variableName, out List<global::Yarn.Value>? outVal)
        {
            var success = YarnArrays.TryGetValue(variableName, out outVal);
            if (!success)
            {
                outVal = null;
            }
            return success;
        }
        
        public bool TryGetPriorityQueue(string variableName, out PriorityQueue<global::Yarn.Value, float>? outVal)
        {
            var success = YarnPriorityQueues.TryGetValue(variableName, out outVal);
            if (!success)
            {
                outVal = null;
            }
            return success;
        }

        /// <summary>
        /// Stores the given list instance itself and replaces any entry with the same name.
        /// </summary>
        public void SetArray(string variableName, List<global::Yarn.Value> value)
        {
            YarnArrays[variableName] = value;
        }

        public void SetPriorityQueue(string variableName, PriorityQueue<global::Yarn.Value, float> value)
        {
            YarnPriorityQueues[variableName] = value;
        }

        /// <summary>
        /// Removing an unknown name does nothing.
        /// </summary>
        public void RemoveArray(string variableName)
        {
            YarnArrays.Remove(variableName);
        }
        public void RemovePriorityQueue(string variableName)
        {
            YarnPriorityQueues.Remove(variableName);
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are dropped where
        /// UNITY_EDITOR is not defined.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        public void SerializeForInspector() { }

        /// <summary>
        /// Rebuilt from scratch on every call, so the lists never carry stale or duplicate entries;
        /// each YarnArray holds the same list instance as the dictionary.
        /// </summary>
        public void OnBeforeSerialize()
        {
            SerializedArrays.Clear();
            SerializedPriorityQueues.Clear();
            foreach (var pair in YarnArrays)
            {
                SerializedArrays.Add(new YarnArray(pair.Key, pair.Value));
            }
            foreach (var pair in YarnPriorityQueues)
            {
                SerializedPriorityQueues.Add(new YarnPriorityQueue(pair.Key, pair.Value));
            }
        }

        /// <summary>
        /// If two saved entries share a name, the later one wins. Emptying the lists afterwards
        /// leaves the dictionaries as the only copy until the next OnBeforeSerialize.
        /// </summary>
        public void OnAfterDeserialize()
        {
            YarnArrays.Clear();
            YarnPriorityQueues.Clear();
            foreach (var arr in SerializedArrays)
            {
                YarnArrays[arr.Name] = arr.Values;
            }
            foreach (var arr in SerializedPriorityQueues)
            {
                YarnPriorityQueues[arr.Name] = new PriorityQueue<global::Yarn.Value, float>(arr.Values.Select(YarnPriorityQueueValue.ToTuple));
            }
            SerializedArrays.Clear();
            SerializedPriorityQueues.Clear();
        }
        
        /// <summary>
        /// Returns a read-only wrapper over the stored list rather than a copy, so later changes to
        /// the list show through. Returns null when the name resolves to no array.
        /// </summary>
        public static IReadOnlyList<global::Yarn.Value>? GetYarnArrayFromName(string name)
        {
            if (GetYarnArrayFromName(name, out _) is { } arr)
            {
                return new ReadOnlyCollection<global::Yarn.Value>(arr);
            }
            return null;
        }
        /// <summary>
        /// The name is replaced by the resolved name before the lookup. holder is set to the owning
        /// storage even when the result is null.
        /// </summary>
        public static List<global::Yarn.Value>? GetYarnArrayFromName(string name, out YarnArrayStorage holder)
        {
            holder = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);
            holder.TryGetArray(name, out var ret);
            return ret;
        }
        
        public static PriorityQueue<global::Yarn.Value, float>? GetYarnPriorityQueueFromName(string name, out YarnArrayStorage holder)
        {
            holder = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);
            holder.TryGetPriorityQueue(name, out var ret);
            return ret;
        }
        
        /// <summary>
        /// Looks up the resolved name. On a miss, it passes the original name to AddYarnArray,
        /// which resolves it again, sets holder from that call and stores a new empty list.
        /// </summary>
        public static List<global::Yarn.Value> GetOrAddYarnArray(string name, out YarnArrayStorage holder)
        {
            holder = VariableStorageManager.GetYarnArrayStorageFromName(name, out var arrName);
            if (!holder.TryGetArray(arrName, out var arr))
            {
                arr = AddYarnArray(name, out holder);
            }
            return arr!;
        }
        public static PriorityQueue<global::Yarn.Value, float> GetOrAddYarnPriorityQueue(string name, out YarnArrayStorage holder)
        {
            holder = VariableStorageManager.GetYarnArrayStorageFromName(name, out var priorityQueueName);
            if (!holder.TryGetPriorityQueue(priorityQueueName, out var priorityQueue))
            {
                priorityQueue = AddYarnPriorityQueue(name, out holder);
            }
            return priorityQueue!;
        }

        /// <summary>
        /// A null values argument becomes a new empty list. Any existing array under the resolved
        /// name is replaced, not merged.
        /// </summary>
        public static List<global::Yarn.Value> AddYarnArray(string name, out YarnArrayStorage holder, List<global::Yarn.Value>? values = null)
        {
            holder = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);
            values ??= new List<global::Yarn.Value>();
            holder.SetArray(name, values);
            return values;
        }
        public static PriorityQueue<global::Yarn.Value, float> AddYarnPriorityQueue(string name, out YarnArrayStorage holder, PriorityQueue<global::Yarn.Value, float>? values = null)
        {
            holder = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);
            values ??= new PriorityQueue<global::Yarn.Value, float>();
            holder.SetPriorityQueue(name, values);
            return values;
        }
        
        /// <summary>
        /// Removes the entry from whichever storage owns the resolved name.
        /// </summary>
        public static void RemoveYarnArray(string name)
        {
            VariableStorageManager.GetYarnArrayStorageFromName(name, out name)
                .RemoveArray(name);
        }
        public static void RemoveYarnPriorityQueue(string name)
        {
            VariableStorageManager.GetYarnArrayStorageFromName(name, out name)
                .RemovePriorityQueue(name);
        }
    }
}
