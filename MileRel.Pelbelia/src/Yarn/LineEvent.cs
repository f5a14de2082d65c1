/*
 * Adds to the line's text the identifier of the line it came from, which the constructor sets.
 */
using UnityEngine;
using UnityEngine.Events;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UEATResources;

namespace MileRel.Pelbelia.Yarn
{
	class LineEvent : StringEvent
	{
		public string lineID;
		public LineEvent(string value, string lineID) : base(value)
		{
			this.lineID = lineID;
		}
	}
}
