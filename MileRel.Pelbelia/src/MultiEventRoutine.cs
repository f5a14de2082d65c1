using System;
using UnityEngine;

namespace MileRel.Pelbelia
{
	/// <summary>
	/// Listens on one target for several events and completes when all have arrived, or after the
	/// first in AnyEvent mode.
	/// </summary>
	public class MultiEventRoutine : EventRoutine
	{
		#region Static
		public static MultiEventRoutine Create(GameObject target, Events[] connectEvents, SendEventInfo[] dispatchEvents, DispatchMode mode = DispatchMode.AllEvents)
		{
			return new MultiEventRoutine(target, connectEvents, dispatchEvents,mode);
		}
		public static MultiEventRoutine Create(GameObject target, Events[] connectEvents, Action func, DispatchMode mode = DispatchMode.AllEvents)
		{
			return new MultiEventRoutine(target, connectEvents, func, mode);
		}
		#endregion
		#region Info Structs
		public enum DispatchMode
		{
			AnyEvent,
			AllEvents
		}
		public struct SendEventInfo
		{
			public GameObject Target;
			public Events EventName;
			public EventData Data;
			/// <summary>
			/// Dispatches the stored event
			/// </summary>
			public void Send()
			{
				var target = Target;
				if (target is null) return;

				EventSystem.DispatchEvent(target, EventName, Data);
			}
			/// <summary>
			/// Create an Event info struct to store info about <paramref name="eventName"/>
			/// and where to send it to on <see cref="Send"/>
			/// </summary>
			public SendEventInfo(GameObject target, Events eventName, EventData data)
			{
				this.Target = target;
				this.EventName = eventName;
				this.Data = data;
			}
		}
		public struct RecievedEventInfo
		{
			public Events EventName;
			public bool EventRecieved;
			public Action<EventData> Callback;
		}
		#endregion
		#region Variables
		public RecievedEventInfo[] RecievedEvents;
		public SendEventInfo[] DispatchEvents;
		public GameObject DispatchTarget;

		private int RecievedCount;
		private DispatchMode Mode = DispatchMode.AllEvents;
		#endregion
		#region Constructors
		/// <summary>
		/// Create a routine that listens for <paramref name="connectEvents"/> and dispatches <paramref name="dispatchEvents"/> on <paramref name="target"/>.
		/// use <paramref name="mode"/> to define wheater all events must be recieved or just one.
		/// </summary>
		public MultiEventRoutine(GameObject target, Events[] connectEvents, SendEventInfo[] dispatchEvents, DispatchMode mode = DispatchMode.AllEvents) : base(target, null, null as Action)
		{
			Mode = mode;
			DispatchEvents = dispatchEvents;
			RecievedEvents = new RecievedEventInfo[connectEvents.Length];
			for (int i = 0; i < connectEvents.Length; i++)
			{
				// Copies the loop variable so each callback captures its own index rather than the
				// final value.
				int index = i;
				var eventName = connectEvents[index];

				RecievedEvents[index].Callback = (data) => { RecieveEvent(index); };
				RecievedEvents[index].EventName = eventName;
				// The callback is stored so the same delegate instance can later be disconnected.
				target.Connect(eventName, RecievedEvents[index].Callback);
			}
		}
		/// <summary>
		/// Create a routine that listens for <paramref name="connectEvents"/> dispatches it and then calls <paramref name="func"/> on <paramref name="target"/>.<br/>
		/// use <paramref name="mode"/> to define wheater all events must be recieved or just one.
		/// </summary>
		public MultiEventRoutine(GameObject target, Events[] connectEvents, Action func, DispatchMode mode = DispatchMode.AllEvents) : base(target, null, func)
		{
			Mode = mode;
			DispatchEvents = new SendEventInfo[0] { };
			RecievedEvents = new RecievedEventInfo[connectEvents.Length];
			for (int i = 0; i < connectEvents.Length; i++)
			{
				int index = i;
				var eventName = connectEvents[index];

				RecievedEvents[index].Callback = (data) => { RecieveEvent(index); };
				RecievedEvents[index].EventName = eventName;
				target.Connect(eventName, RecievedEvents[index].Callback);
			}
		}
		#endregion

		#region Dispatchers
		private void RecieveEvent(int index, bool sendCompletionEvent = true)
		{
			// Duplicate deliveries of an event are ignored, so each event counts at most once.
			if (RecievedEvents[index].EventRecieved) return;

			var info = RecievedEvents[index];
			RecievedEvents[index].EventRecieved = true;
			// Each listener is removed after its first delivery.
			ListenTarget?.Disconnect(info.EventName, info.Callback);

			RecievedCount++;

			// With AllEvents and 3 events, completion fires when the count reaches 3; with
			// AnyEvent it fires on the first.
			if (sendCompletionEvent && ((Mode == DispatchMode.AllEvents && RecievedCount == RecievedEvents.Length) || Mode == DispatchMode.AnyEvent))
			{
				foreach (var sendInfo in DispatchEvents) { sendInfo.Send(); }
				// The routine ends before the callback runs, and that callback receives every slot
				// with its received flag.
				KeepAlive = false;
				OnEventFunc(new EventData<RecievedEventInfo[]>(RecievedEvents));
				return;
			}
		}
		public override void KillRoutine()
		{
			base.KillRoutine();
			// Marks every pending event as received without dispatching, which also disconnects
			// the remaining listeners.
			for (int i = 0; i < RecievedEvents.Length; i++) { RecieveEvent(i, false); }
		}
		#endregion
	}
}
