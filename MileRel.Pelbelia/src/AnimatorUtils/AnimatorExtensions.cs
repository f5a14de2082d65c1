/*
 * Reads and writes animator parameters through a serializable value type that records a
 * parameter's kind, name and value, and a range type that describes how to roll a random value for
 * one parameter. SetParameter switches on the stored kind and calls the matching Animator setter.
 * The range overload first turns the range into a concrete value with ToRandomParameterValue, then
 * applies that value. GetParameter works the other way, copying a parameter's current value into
 * the value type.
 */
using MileRel.Extensions.IList;
using System;
using UnityEngine;

namespace MileRel.Pelbelia.AnimatorUtils
{
    public static class AnimatorExtensions
    {
        /// <summary>
        /// Reads the current value through the Animator getter for the given type and wraps it with
        /// the matching constructor. Triggers, and any other type, yield a trigger-typed wrapper
        /// that holds only the name.
        /// </summary>
        public static SerializedAnimatorControllerParameter GetParameter(this Animator animator, AnimatorControllerParameterType type, string name)
        {
            switch (type)
            {
                case AnimatorControllerParameterType.Float:
                    float floatValue = animator.GetFloat(name);
                    return new SerializedAnimatorControllerParameter(name, floatValue);

                case AnimatorControllerParameterType.Int:
                    int intValue = animator.GetInteger(name);
                    return new SerializedAnimatorControllerParameter(name, intValue);

                case AnimatorControllerParameterType.Bool:
                    bool boolValue = animator.GetBool(name);
                    return new SerializedAnimatorControllerParameter(name, boolValue);

                case AnimatorControllerParameterType.Trigger: // was trigger, so now is false
                default:
                    return new SerializedAnimatorControllerParameter(name);
            }
        }

        /// <summary>
        /// Only the value field that matches ParameterType is read, so a Float wrapper applies
        /// FloatValue and ignores IntValue and BoolValue.
        /// </summary>
        public static void SetParameter(this Animator animator, SerializedAnimatorControllerParameter parameter)
        {
            switch (parameter.ParameterType)
            {
                case AnimatorControllerParameterType.Float:
                    animator.SetFloat(parameter.Name, parameter.FloatValue);
                    break;
                case AnimatorControllerParameterType.Int:
                    animator.SetInteger(parameter.Name, parameter.IntValue);
                    break;
                case AnimatorControllerParameterType.Bool:
                    animator.SetBool(parameter.Name, parameter.BoolValue);
                    break;
                case AnimatorControllerParameterType.Trigger:
                    animator.SetTrigger(parameter.Name);
                    break;
                default:
                    // Any ParameterType other than the four handled kinds ends up here and throws,
                    // rather than silently doing nothing.
                    throw new ArgumentOutOfRangeException(nameof(parameter), parameter.ParameterType, "Invalid parameter type.");
            }
        }

        /// <summary>
        /// Returns the rolled value so the caller can see what was applied. Each call rolls again,
        /// so two calls on the same range can set different values.
        /// </summary>
        public static SerializedAnimatorControllerParameter SetParameter(this Animator animator, SerializedAnimatorControllerParameterRange parameter)
        {
            SerializedAnimatorControllerParameter randomParam = parameter.ToRandomParameterValue();
            animator.SetParameter(randomParam);
            return randomParam;
        }
    }

    /// <summary>
    /// A serializable wrapper for Unity's Animator Controller parameters.
    /// </summary>
    [Serializable]
    public struct SerializedAnimatorControllerParameter
    {
        #region Parameter
        /// <summary>
        /// The field: target puts SerializeField on the auto-property's backing field, so Unity
        /// saves the value and shows it.
        /// </summary>
        [field: SerializeField]
        public AnimatorControllerParameterType ParameterType { get; set; }

        [field: SerializeField]
        public string Name { get; set; }

        public bool IsTrigger => ParameterType == AnimatorControllerParameterType.Trigger;
        public bool IsFloat => ParameterType == AnimatorControllerParameterType.Float;
        public bool IsInt => ParameterType == AnimatorControllerParameterType.Int;
        public bool IsBool => ParameterType == AnimatorControllerParameterType.Bool;
        #endregion

        #region Value
        /// <summary>
        /// All three value slots always exist; each constructor sets the slot that matches the type
        /// and zeroes the other two.
        /// </summary>
        [field: SerializeField]
        public float FloatValue { get; set; }
        [field: SerializeField]
        public int IntValue { get; set; }
        [field: SerializeField]
        public bool BoolValue { get; set; }
        #endregion

        /// <summary>
        /// A wrapper built from a name alone is a trigger, since a trigger carries no value.
        /// </summary>
        public SerializedAnimatorControllerParameter(string name)
        {
            ParameterType = AnimatorControllerParameterType.Trigger;
            Name = name;
            FloatValue = 0.0f;
            IntValue = 0;
            BoolValue = false;
        }
        public SerializedAnimatorControllerParameter(string name, float value)
        {
            ParameterType = AnimatorControllerParameterType.Float;
            Name = name;
            FloatValue = value;
            IntValue = 0;
            BoolValue = false;
        }
        public SerializedAnimatorControllerParameter(string name, int value)
        {
            ParameterType = AnimatorControllerParameterType.Int;
            Name = name;
            FloatValue = 0.0f;
            IntValue = value;
            BoolValue = false;
        }
        public SerializedAnimatorControllerParameter(string name, bool value)
        {
            ParameterType = AnimatorControllerParameterType.Bool;
            Name = name;
            FloatValue = 0.0f;
            IntValue = 0;
            BoolValue = value;
        }
    }

