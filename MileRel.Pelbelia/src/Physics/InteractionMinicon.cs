/*
 * Changes the cursor icon while the pointer is over this object by dispatching SetMinicon events
 * to the game session with one of two sprites. On enter it shows the mouse-down sprite if Select
 * is already held, and the enter sprite otherwise. A press switches to the down sprite, a release
 * returns to the enter sprite only while the pointer is still inside, and leaving sends null. When
 * SetOffsetFromPivot is set, each change also passes the same sprite to MouseMinicon.SetPivot. The
 * raycast-target flag is copied on enter and set back to true on exit.
 */
using MileRel.Extensions;
using MileRel.Collections;
using MileRel.Pelbelia.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MileRel.GameSession;
using MileRel.Pelbelia.SceneManagement.Middlewares;
using MileRel.Pelbelia.InputManager;

namespace MileRel.Pelbelia.Physics
{
    public class InteractionMinicon : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        public bool SetOffsetFromPivot = true;
        public bool MiniconIsRaycastTarget = true;
        public Sprite MouseEnterSprite;
        public Sprite MouseDownSprite;
        /// <summary>
        /// Set on enter and cleared on exit, so a release after the pointer has left does not bring
        /// back the enter sprite.
        /// </summary>
        private bool MouseInside;

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            MouseInside = true;
            Pelbelia.UI.MouseMinicon.MiniconIsRaycastTarget = MiniconIsRaycastTarget;
            if (PelbeliaInputActions.Instance.Player.Select.IsPressed())
            {
                Game.GameSession.DispatchEvent("SetMinicon"
                    , new EventData<Sprite>(MouseDownSprite));
                if (SetOffsetFromPivot)
                    Pelbelia.UI.MouseMinicon.SetPivot(MouseDownSprite);
            }
            else
            {
                Game.GameSession.DispatchEvent("SetMinicon"
                    , new EventData<Sprite>(MouseEnterSprite));
                if (SetOffsetFromPivot)
                    Pelbelia.UI.MouseMinicon.SetPivot(MouseEnterSprite);
            }
        }

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            // Pointer-down events with no Select press in the same frame leave the icon unchanged.
            if (PelbeliaInputActions.Instance.Player.Select.WasPressedThisFrame())
            {
                Game.GameSession.DispatchEvent("SetMinicon"
                    , new EventData<Sprite>(MouseDownSprite));
                if (SetOffsetFromPivot)
                    Pelbelia.UI.MouseMinicon.SetPivot(MouseDownSprite);
            }
        }

        void IPointerUpHandler.OnPointerUp(PointerEventData eventData)
        {
            if (PelbeliaInputActions.Instance.Player.Select.WasReleasedThisFrame())
            {
                if (!MouseInside)
                    return;
                Game.GameSession.DispatchEvent("SetMinicon"
                    , new EventData<Sprite>(MouseEnterSprite));
                if (SetOffsetFromPivot)
                    Pelbelia.UI.MouseMinicon.SetPivot(MouseEnterSprite);
            }
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            // Exit resets the shared MouseMinicon state every time, including the pivot even when
            // SetOffsetFromPivot is off.
            Pelbelia.UI.MouseMinicon.MiniconIsRaycastTarget = true;
            MouseInside = false;
            Pelbelia.UI.MouseMinicon.SetPivot(null);
            Game.GameSession.DispatchEvent("SetMinicon"
                , new EventData<Sprite>(null));
        }
    }
}
