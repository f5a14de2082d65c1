using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.ScriptableObjects;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using MileRel.Extensions.GameObject;
using MileRel.GameSession;

namespace MileRel.Pelbelia.UI
{
	/// <summary>
	/// Inventory slot that turns pointer events into named events ("Selected", "Deselected",
	/// "ItemTriggered", "ItemUsed", "Destroyed") dispatched on its own GameObject for the owning
	/// list to handle.
	/// </summary>
	public class InventoryObjectUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
	{
		/// <summary>
		/// Set on every accepted click, before any event is dispatched, so handlers can read which
		/// slot was clicked.
		/// </summary>
		public static InventoryObjectUI LastInventoryObject;

        /// <summary>
        /// Packs the device id into the high bits and the touch id into the low bits, so two
        /// fingers on one touchscreen get different ids. Mouse and other devices use the plain
        /// device id.
        /// </summary>
        private static int GetPointerId(InputControl control)
        {
            var touchControl = control.parent as TouchControl;
            if (touchControl != null)
                return (control.device.deviceId << 24) + touchControl.touchId.value;

            var touchscreen = control.parent as Touchscreen;
            if (touchscreen != null)
                return (control.device.deviceId << 24) + touchscreen.primaryTouch.touchId.value;

            return control.device.deviceId;
        }

        /// <summary>
        /// Kept so OnDisable removes the same handler OnEnable added.
        /// </summary>
        private InputAction useInventoryObjectAction;
        public InventoryObjectInfo ItemInfo { get; private set; }
        public Image UIImage;
        public GameObject StackCounter;
        public Outline ObjectOutline;
        public Button ObjectButton { get; private set; }
        public TMP_Text StackCount { get; private set; }

		void Awake()
		{
			StackCount = StackCounter.GetComponentInChildren<TMP_Text>();
			ObjectButton = GetComponent<Button>();
		}

        void OnEnable()
        {
            useInventoryObjectAction = PelbeliaInputActions.Instance.UI.UseInventoryObject;
            useInventoryObjectAction.performed += OnUseInventoryObjectActionPerformed;
        }

        void OnDisable()
        {
            useInventoryObjectAction.performed -= OnUseInventoryObjectActionPerformed;
            useInventoryObjectAction = null;
        }

        /// <summary>
        /// Redraws the count and destroys this slot once the stack reaches zero or below.
        /// </summary>
        public void UpdateItemCount()
		{
			UpdateItemCount(ItemInfo.StackCount);
		}

		void UpdateItemCount(int count)
		{
			StackCount.text = count.ToString();
			if (count <= 0)
			{
				// Destroying the slot raises "Destroyed" from OnDestroy, which removes the
				// matching child from the owning list.
				gameObject.Destroy();
			}
		}

		/// <summary>
		/// Subscribes to stack changes before loading, so a count change during the load still
		/// updates the label.
		/// </summary>
		public void SetItem(InventoryObjectInfo item)
		{
			ItemInfo = item;
			// Removed again in OnDestroy. Calling SetItem twice on one slot adds a second
			// subscription.
			ItemInfo.OnUpdateStackCount += UpdateItemCount;
			ItemInfo.Load(SetItem);
		}

		private void SetItem(InventoryObject obj)
		{
			if (UIImage)
				UIImage.sprite = obj.ItemSprite;
			StackCounter.SetActive(obj.Stackable);
			UpdateItemCount();
		}

		public void UpdateBuyableObject(InventoryObjectInfo info, InventoryObject obj)
		{
			if (!ObjectButton)
				return;
			// Needs both enough bits and a buyable item. Buying with an equal balance is allowed.
			ObjectButton.interactable = WorldManager.Instance.Bits >= obj.BuyPrice && obj.Buyable;
		}

		public void UpdateSellableObject(InventoryObjectInfo info, InventoryObject obj)
		{
			if (!ObjectButton)
				return;
			ObjectButton.interactable = obj.Sellable;
		}

		private void Dispatch(string eventName)
		{
			EventSystem.DispatchEvent(gameObject, eventName, new EventData<InventoryObjectUI>(this));
		}

