/*
 * When its event fires, compares the Yarn variable named VariableName with Value using Comparison,
 * and dispatches EventOnTrue or EventOnFalse on its own GameObject.
 */
using UnityEngine;
using MileRel.OnEvent;

namespace MileRel.Pelbelia.Yarn
{
	using Value = global::Yarn.Value;
	public class DispatchYarnConditionalEventOnEvent : OnEvent.OnEvent
	{
		public Value Value = new Value(true);

		public YarnComparison.ComparisonType Comparison = YarnComparison.ComparisonType.EqualTo;

		public string VariableName;
		public bool UseDefaultIfNotFound = true;

		public Events EventOnTrue = (Events)"ConditionTrue";
		public Events EventOnFalse = (Events)"ConditionFalse";

		public override void OnEventFunc(EventData data)
		{
			YarnComparison comparison = new YarnComparison(Value, Comparison, VariableName);
			// A missing variable is compared as a default value of Value's type when
			// UseDefaultIfNotFound is set; otherwise the result counts as false.
			if (comparison.Evaluate(UseDefaultIfNotFound))
			{
				EventSystem.DispatchEvent(gameObject, (string)EventOnTrue);
			}
			else
			{
				EventSystem.DispatchEvent(gameObject, (string)EventOnFalse);
			}
		}

	}

}
