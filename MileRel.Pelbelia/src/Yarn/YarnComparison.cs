/*
 * A serializable condition that compares a fixed Value with the current value of a named Yarn
 * variable.
 */
using System;
using UnityEngine;

namespace MileRel.Pelbelia.Yarn
{
	using Value = global::Yarn.Value;

	[Serializable]
	public struct YarnComparison
	{
		public Value Value;
		public ComparisonType Comparison;
		public string VariableName;

		public YarnComparison(Value val, ComparisonType comp, string variableName)
		{
			Value = val;
			Comparison = comp;
			VariableName = variableName;
		}

		/// <summary>
		/// Value is always the left operand, so LessThan with Value 3 and a variable holding 5
		/// returns true. A missing variable logs warnings and is then either replaced by a fresh
		/// value of Value's type or makes the result false.
		/// </summary>
		public bool Evaluate(bool useDefaultIfNotFound = true)
		{
			if (!VariableStorage.TryGetVariable(VariableName, out Value variable))
			{
				Debug.LogWarning("Comparing to non-existant variable: " + VariableName);
				Debug.LogWarning("Available variables:\n" + VariableStorageManager.VariableNamesString);
				if (useDefaultIfNotFound)
				{
					variable = new Value();
					variable.type = Value.type;
				}
				else
				{
					return false;
				}
			}

			switch (Comparison)
			{
				case ComparisonType.LessThan:
					return Value < variable;
				case ComparisonType.LessThanOrEqualTo:
					return Value <= variable;
				case ComparisonType.EqualTo:
					return Value.Equals(variable);
				case ComparisonType.NotEqualTo:
					return !Value.Equals(variable);
				case ComparisonType.GreaterThanOrEqualTo:
					return Value >= variable;
				case ComparisonType.GreaterThan:
					return Value > variable;
				// Any number outside the defined comparison types evaluates to false.
				default:
					return false;
			}
		}

		[Serializable]
		public enum ComparisonType
		{
			LessThan = 0,
			LessThanOrEqualTo = 1,
			EqualTo = 2,
			NotEqualTo = 3,
			GreaterThanOrEqualTo = 4,
			GreaterThan = 5,
		}
	}
}