		void OnDestroy()
		{
			// Dispatched before unsubscribing, so the listener sees a slot whose ItemInfo is still
			// set.
			Dispatch("Destroyed");
			if (ItemInfo != null)
				ItemInfo.OnUpdateStackCount -= UpdateItemCount;
		}

        public void OnPointerEnter(PointerEventData eventData)
        {
            Dispatch("Selected");
            UpdateOutline();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                if (eventData is ExtendedPointerEventData extendedEventData)
                {
                    // We use a hash set of pointer Ids instead of prefs because UI pointer actions are usually ambiguous, they can
                    // be anywhere on screen resulting in many checks per frame and a lot of garbage memory.
                    leftButtonDownPointers.Remove(GetPointerId(extendedEventData.control));
                }
            }

            Dispatch("Deselected");
            UpdateOutline();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                if (eventData is ExtendedPointerEventData extendedEventData)
                {
                    // We use a hash set of pointer Ids instead of prefs because UI pointer actions are usually ambiguous, they can
                    // be anywhere on screen resulting in many checks per frame and a lot of garbage memory.
                    leftButtonDownPointers.Add(GetPointerId(extendedEventData.control));
                }
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                if (eventData is ExtendedPointerEventData extendedEventData)
                {
                    // We use a hash set of pointer Ids instead of prefs because UI pointer actions are usually ambiguous, they can
                    // be anywhere on screen resulting in many checks per frame and a lot of garbage memory.
                    leftButtonDownPointers.Remove(GetPointerId(extendedEventData.control));
                }
            }
        }

        void Update()
        {
            UpdateOutline();
        }

        void UpdateOutline()
        {
            if (ObjectOutline)
            {
                // Outline follows the real pointer position every frame rather than enter/exit
                // events, so it stays right when the slot moves or events are missed.
                ObjectOutline.enabled = RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, PelbeliaInputActions.Instance.UI.Point.ReadValue<Vector2>(), GameGlobals.Instance.UICanvas.worldCamera);
            }
        }

		private void DispatchItemTriggered()
		{
			Dispatch("ItemTriggered");
		}

		private void DispatchItemUsed()
		{
			Dispatch("ItemUsed");
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			// Disabled slots, such as unsellable items while a shop is open, ignore all clicks.
			if (!ObjectButton.interactable)
			{
				return;
			}

			LastInventoryObject = this;

			if (eventData.button == PointerEventData.InputButton.Right)
			{
                DispatchItemUsed();
            }
			else if (eventData.button == PointerEventData.InputButton.Left)
			{
                ExtendedPointerEventData extendedEventData = eventData as ExtendedPointerEventData;
				// A left click whose press was already handled by the use action is swallowed once
				// here, so one press never both uses and triggers. Clicks without pointer ids
				// always trigger.
				if (extendedEventData == null || !leftButtonConsumedPointers.Remove(GetPointerId(extendedEventData.control)))
                    DispatchItemTriggered();
            }

            // If the item triggers to be removed in an event this frame the jumbotron will not deselect on a click outside it because
            // it is no longer detected.  Update color after one frame to compensate.
            gameObject.CallFunctionOnLateUpdate(UpdateOutline);
        }

        /// <summary>
        /// Uses the item only when this slot saw the same pointer go down over it. The id is moved
        /// to the consumed set so the click that follows is ignored.
        /// </summary>
        void OnUseInventoryObjectActionPerformed(InputAction.CallbackContext context)
        {
            var pointerId = GetPointerId(context.control);

            if (leftButtonDownPointers.Remove(pointerId))
            {
                leftButtonConsumedPointers.Add(pointerId);
                DispatchItemUsed();
            }
        }

        /// <summary>
        /// Pointer ids with the left button held over this slot. Removed on up, on exit, or when
        /// the use action consumes them.
        /// </summary>
        readonly HashSet<int> leftButtonDownPointers = new HashSet<int>();
        /// <summary>
        /// Pointer ids whose press became a use. Each entry is cleared by the next left click on
        /// this slot.
        /// </summary>
        readonly HashSet<int> leftButtonConsumedPointers = new HashSet<int>();
    }
}
