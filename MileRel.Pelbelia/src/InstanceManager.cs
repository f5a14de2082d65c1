/*
 * Keeps a static list of the enabled instances of a component type, separate for each T: OnEnable
 * adds an instance and OnDisable removes it. Overrides of these two methods must call base to keep
 * the list correct.
 */
using System.Collections.Generic;
using UnityEngine;
using MileRel.GameSession;

namespace MileRel.Pelbelia
{
    public abstract class InstanceManager<T> : MonoBehaviour
        where T : InstanceManager<T>
    {
        private static List<T> s_instances = new List<T>();
        public static IReadOnlyCollection<T> Instances => s_instances.AsReadOnly();

        protected virtual void Awake()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnEnable()
        {
            s_instances.Add((T)this);
        }

        protected virtual void OnDisable()
        {
            s_instances.Remove((T)this);
        }
    }
}
