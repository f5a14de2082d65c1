using System;
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Collections.Serializable
{
    /// <summary>
    /// A Dictionary that the engine's serializer keeps, through parallel key and value lists
    /// filled before writing and read back after reading.
    /// </summary>
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
    {
        [SerializeField] private List<TKey> keys = new List<TKey>();
        [SerializeField] private List<TValue> values = new List<TValue>();

        public SerializableDictionary()
        {
        }

        public SerializableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        public void OnBeforeSerialize()
        {
            keys.Clear();
            values.Clear();
            foreach (var pair in this)
            {
                keys.Add(pair.Key);
                values.Add(pair.Value);
            }
        }

        /// <summary>
        /// A later duplicate key replaces the earlier one; keys without a value are dropped.
        /// </summary>
        public void OnAfterDeserialize()
        {
            Clear();
            for (int i = 0; i < keys.Count && i < values.Count; i++)
            {
                this[keys[i]] = values[i];
            }
        }
    }

    /// <summary>
    /// The plain list form of a dictionary, for data that is written whole and turned back into
    /// a Dictionary on load.
    /// </summary>
    [Serializable]
    public class SerializableDictionaryData<TKey, TValue>
    {
        [SerializeField] private List<TKey> keys = new List<TKey>();
        [SerializeField] private List<TValue> values = new List<TValue>();

        public SerializableDictionaryData(Dictionary<TKey, TValue> dictionary)
        {
            foreach (var pair in dictionary)
            {
                keys.Add(pair.Key);
                values.Add(pair.Value);
            }
        }

        public Dictionary<TKey, TValue> ToDictionary()
        {
            var dictionary = new Dictionary<TKey, TValue>(keys.Count);
            for (int i = 0; i < keys.Count && i < values.Count; i++)
            {
                dictionary[keys[i]] = values[i];
            }
            return dictionary;
        }
    }
}
