/*
 * On each event, sets the Animator float InstantCompleteSpeed to float.MaxValue, then an action
 * sequence waits half the current frame's delta time and sets it back to 1. Needs an Animator on
 * the same object, fetched once in Awake.
 */
using UnityEngine;
using static ActionSystem.Action;
using MileRel.OnEvent;

namespace MileRel.Pelbelia
{
    public class InstantCompleteAnimatorOnEvent : MileRel.OnEvent.OnEvent
    {
        private Animator Anim;

        public override void Awake()
        {
            base.Awake();
            Anim = GetComponent<Animator>();
        }

        public override void OnEventFunc(EventData data)
        {
            Anim.SetFloat("InstantCompleteSpeed", float.MaxValue);
            var seq = Sequence(gameObject.GetActions());
            Delay(seq, Time.deltaTime / 2);
            Call<string, float>(seq, Anim.SetFloat, "InstantCompleteSpeed", 1f);
        }
    }
}
