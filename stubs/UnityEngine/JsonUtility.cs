// Stand-in for UnityEngine.JsonUtility written for this build: the serialized fields (public or
// [SerializeField]) of plain classes, structs, MonoBehaviours and ScriptableObjects, nested [Serializable]
// types, arrays and lists, with the ISerializationCallbackReceiver calls. Object references are written
// as {"instanceID":n} and resolved back while the object lives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly Dictionary<int, WeakReference<Object>> s_Objects = new Dictionary<int, WeakReference<Object>>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = SerializedCopy.New(type);
            using (var doc = Parse(json)) return ReadObject(doc.RootElement, target);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using (var doc = Parse(json)) ReadObject(doc.RootElement, objectToOverwrite);
        }

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var fields = SerializedCopy.Fields(type).ToList();
            if (fields.Count == 0 && type.IsValueType)
                fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).ToList();
            return fields;
        }

        static bool IsList(Type t) => t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        static bool Writable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || typeof(Object).IsAssignableFrom(t)
            || IsList(t) && !IsList(ElementType(t)) && Writable(ElementType(t))
            || (t.IsSerializable || t.IsValueType && t.Namespace == "UnityEngine") && !typeof(Delegate).IsAssignableFrom(t) && !(typeof(IDictionary).IsAssignableFrom(t) && !typeof(ISerializationCallbackReceiver).IsAssignableFrom(t)) && !t.IsAbstract && !t.IsInterface;

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            (obj as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (!Writable(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty) sb.Append('\n').Append(' ', depth * 4);
        }

        static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                int id = o ? o.GetInstanceID() : 0;
                if (o) lock (s_Objects) s_Objects[id] = new WeakReference<Object>(o);
                sb.Append("{\"instanceID\":").Append(id).Append('}');
            }
            else if (type == typeof(string)) WriteString(sb, (string)value ?? "");
            else if (type == typeof(bool)) sb.Append((bool)value ? "true" : "false");
            else if (type.IsEnum) sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (type == typeof(float)) sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(char)) sb.Append((int)(char)value);
            else if (type.IsPrimitive || type == typeof(decimal)) sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (IsList(type))
            {
                sb.Append('[');
                int i = 0;
                if (value != null)
                    foreach (var item in (IEnumerable)value)
                    {
                        if (i++ > 0) sb.Append(',');
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, item, ElementType(type), pretty, depth + 1);
                    }
                if (i > 0) NewLine(sb, pretty, depth);
                sb.Append(']');
            }
            else WriteObject(sb, value ?? SerializedCopy.New(type), pretty, depth);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static object ReadObject(JsonElement e, object target)
        {
            if (e.ValueKind != JsonValueKind.Object) return target;
            foreach (var f in Fields(target.GetType()))
            {
                if (!Writable(f.FieldType)) continue;
                if (!e.TryGetProperty(f.Name, out var value))
                {
                    var old = f.GetCustomAttributes<FormerlySerializedAsAttribute>().FirstOrDefault(a => e.TryGetProperty(a.oldName, out _));
                    if (old == null) continue;
                    e.TryGetProperty(old.oldName, out value);
                }
                f.SetValue(target, ReadValue(value, f.FieldType, f.GetValue(target)));
            }
            (target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            return target;
        }

        static object ReadValue(JsonElement e, Type type, object existing)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("instanceID", out var id))
                    lock (s_Objects)
                        if (s_Objects.TryGetValue(id.GetInt32(), out var weak) && weak.TryGetTarget(out var o) && type.IsInstanceOfType(o)) return o;
                return null;
            }
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : existing;
            if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False ? e.GetBoolean() : existing;
            if (type.IsEnum) return e.ValueKind == JsonValueKind.Number ? Enum.ToObject(type, e.GetInt64()) : existing;
            if (type == typeof(char)) return e.ValueKind == JsonValueKind.Number ? (char)e.GetInt32() : existing;
            if (type.IsPrimitive || type == typeof(decimal))
                return e.ValueKind == JsonValueKind.Number ? Convert.ChangeType(e.GetDouble(), type, CultureInfo.InvariantCulture) : existing;
            if (IsList(type))
            {
                if (e.ValueKind != JsonValueKind.Array) return existing;
                var elementType = ElementType(type);
                var items = new List<object>();
                foreach (var item in e.EnumerateArray()) items.Add(ReadValue(item, elementType, null));
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            return ReadObject(e, existing ?? SerializedCopy.New(type));
        }
    }
}
