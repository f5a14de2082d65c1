/*
 * Converts text parameters into typed values, returning null and logging a Unity warning when the
 * text does not parse, except AsString, which passes input through, and IsFloat, which only tests.
 * Numbers use the invariant culture, so "1.5" reads as one and a half in every locale.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MileRel.Pelbelia
{
    public static class ParamaterParser
    {
        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
        private static readonly NumberStyles IntStyle = NumberStyles.Integer;
        private static readonly NumberStyles FloatStyle = NumberStyles.Float;
        /// <summary>
        /// Accepts three comma-separated numbers in parentheses, each with an optional sign and
        /// optional fraction but a digit before any point and no exponent: "( 1, -2.5, 3 )"
        /// matches, "(.5,1,2)" does not.
        /// </summary>
        private static Regex Vector3Regex = new Regex(@"^\s*\(\s*([+-]?[0-9]+\.?[0-9]*)\s*,\s*([+-]?[0-9]+\.?[0-9]*)\s*,\s*([+-]?[0-9]+\.?[0-9]*)\s*\)\s*$");

        public static Color? AsColor(string input)
        {
            Color result;
            // ColorUtility.TryParseHtmlString takes forms such as "#RRGGBB" or "#RRGGBBAA" and
            // named colors such as "red".
            if (ColorUtility.TryParseHtmlString(input, out result))
            {
                return result;
            }
            else
            {
                Debug.LogWarning("Unable to parse as color: " + input);
                return null;
            }
        }

        public static bool? AsBool(string input)
        {
            bool b;
            if (bool.TryParse(input, out b))
            {
                return b;
            }
            else
            {
                Debug.LogWarning("Unable to parse as bool: " + input);
                return null;
            }
        }

        public static float? AsFloat(string input)
        {
            float f;
            if (float.TryParse(input, ParamaterParser.FloatStyle, ParamaterParser.Culture, out f))
            {
                return f;
            }
            else
            {
                Debug.LogWarning("Unable to parse as float: " + input);
                return null;
            }
        }

        public static string AsString(string input)
        {
            return input;
        }

        public static int? AsInt(string input)
        {
            int i;
            // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
            // point, so "3.0" yields null.
            if (int.TryParse(input, ParamaterParser.IntStyle, ParamaterParser.Culture, out i))
            {
                return i;
            }
            else
            {
                Debug.LogWarning("Unable to parse as int: " + input);
                return null;
            }
        }

        public static Vector3? AsVector3(string input)
        {
            Vector3 vector = default;

            var match = Vector3Regex.Match(input);
            if (match.Success)
            {
                // Groups 1 to 3 fill x, y and z in order through the Vector3 indexer; a component
                // that AsFloat rejects drops the whole vector.
                for (int i = 0; i < 3; i++)
                {
                    var value = AsFloat(match.Groups[i + 1].Value);
                    if (!value.HasValue)
                        return null;

                    vector[i] = (float)value;
                }
                return vector;
            }
            else
            {
                Debug.LogWarningFormat("Attempted to parse invalid vector '{0}'", input);
                return null;
            }
        }

        public static bool IsFloat(string input)
        {
            float _;
            // Same parse rules as AsFloat, without the warning, for probing a string.
            return float.TryParse(input, ParamaterParser.FloatStyle, ParamaterParser.Culture, out _);
        }
    }

}
