using UnityEngine;

namespace MileRel.SingletonScriptableObject
{
    /// <summary>
    /// The type every singleton asset shares, so the runtime can find them all in the catalogue at once.
    /// </summary>
    public abstract class SingletonScriptableObject : ScriptableObject
    {
        internal abstract void SetAsInstance();
    }

    /// <summary>
    /// A ScriptableObject asset of which one is loaded at run time and reached through <see cref="Instance"/>.
    /// </summary>
    public class SingletonScriptableObject<T> : SingletonScriptableObject where T : SingletonScriptableObject<T>
    {
        /// <summary>
        /// The loaded asset; null until the runtime has set it.
        /// </summary>
        public static T Instance { get; private set; }

        protected virtual void OnEnable() { }

        protected virtual void OnDisable() { }

        protected virtual void OnValidate() { }

        /// <summary>
        /// Called once this asset is <see cref="Instance"/>; the runtime sets instances only after the game
        /// session object exists.
        /// </summary>
        protected virtual void OnSetAsInstance() { }

        internal override void SetAsInstance()
        {
            Instance = (T)this;
            OnSetAsInstance();
        }
    }
}
