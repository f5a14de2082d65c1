/*
 * Turns player input into dialogue progression each frame. A NextPage press or a held skip
 * dispatches NextPage, unless the pointer is over a link or the UI is blocking. Scrolling or the
 * page keys move through the dialogue history instead. While browsing history, a NextPage press
 * returns the view to the current page rather than advancing the dialogue.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;

namespace MileRel.Pelbelia.Yarn
{
	public class GameInputManager : MonoBehaviour
	{

		public GameObject LinkEventListenTarget;
		public GameObject DispatchTarget;
		/// <summary>
		/// Progression from input is blocked while this set contains any token, unless skipping is
		/// on.
		/// </summary>
		public ISet<UIMouseBlockerToken> UIMouseBlockers { get; } = new HashSet<UIMouseBlockerToken>();
		public record UIMouseBlockerToken;

		public bool Skipping { get; set; }
		private bool OverUI;
		private bool OverLink;

		private void Awake()
		{
			EventSystem.Connect(LinkEventListenTarget, "LinkEnter", OnLinkEnter);
			EventSystem.Connect(LinkEventListenTarget, "LinkExit", OnLinkExit);
			EventSystem.Connect(GameSession.Game.GameSession, "TriggerNextPage", OnTriggerNextPage);
		}

		private void OnEnable()
		{
			// The per-frame update is listened to only while this component is disabled, where pressing
			// NextPage turns the UI back on.
			EventSystem.Disconnect(GameSession.Game.GameSession, "Update/Update", OnLogicUpdate);
		}

		private void OnDisable()
		{
			EventSystem.Connect(GameSession.Game.GameSession, "Update/Update", OnLogicUpdate);
		}

		private void OnLogicUpdate(EventData obj)
		{
			if (InputManager.PelbeliaInputActions.Instance.Player.NextPage.WasPerformedThisFrame())
			{
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "UIOn");
			}
		}

		private void OnTriggerNextPage(EventData obj)
		{
			NextPage(true);
		}

		private void OnLinkEnter(EventData data)
		{
			OverLink = true;
		}

		private void OnLinkExit(EventData data)
		{
			OverLink = false;
		}

		private void Update()
		{
			bool uiElementSelected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null;
			// OverUI is true while a blocker token is registered or any UI element is selected;
			// skipping always clears it.
			OverUI = ((UIMouseBlockers.Count > 0) || uiElementSelected) && !Skipping;

			// Neither progression nor history scrolling runs during a room load or while the game
			// is paused.
			if (RoomManager.IsRoomBeingLoaded || GameSession.Game.Paused)
			{
				return;
			}
			var input = InputManager.PelbeliaInputActions.Instance.Player;
			if ((!OverLink && !OverUI))
			{
				// Holding skip, or setting Skipping, calls NextPage on every frame while this
				// branch is reached.
				bool skip = Skipping || input.Skip.IsPressed();

				// A NextPage press is ignored while the ToggleUI action is in progress.
				bool continueYarn = (input.NextPage.WasPerformedThisFrame() && !input.ToggleUI.IsInProgress());
				if (continueYarn || skip)
				{
					NextPage();
				}
			}

			var scroll = InputManager.PelbeliaInputActions.Instance.UI.ScrollWheel.ReadValue<Vector2>();
			// Scrolling up or PageUp goes back in the history; scrolling down or PageDown goes
			// forward; upward scrolling is tested first.
			if (scroll.y > 0 || input.PageUp.WasPerformedThisFrame())
			{
				WaybackMachine.Instance.OnPageUp();
			}
			else if (scroll.y < 0 || input.PageDown.WasPerformedThisFrame())
			{
				WaybackMachine.Instance.OnPageDown();
			}
		}

		/// <summary>
		/// When force is true, as it is for TriggerNextPage, the dialogue advances even while the
		/// history view is away from the current page.
		/// </summary>
		public void NextPage(bool force = false)
		{
			if (!WaybackMachine.Instance.IsInHistory || force)
			{
				EventSystem.DispatchEvent(DispatchTarget, "NextPage");
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "NextPage");
			}
			else
			{
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "SetWaybackToCurrentPage");
			}
		}

		/// <summary>
		/// Casts a 2D ray from the main camera through the pointer position; it reports a hit only
		/// when the object hit lacks the DontBlockTextProgression tag.
		/// </summary>
		private bool IsGameObjectHitByMouse()
		{
			Ray ray = Camera.main.ScreenPointToRay(InputManager.PelbeliaInputActions.Instance.UI.Point.ReadValue<Vector2>());
			RaycastHit2D hit = Physics2D.Raycast(ray.origin, ray.direction, Mathf.Infinity);
			if (hit && hit.transform.tag != "DontBlockTextProgression")
			{
				return true;
			}
			return false;
		}

	}
}
