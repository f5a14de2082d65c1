/*
 * Turns UI pointer callbacks on this object into "Mouse/..." events dispatched on its GameObject.
 * These events are suppressed while the pointer is over a UI-layer object outside this transform.
 * Enter and move raycast to refresh Blocked. Move also sends a synthetic enter or exit when the
 * blocking state flips, and exit clears Blocked. Down, up, click and drag also check the
 * Player.Select action's state for the current frame. Each explicit interface method forwards to a
 * protected virtual method that subclasses can override.
 */
using System.Linq;
using MileRel.GameSession;
using MileRel.Pelbelia.InputManager;
using UnityEngine;
using UnityEngine.EventSystems;

using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace MileRel.Pelbelia.UEATResources.ReactiveScripts
{
    public class DispatchMouseEventsBlockableByUI : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler,
        IPointerUpHandler,
        IPointerClickHandler,
        IPointerMoveHandler,
        IDragHandler
    {
        /// <summary>
        /// Layer index of "UI", looked up once before the first scene loads. NameToLayer gives -1
        /// for an unknown name, and then no hit matches.
        /// </summary>
        private static int s_uiLayer;
        
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void RuntimeInitializeOnLoad()
        {
            s_uiLayer = LayerMask.NameToLayer("UI");
        }
        
        /// <summary>
        /// When false, IsMouseBlocked returns false after its raycast, so no event is suppressed.
        /// </summary>
        public bool BlockedByUI = true;
        /// <summary>
        /// Result of the latest check, set on enter and move and reset on exit. Down, up, click and
        /// drag read it without raycasting again.
        /// </summary>
        public bool Blocked { get; private set; }
        
        private InputSystemUIInputModule _UIInputModule;
        /// <summary>
        /// Searches the object tagged "GameUI" for the module and caches it. If the object or the
        /// module is missing, it logs an error, returns null and searches again on the next access.
        /// </summary>
        private InputSystemUIInputModule UIInputModule
        {
            get
            {
                if (!_UIInputModule)
                {
                    var UIgameObject = GameObject.FindGameObjectWithTag("GameUI");
                        
                    
                    if (!UIgameObject)
                    {
                        Debug.LogError("YarnGameUI not found.");
                        return _UIInputModule;
                    }
                    _UIInputModule = UIgameObject.GetComponentInChildren<InputSystemUIInputModule>();
                    if (!_UIInputModule)
                    {
                        Debug.LogError("YarnGameUI Input Module component not found.");
                    }
                }
                
                return _UIInputModule;
            }
        }
        
		void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
		{
			OnPointerEnter(eventData);
		}

		protected virtual void OnPointerEnter(PointerEventData eventData)
		{
			Blocked = IsMouseBlocked(eventData);
			if (!Blocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseEnter");
			}
		}

		void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
		{
			OnPointerExit(eventData);
		}

		/// <summary>
		/// Exit is sent only if the pointer was unblocked, so every sent MouseExit follows a sent
		/// MouseEnter. Clearing Blocked lets the next enter start fresh.
		/// </summary>
		protected virtual void OnPointerExit(PointerEventData eventData)
		{
			if (!Blocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseExit");
			}

			Blocked = false;
		}

		void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
		{
			// Ignores presses unless the Select action went down this frame.
			if (!PelbeliaInputActions.Instance.Player.Select.WasPressedThisFrame())
			{
				return;
			}

			OnPointerDown(eventData);
		}

		protected virtual void OnPointerDown(PointerEventData eventData)
		{
			if (!Blocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseDown");
			}
		}

		void IPointerUpHandler.OnPointerUp(PointerEventData eventData)
		{
			if (!PelbeliaInputActions.Instance.Player.Select.WasReleasedThisFrame())
			{
				return;
			}

			OnPointerUp(eventData);
		}

		protected virtual void OnPointerUp(PointerEventData eventData)
		{
			if (!Blocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseUp");
			}
		}

		void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
		{
			// Click, like up, needs Select released this frame.
			if (!PelbeliaInputActions.Instance.Player.Select.WasReleasedThisFrame())
			{
				return;
			}

			OnPointerClick(eventData);
		}

		protected virtual void OnPointerClick(PointerEventData eventData)
		{
			if (!Blocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseUpAsButton");
			}
		}
		
		void IPointerMoveHandler.OnPointerMove(PointerEventData eventData)
		{
			OnPointerMove(eventData);
		}

		protected virtual void OnPointerMove(PointerEventData eventData)
		{
			// Example: the pointer leaves a UI panel onto this object, so Blocked goes from true
			// to false and MouseEnter then MouseOver are sent. Moving back gives MouseExit and no
			// MouseOver.
			var newBlocked = IsMouseBlocked(eventData);
			if (Blocked && !newBlocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseEnter");
			}
			else if (!Blocked & newBlocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseExit");
			}
			Blocked = newBlocked;
			
			if (!Blocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseOver");
			}
		}

		void IDragHandler.OnDrag(PointerEventData eventData)
		{
			// Drag events pass only while Select is held.
			if (!PelbeliaInputActions.Instance.Player.Select.IsPressed())
			{
				return;
			}
			OnDrag(eventData);
		}

		protected virtual void OnDrag(PointerEventData eventData)
		{
			if (!Blocked)
			{
				EventSystem.DispatchEvent(gameObject, "Mouse/MouseDrag");
			}
		}

		public virtual bool IsMouseBlocked(PointerEventData eventData)
		{
			// Calculate <see cref="Blocked"/>.

			var results = new System.Collections.Generic.List<RaycastResult>();
			// Sends true before raycasting and false in finally, so false is sent even if
			// RaycastAll throws.
			EventSystem.DispatchEvent(Game.GameSession, "SetMiniconRaycastTarget", new EventData<bool>(true));
			try
			{
				UnityEngine.EventSystems.EventSystem.current.RaycastAll(eventData, results);
			}
			finally
			{
				EventSystem.DispatchEvent(Game.GameSession, "SetMiniconRaycastTarget", new EventData<bool>(false));
			}
			
			// Hits on this transform or its children never block; only other objects on the UI
			// layer do. For example, a button under this object does not block, while a separate
			// panel on the UI layer does.
			return BlockedByUI && results.Any(r => !r.gameObject.transform.IsChildOf(transform) && r.gameObject.layer == s_uiLayer);
		}
    }
}
