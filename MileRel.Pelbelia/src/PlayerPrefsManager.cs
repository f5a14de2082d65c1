/*
 * Persists Yarn values in PlayerPrefs under two keys per name, "VALUE_" plus the name for the data
 * and "TYPE_" plus the name for a tag that tells Get how to read it back.
 */
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia
{
    public static class PlayerPrefsManager
    {
        public static void Set(string name, Value value)
        {
            // Only Number, String and Bool are stored; any other type string writes nothing and
            // leaves earlier entries as they were.
            switch (value.typeString)
            {
                case "Number":
                    PlayerPrefs.SetFloat("VALUE_" + name, value.AsNumber);
                    PlayerPrefs.SetString("TYPE_" + name, "Number");
                    break;
                case "String":
                    PlayerPrefs.SetString("VALUE_" + name, value.AsString);
                    PlayerPrefs.SetString("TYPE_" + name, "String");
                    break;
                case "Bool":
                    // A bool goes in as its number form, and Get turns it back into true for any
                    // nonzero float.
                    PlayerPrefs.SetFloat("VALUE_" + name, value.AsNumber);
                    PlayerPrefs.SetString("TYPE_" + name, "Bool");
                    break;
                default:
                    break;
            }
        }

        public static Value Get(string name)
        {
            Value val;
            // A missing value key, or a type tag other than the three known ones, yields a null
            // Value.
            if (PlayerPrefs.HasKey("VALUE_" + name))
            {
                switch (PlayerPrefs.GetString("TYPE_" + name))
                {
                    case "Number":
                        val = new Value(PlayerPrefs.GetFloat("VALUE_" + name));
                        break;
                    case "String":
                        val = new Value(PlayerPrefs.GetString("VALUE_" + name));
                        break;
                    case "Bool":
                        val = new Value(PlayerPrefs.GetFloat("VALUE_" + name) != 0);
                        break;
                    default:
                        val = new Value(null);
                        break;
                }
            }
            else
                val = new Value(null);
            return val;
        }
    }
}
