/*
 * Highlights an object while the mouse is over it. Mouse enter and exit events on this object call
 * Select and Deselect, which add or remove outlines, set the minicon highlight, tint the first
 * child sprite, and move linked behind objects onto the PostOutline layer and back. IsMouseOver
 * remembers the hover, so disabling or destroying the object removes the highlight and re-enabling
 * restores it.
 */
using System.Collections.Generic;
using MileRel.Extensions.GameObject;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UEATResources.ReactiveScripts;
using MileRel.Pelbelia.UI;
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class InteractiveObject : MonoBehaviour
    {
        public bool Outline = false;
        public bool AffectChildLayers = true;
        public bool Tint = false;
        public bool AffectBehindObjects = false;
        public List<InteractiveObject> OutlineBehindObjects = new List<InteractiveObject>();
        protected SpriteRenderer TintSprite;
        public int InitialLayer { get; private set; }
        public bool IsMouseOver { get; private set; }
        protected Color OriginalColor;
        private int PostOutlineLayer;

        protected virtual void Awake()
        {
            gameObject.GetOrAddComponent<DispatchMouseEventsBlockableByUI>();

            // Tint uses the first SpriteRenderer found on this object or its children, so Tint
            // needs one to exist.
            TintSprite = GetComponentInChildren<SpriteRenderer>();
            if (TintSprite)
            {
                OriginalColor = TintSprite.color;
            }
            // Deselect returns each linked behind object to the layer it captured here.
            InitialLayer = gameObject.layer;
            PostOutlineLayer = LayerMask.NameToLayer("PostOutline");

            EventSystem.Connect(gameObject, "Mouse/MouseEnter", OnMouseEnterEvent);
            EventSystem.Connect(gameObject, "Mouse/MouseExit", OnMouseExitEvent);
        }

        protected virtual void OnMouseEnterEvent(EventData data)
        {
            // Events arriving while disabled are ignored and leave IsMouseOver unchanged.
            if (!isActiveAndEnabled)
                return;
            IsMouseOver = true;
            Select();
        }

        protected virtual void OnMouseExitEvent(EventData data)
        {
            if (!isActiveAndEnabled)
                return;
            IsMouseOver = false;
            Deselect();
        }

        public virtual void Select()
        {
            if (Outline)
            {
                MouseMinicon.MiniconHighlight = true;
                if(AffectChildLayers)
                {
                    // GetComponentsInChildren returns this object too, and only active objects;
                    // children marked IgnoreOutlineChild or on the Lighting layer are not
                    // outlined.
                    foreach (Transform child in GetComponentsInChildren<Transform>())
                    {
                        if (!child.GetComponent<IgnoreOutlineChild>() && child.gameObject.layer != LayerMask.NameToLayer("Lighting"))
                        {
                            OutlinePostProcess.AddOutlinedObject(child.gameObject);
                        }
                    }
                }
                else
                {
                    OutlinePostProcess.AddOutlinedObject(gameObject);
                }
            }

            if (Tint)
            {
                TintSprite.color = GameGlobals.Instance.InteractiveObjectTintColor;
            }
            // Runs whether or not Outline or Tint is set.
            SetBehindObjectsLayer(PostOutlineLayer);
        }

        private void SetLayer(int layer)
        {
            if (AffectChildLayers)
            {
                // With AffectChildLayers, the layer is set through the SetLayerRecursively
                // extension with the Lighting mask.
                gameObject.SetLayerRecursively(layer, true, LayerMask.GetMask("Lighting"));
            }
            else
            {
                gameObject.layer = layer;
            }
            // Each layer change also passes on to this object's own linked behind objects.
            SetBehindObjectsLayer(layer);
        }
        private void SetBehindObjectsLayer(int layer)
        {
            foreach(InteractiveObject o in OutlineBehindObjects)
            {
                if(o)
                {
                    // The argument only chooses between two targets: PostOutline, or else the
                    // linked object's own InitialLayer. Example: Deselect passes this object's
                    // layer 0, yet a linked object captured at layer 3 returns to 3.
                    o.SetLayer(layer == PostOutlineLayer ? layer : o.InitialLayer);
                }
            }
        }

        public virtual void Deselect()
        {
            // Clears the minicon highlight and removes outlines from every child, without the
            // filters Select uses and whether or not Outline is set.
            MouseMinicon.MiniconHighlight = false;
            if(AffectChildLayers)
            {
                foreach (Transform child in GetComponentsInChildren<Transform>())
                {
                    OutlinePostProcess.RemoveOutlinedObject(child.gameObject);
                }
            }
            else
            {
                OutlinePostProcess.RemoveOutlinedObject(gameObject);
            }
            if (Tint)
            {
                TintSprite.color = OriginalColor;
            }
            SetBehindObjectsLayer(InitialLayer);
        }

        protected virtual void OnEnable()
        {
            // IsMouseOver is not cleared on disable, so an object still under the mouse gets its
            // highlight back when re-enabled.
            if (IsMouseOver)
            {
                Select();
            }
        }

        protected virtual void OnDisable()
        {
            if (IsMouseOver)
            {
                Deselect();
            }
        }

        protected virtual void OnDestroy()
        {
            if (IsMouseOver)
            {
                Deselect();
            }
        }
    }
}
