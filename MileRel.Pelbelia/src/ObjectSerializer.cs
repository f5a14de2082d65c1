/*
 * Carries a list of Unity objects through Unity serialization by storing each one as its object
 * name paired with a JSON string. Before serialization every object in ObjectList is written into
 * ObjectData. After deserialization each stored entry is matched back to a live object, the JSON
 * is overwritten onto it, and ObjectData is emptied. ObjectList is not serialized, so it must be
 * filled before deserialization runs. Subclasses change the matching and the JSON shape by
 * overriding the virtual methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia
{
    [Serializable]
    public class ObjectSerializer<T> : ISerializationCallbackReceiver where T : UnityEngine.Object
    {
        [SerializeField] protected FileVersion Version;

        [NonSerialized] public List<T> ObjectList = new List<T>();

        [SerializeField] public List<NameObjectPair> ObjectData = new List<NameObjectPair>();

        public virtual void OnAfterDeserialize()
        {
            // Entries with no matching live object are skipped, so their data is dropped when the
            // list is cleared below.
            foreach (var data in ObjectData)
            {
                var obj = GetObjectForData(data);
                if (obj)
                {
                    DeserializeObject(data.ObjectData, obj);
                }
            }

            // Clearing keeps the JSON strings from lingering in memory once they have been applied
            // to the objects.
            ObjectData.Clear();
        }

        public virtual T GetObjectForData(NameObjectPair dataPair)
        {
            foreach (var obj in ObjectList)
            {
                // Matching is by object name and the first match wins, so two objects with the
                // same name receive the same data.
                if (obj.name == dataPair.Name)
                {
                    return obj;
                }
            }
            return null;
        }

        public virtual void OnBeforeSerialize()
        {
            // The list is rebuilt from scratch on each call, so an object removed from ObjectList
            // leaves no stale entry behind.
            ObjectData.Clear();
            foreach (var obj in ObjectList)
            {
                ObjectData.Add(new NameObjectPair
                {
                    Name = obj.name,
                    ObjectData = SerializeObject(obj)
                });
            }
        }

        public virtual string SerializeObject(T obj)
        {
            return JsonUtility.ToJson(obj, false);
        }

        public virtual void DeserializeObject(string data, T objToOverwrite)
        {
            JsonUtility.FromJsonOverwrite(data, objToOverwrite);
        }
        public virtual T DeserializeObjectCopy(string data)
        {
            return JsonUtility.FromJson<T>(data);
        }
    }

    [Serializable]
    public struct NameObjectPair
    {
        public string Name;
        public string ObjectData;

        public NameObjectPair(string name, string data)
        {
            Name = name;
            ObjectData = data;
        }
    }
}
