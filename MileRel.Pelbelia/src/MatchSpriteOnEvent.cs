/*
 * Copies the sprite of SpriteToCopy onto this object's own SpriteRenderer each time the base
 * OnEvent class calls OnEventFunc. It clears the sprite when no source is assigned, and it also
 * runs in edit mode.
 */
using MileRel.Pelbelia;
using MileRel.OnEvent;
using MileRel.Extensions.Component;
using MileRel.SaveableFile;
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia
{
    [ExecuteInEditMode]
    public class MatchSpriteOnEvent : OnEvent.OnEvent
    {
        public SpriteRenderer SpriteToCopy;
        [SerializeField] private SpriteRenderer MyRenderer;

        public override void Awake()
        {
            base.Awake();
            MyRenderer = this.GetOrAddComponent<SpriteRenderer>();
        }

        public override void OnEventFunc(EventData data)
        {
            // Unity's bool test also treats a destroyed renderer as missing, so this clears the
            // sprite instead of reading a dead object.
            if(!SpriteToCopy)
            {
                MyRenderer.sprite = null;
                return;
            }
            MyRenderer.sprite = SpriteToCopy.sprite;
        }
    }
}
