// Stand-in replacement of Yarn Spinner's runtime, written for this build: a script value.
namespace Yarn
{
    using System;
    using System.Globalization;

    /// <summary>
    /// A number, string, bool, null or a reference to a variable by name. A reference type with
    /// public fields, so it serializes and can be changed in place (the game's functions write
    /// into their arguments, and variable storage updates stored values with CopyFrom).
    /// </summary>
    [Serializable]
    public class Value
    {
        /// <summary>Var and Variable are one kind: a reference to the variable in variableName.
        /// Float is only found in old saves and reads like Number.</summary>
        public enum Type { Number, String, Bool, Null, Variable, Var = Variable, Float }

        public Type type = Type.Null;
        public string typeString => type.ToString();
        public float numberValue;
        public string stringValue;
        public bool boolValue;
        public string variableName;

        /// <summary>A new null value on each read, so nobody can change a shared one.</summary>
        public static Value NULL => new Value();

        public Value() { }

        /// <summary>A copy of a Value, or a value of a string, bool or number; null gives Null and
        /// any other object its text.</summary>
        public Value(object value)
        {
            switch (value)
            {
                case null: break;
                case Value other: CopyFrom(other); break;
                case string s: SetString(s); break;
                case bool b: type = Type.Bool; boolValue = b; break;
                case float _: case double _: case decimal _: case int _: case long _: case short _:
                case byte _: case sbyte _: case uint _: case ulong _: case ushort _:
                    type = Type.Number;
                    numberValue = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    break;
                default: SetString(value.ToString()); break;
            }
        }

        public Value(string value) { SetString(value); }

        public Value(bool value) { type = Type.Bool; boolValue = value; }

        public Value(float value) { type = Type.Number; numberValue = value; }

        public Value(int value) { type = Type.Number; numberValue = value; }

        private void SetString(string s)
        {
            if (s != null)
            {
                type = Type.String;
                stringValue = s;
            }
        }

        public void CopyFrom(Value other)
        {
            type = other == null ? Type.Null : other.type;
            numberValue = other == null ? 0 : other.numberValue;
            stringValue = other?.stringValue;
            boolValue = other != null && other.boolValue;
            variableName = other?.variableName;
        }

        public float AsNumber
        {
            get
            {
                switch (type)
                {
                    case Type.Number:
                    case Type.Float: return numberValue;
                    case Type.Bool: return boolValue ? 1 : 0;
                    case Type.String: return TryParseNumber(stringValue, out float f) ? f : 0;
                    default: return 0;
                }
            }
        }

        public bool AsBool
        {
            get
            {
                switch (type)
                {
                    case Type.Number:
                    case Type.Float: return numberValue != 0 && !float.IsNaN(numberValue);
                    case Type.Bool: return boolValue;
                    case Type.String:
                        return bool.TryParse(stringValue?.Trim(), out bool b) ? b : !string.IsNullOrEmpty(stringValue);
                    default: return false;
                }
            }
        }

        /// <summary>Never null: Null reads as "", a variable reference as its name.</summary>
        public string AsString
        {
            get
            {
                switch (type)
                {
                    case Type.Number:
                    case Type.Float: return numberValue.ToString(CultureInfo.InvariantCulture);
                    case Type.Bool: return boolValue ? "True" : "False";
                    case Type.String: return stringValue ?? "";
                    case Type.Variable: return variableName ?? "";
                    default: return "";
                }
            }
        }

        private static bool TryParseNumber(string s, out float f)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }

        /// <summary>Same kinds compare directly; across kinds a number compares as a number and a
        /// bool as a bool; Null equals only Null.</summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Value other))
                return false;
            bool thisNull = type == Type.Null, otherNull = other.type == Type.Null;
            if (thisNull || otherNull)
                return thisNull && otherNull;
            if (IsNumber(this) || IsNumber(other))
            {
                if (!(TryNumber(this, out float a) && TryNumber(other, out float b)))
                    return false;
                return a == b;
            }
            if (type == Type.Bool || other.type == Type.Bool)
                return AsBool == other.AsBool;
            return string.Equals(AsString, other.AsString, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            if (type == Type.Null)
                return 0;
            return TryNumber(this, out float f) ? f.GetHashCode() : AsString.GetHashCode();
        }

        private static bool IsNumber(Value v) => v.type == Type.Number || v.type == Type.Float;

        private static bool TryNumber(Value v, out float f)
        {
            if (v.type == Type.String)
                return TryParseNumber(v.stringValue, out f);
            f = v.AsNumber;
            return v.type != Type.Variable;
        }

        /// <summary>Two strings compare by text (ordinal), anything else by number.</summary>
        private static int Compare(Value a, Value b)
        {
            a = a ?? NULL;
            b = b ?? NULL;
            if (a.type == Type.String && b.type == Type.String)
                return string.CompareOrdinal(a.stringValue, b.stringValue);
            return a.AsNumber.CompareTo(b.AsNumber);
        }

        public static bool operator <(Value a, Value b) => Compare(a, b) < 0;
        public static bool operator >(Value a, Value b) => Compare(a, b) > 0;
        public static bool operator <=(Value a, Value b) => Compare(a, b) <= 0;
        public static bool operator >=(Value a, Value b) => Compare(a, b) >= 0;

        public override string ToString() => AsString;

        /// <summary>The kind and the contents, for logs, e.g. <c>Number(3)</c> or <c>String("a")</c>.</summary>
        public string ToStringDebug()
        {
            switch (type)
            {
                case Type.String: return "String(\"" + stringValue + "\")";
                case Type.Variable: return "Variable(" + variableName + ")";
                case Type.Null: return "Null";
                default: return type + "(" + AsString + ")";
            }
        }
    }
}
