/*
 * When its event fires, stores a new Value built from Value under VariableName in Yarn variable
 * storage and passes SerializeVariable along.
 */
using UnityEngine;
using MileRel.OnEvent;

namespace MileRel.Pelbelia.Yarn
{
	public class SetYarnVariableOnEvent : OnEvent.OnEvent
	{
		public string VariableName;
		public global::Yarn.Value Value;
		public bool SerializeVariable = true;

		public override void OnEventFunc(EventData data)
		{
			VariableStorage.SetVariable(VariableName, new global::Yarn.Value(Value), SerializeVariable);
		}
	}
}
