/*
 * Funnels several events into one: it listens for every event in the list on one object and, once
 * all have arrived (the base routine's default mode), sends a single event with optional data to
 * another object.
 */
using UnityEngine;
using static MileRel.Pelbelia.MultiEventRoutine;

namespace MileRel.Pelbelia
{
	public class FunnelEventRoutine:MultiEventRoutine
	{
		public static FunnelEventRoutine Create(GameObject listenTarget, Events[] listenEvents, GameObject dispatchTarget, Events dispatchEvents, EventData dispatchEventData = null)
		{
			return new FunnelEventRoutine(listenTarget, listenEvents, dispatchTarget, dispatchEvents,dispatchEventData);
		}
		public FunnelEventRoutine(GameObject listenTarget, Events[] listenEvents, GameObject dispatchTarget, Events dispatchEvents, EventData dispatchEventData = null):base(listenTarget, listenEvents, new SendEventInfo[] { new SendEventInfo(dispatchTarget, dispatchEvents, dispatchEventData) })
		{
		}
	}
}
