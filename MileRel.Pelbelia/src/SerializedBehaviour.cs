using System;
using System.Collections.Generic;
using MileRel.GameSession;
using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// A component saved as JSON with a key naming its object. The enabled instances of each T are
    /// saved together and matched back to their saved data on load.
    /// </summary>
    public abstract class SerializedBehaviour<T> : MonoBehaviour
        where T : SerializedBehaviour<T>
    {
        private static readonly List<T> s_instances = new List<T>();

        public static List<SerializationPair> GetSerializedObjects()
        {
            var list = new List<SerializationPair>(s_instances.Count);
            foreach (var instance in s_instances)
            {
                list.Add(instance.Serialize());
            }
            return list;
        }

        /// <summary>
        /// Each instance takes the first entry that belongs to it; instances with none keep their
        /// state.
        /// </summary>
        public static void DeserializeObjects(List<SerializationPair> data)
        {
            if (data == null)
            {
                return;
            }
            foreach (var instance in new List<T>(s_instances))
            {
                int index = data.FindIndex(instance.BelongsToData);
                if (index >= 0)
                {
                    instance.Deserialize(data[index]);
                }
            }
        }

        // The event system drops the handler once this component is destroyed.
        protected virtual void Awake()
        {
            EventSystem.Connect(Game.GameSession, "ResetState", OnResetState);
        }

        protected virtual void OnEnable()
        {
            s_instances.Add((T)this);
        }

        protected virtual void OnDisable()
        {
            s_instances.Remove((T)this);
        }

        protected virtual void OnResetState(EventData data)
        {
        }

        public virtual SerializationPair Serialize()
        {
            return new SerializationPair(gameObject.name, JsonUtility.ToJson(this));
        }

        public virtual void Deserialize(SerializationPair data)
        {
            JsonUtility.FromJsonOverwrite(data.Value, this);
        }

        public virtual bool BelongsToData(SerializationPair data)
        {
            return data.Key == gameObject.name;
        }
    }

    /// <summary>
    /// One saved component: the name of its object and its JSON.
    /// </summary>
    [Serializable]
    public struct SerializationPair
    {
        public string Key;
        public string Value;

        public SerializationPair(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