    /// <summary>
    /// Describes how to pick a random value for one parameter: a min/max range or a fixed set for
    /// ints and floats, a coin flip for bools, and a list of names for triggers. The backing fields
    /// are serialized explicitly so the properties can expose readonly getters.
    /// </summary>
    [Serializable]
    public struct SerializedAnimatorControllerParameterRange
    {
        #region Parameter
        [SerializeField]
        private AnimatorControllerParameterType _type;
        public AnimatorControllerParameterType ParameterType { readonly get => _type; set => _type = value; }

        [SerializeField]
        private string _name;
        public string Name { readonly get => _name; set => _name = value; }


        // Ranges are for ints and floats, Sets are for bools and triggers
        // And now Int and Float sets!
        [SerializeField, HideInInspector]
        private RangeType _rangeType;
        /// <summary>
        /// Bools and triggers always report Set, whatever _rangeType holds, so only ints and floats
        /// use the stored choice.
        /// </summary>
        public RangeType ParameterRangeType
        {
            get { return (IsTrigger || IsBool) ? RangeType.Set : _rangeType; }
            set { _rangeType = value; }
        }
        public bool IsSet => ParameterRangeType == RangeType.Set;
        public bool IsContinuous => ParameterRangeType == RangeType.Continous;

        public bool IsTrigger => ParameterType == AnimatorControllerParameterType.Trigger;
        public bool IsFloat => ParameterType == AnimatorControllerParameterType.Float;
        public bool IsInt => ParameterType == AnimatorControllerParameterType.Int;
        public bool IsBool => ParameterType == AnimatorControllerParameterType.Bool;

        private bool IsFloatRange => IsFloat && IsContinuous;
        private bool IsFloatSet => IsFloat && IsSet;
        private bool IsIntRange => IsInt && IsContinuous;
        private bool IsIntSet => IsInt && IsSet;

        #endregion

        #region Values
        [SerializeField]
        private Vector2 _floatRange;
        public Vector2 FloatRange { readonly get => _floatRange; set => _floatRange = value; }

        [SerializeField]
        private float[] _floatSet;
        public float[] FloatSet { readonly get => _floatSet; set => _floatSet = value; }

        [SerializeField]
        private Vector2Int _intRange;
		public Vector2Int IntRange { readonly get => _intRange; set => _intRange = value; }

		[SerializeField]
        private int[] _intSet;
		public int[] IntSet { readonly get => _intSet; set => _intSet = value; }

		/// <summary>
		/// Candidate trigger names; when a trigger is rolled, one of these becomes the name of the
		/// whole parameter.
		/// </summary>
		[SerializeField]
        private string[] _triggerRange;
		public string[] TriggerRange { readonly get => _triggerRange; set => _triggerRange = value; }
		#endregion

		/// <summary>
		/// Builds a concrete value wrapper under Name, rolling the value from whichever range or
		/// set fits ParameterType.
		/// </summary>
		public SerializedAnimatorControllerParameter ToRandomParameterValue()
        {
            switch (ParameterType)
            {
                case AnimatorControllerParameterType.Float:
                    float floatValue = GetRandomFloatValue();
                    return new SerializedAnimatorControllerParameter(Name, floatValue);
                case AnimatorControllerParameterType.Int:
                    int intValue = GetRandomIntValue();
                    return new SerializedAnimatorControllerParameter(Name, intValue);
                case AnimatorControllerParameterType.Bool:
                    // Unity's integer Random.Range excludes its upper bound, so this yields 0 or
                    // 1, which acts as a coin flip.
                    bool boolValue = UnityEngine.Random.Range(0, 2) == 1;
                    return new SerializedAnimatorControllerParameter(Name, boolValue);
                case AnimatorControllerParameterType.Trigger:
                    // For triggers the name comes from TriggerRange, not from Name, so one range
                    // entry can fire any of several triggers.
                    return new SerializedAnimatorControllerParameter(TriggerRange.RandomFrom());
                default:
                    return new SerializedAnimatorControllerParameter(Name);
            }
        }

        /// <summary>
        /// Unity's float Random.Range includes both ends; a null FloatSet gives 0 instead of
        /// throwing.
        /// </summary>
        private float GetRandomFloatValue()
        {
            return ParameterRangeType switch
            {
                RangeType.Continous => UnityEngine.Random.Range(FloatRange.x, FloatRange.y),
                RangeType.Set => FloatSet?.RandomFrom() ?? 0,
                _ => 0
            };
		}
		/// <summary>
		/// The +1 offsets Unity's exclusive integer upper bound: IntRange (2, 4) calls
		/// Random.Range(2, 5) and yields 2, 3 or 4. A null IntSet gives 0.
		/// </summary>
		private int GetRandomIntValue()
		{
			return ParameterRangeType switch
			{
				RangeType.Continous => UnityEngine.Random.Range(IntRange.x, IntRange.y+1),
				RangeType.Set => IntSet?.RandomFrom() ?? 0,
				_ => 0
			};
		}

		/// <summary>
		/// Continous picks any value between the two range bounds; Set picks one listed element.
		/// </summary>
		[Serializable]
		public enum RangeType
        {
            Continous,
            Set
        }
	}
}
