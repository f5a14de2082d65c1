/*
 * Remembers the last animator trigger set on this object so it can be replayed when saved state is
 * restored. Triggers come in through SetTrigger or through the SetTrigger animation event on this
 * game object, which is listened to only while enabled. Deserialize replays the stored trigger
 * when SaveLastTrigger is on, and BelongsToData also requires the saved NodeName to match.
 */
using MileRel.GameSession;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Yarn;
using System;
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class SaveAnimationTrigger : SerializedBehaviour<SaveAnimationTrigger>, ICharacterNodeChild
    {
        /// <summary>
        /// For avoiding unnecessary serialization.
        /// </summary>
        [Serializable]
        private struct WithNodeName
        {
            /// <summary>
            /// Holds only NodeName so BelongsToData can read that one value from the saved JSON
            /// without filling a full instance.
            /// </summary>
            public string NodeName;
        }

        string ICharacterNodeChild.NodeName { set => NodeName = value; }

        [SerializeField] private string NodeName;

        public bool SaveLastTrigger = true;

        [SerializeField] private string LastTrigger;

        private Animator Anim;

        protected override void Awake()
        {
            base.Awake();
            Anim = GetComponent<Animator>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            EventSystem.Connect(gameObject, EventsUtils.AnimationEvents.SetTrigger, OnSetTrigger);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EventSystem.Disconnect(gameObject, EventsUtils.AnimationEvents.SetTrigger, OnSetTrigger);
        }

        public override void Deserialize(SerializationPair data)
        {
            base.Deserialize(data);
            if (SaveLastTrigger && !string.IsNullOrEmpty(LastTrigger))
            {
                SetTrigger(LastTrigger);
            }
        }

        public override bool BelongsToData(SerializationPair data)
        {
            WithNodeName other = JsonUtility.FromJson<WithNodeName>(data.Value);
            return base.BelongsToData(data) &&
                other.NodeName == NodeName;
        }

        private void OnSetTrigger(EventData obj)
        {
            // Records the trigger name only; the Animator is not triggered here.
            LastTrigger = (obj as StringEvent);
        }

        public void ClearLastTrigger()
        {
            LastTrigger = null;
        }

        public void SetTrigger(string trigger)
        {
            // Without an Animator the trigger is still stored, so it can be replayed later.
            if (Anim)
                Anim.SetTrigger(trigger);
            LastTrigger = trigger;
        }
    }
}
