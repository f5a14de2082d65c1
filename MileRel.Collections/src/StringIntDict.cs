using System;
using System.Collections.Generic;
using MileRel.Collections.Serializable;

namespace MileRel.Collections
{
    /// <summary>
    /// A string to int map in a form the engine's serializer writes, as a non-generic field type.
    /// </summary>
    [Serializable]
    public class StringIntDict : SerializableDictionaryData<string, int>
    {
        public StringIntDict(Dictionary<string, int> dictionary) : base(dictionary)
        {
        }
    }
}
