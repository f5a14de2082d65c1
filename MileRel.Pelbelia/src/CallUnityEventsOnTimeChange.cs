/*
 * Invokes the Unity event matching the world's time of day, both on enable with the current time
 * and on each world time update while enabled.
 */
using UnityEngine;
using UnityEngine.Events;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.GameSession;
using MileRel.Pelbelia.UEATResources;
using MileRel.SingletonScriptableObject;

namespace MileRel.Pelbelia
{
	[ExecuteInEditMode]
	public class CallUnityEventsOnTimeChange : MonoBehaviour
	{
		public UnityEvent OnMorning = new UnityEvent();
		public UnityEvent OnAfternoon = new UnityEvent();
		public UnityEvent OnNight = new UnityEvent();

		/// <summary>
		/// Sets every persistent listener to RuntimeOnly, so although the component runs in edit
		/// mode its events fire only in play mode.
		/// </summary>
		protected void InitializeEvents()
		{
			OnMorning.SetAllPersistantListenerStates(UnityEventCallState.RuntimeOnly);
			OnAfternoon.SetAllPersistantListenerStates(UnityEventCallState.RuntimeOnly);
			OnNight.SetAllPersistantListenerStates(UnityEventCallState.RuntimeOnly);
		}

		protected virtual void Reset() => InitializeEvents();

		private void Start()
		{
			InitializeEvents();
		}

		void OnEnable()
		{
			// Connected on enable and disconnected on disable, so updates are handled only while
			// enabled.
			EventSystem.Connect(Game.GameSession, Events.WorldTimeUpdated, OnWorldTimeUpdated);
			SwitchBasedOnTime(SingletonScriptableObject<WorldManager>.Instance.CurrentTime);
		}

		void OnDisable()
		{
			EventSystem.Disconnect(Game.GameSession, Events.WorldTimeUpdated, OnWorldTimeUpdated);
		}

		private void OnWorldTimeUpdated(EventData obj)
		{
			// Unwraps the time value carried by the event data.
			WorldManager.WorldTime timeOfDay = (WorldManager.WorldTime)(obj as EventData<WorldManager.WorldTime>);
			SwitchBasedOnTime(timeOfDay);
		}

		private void SwitchBasedOnTime(WorldManager.WorldTime newTime)
		{
			switch (newTime)
			{
				case WorldManager.WorldTime.Morning:
					OnMorning.Invoke();
					break;
				case WorldManager.WorldTime.Afternoon:
					OnAfternoon.Invoke();
					break;
				case WorldManager.WorldTime.Night:
					OnNight.Invoke();
					break;
				// Any other time value invokes nothing.
				default:
					break;
			}
		}
	}
}
