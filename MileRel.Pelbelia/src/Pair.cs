/*
 * Serializable generic struct that holds two values of independent types in the public, writable
 * fields First and Second.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia
{
    [Serializable]
    public struct Pair<T1, T2>
    {
        public T1 First;
        public T2 Second;

        public Pair(T1 first, T2 second)
        {
            this.First = first;
            this.Second = second;
        }
    }
}
