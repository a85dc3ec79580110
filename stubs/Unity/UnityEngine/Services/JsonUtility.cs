// Stand-in for Unity's UnityEngine.JsonUtility: public and [SerializeField] fields to and from JSON via System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        /// <summary>The serialized fields: instance fields, public or [SerializeField], not [NonSerialized] or readonly,
        /// base classes' first (the engine's own base classes, MonoBehaviour and the rest, hold none).</summary>
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && !(typeof(Object).IsAssignableFrom(t) && t.Assembly == typeof(Object).Assembly); t = t.BaseType) chain.Insert(0, t);
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
                            && Supported(f.FieldType));
        }

        static Type ElementType(Type t)
            => t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
             : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        /// <summary>
        /// Decimal counts as a simple value here, so decimal fields are written and read, whereas
        /// Unity's serializer skips decimal fields.
        /// </summary>
        static bool IsSimple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        /// <summary>Values Unity's serializer keeps: simple values, [Serializable] classes, structs, and one-level
        /// arrays or lists of them. Engine objects, dictionaries and interfaces are left out.</summary>
        static bool Supported(Type t)
        {
            var element = ElementType(t);
            if (element != null) return ElementType(element) == null && Supported(element);
            if (IsSimple(t)) return true;
            // Engine object references are dropped here, whereas Unity's JsonUtility writes such a
            // field as an object holding its instanceID. Generic types other than List are dropped
            // too, though Unity serializes fields of generic [Serializable] classes.
            if (typeof(Object).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsPointer || t.IsGenericType) return false;
            return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4,
                       Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(writer, obj, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (var f in Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.FieldType, f.GetValue(obj), depth + 1);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type type, object value, int depth)
        {
            var element = ElementType(type);
            if (type == typeof(string)) w.WriteStringValue((string)value ?? "");
            else if (type == typeof(bool)) w.WriteBooleanValue((bool)value);
            else if (type == typeof(char)) w.WriteNumberValue((char)value);
            else if (type.IsEnum) w.WriteNumberValue(Convert.ToInt64(value));
            else if (type == typeof(float)) w.WriteNumberValue((float)value);
            else if (type == typeof(double)) w.WriteNumberValue((double)value);
            else if (type == typeof(decimal)) w.WriteNumberValue((decimal)value);
            else if (type == typeof(ulong)) w.WriteNumberValue((ulong)value);
            else if (type.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(value));
            else if (element != null)
            {
                w.WriteStartArray();
                if (value != null) foreach (var item in (IEnumerable)value) WriteValue(w, element, item, depth);
                w.WriteEndArray();
            }
            else WriteObject(w, value ?? New(type) ?? new object(), depth);
        }

        static object New(Type type)
        {
            try { return Activator.CreateInstance(type, true); } catch (MissingMethodException) { return null; }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        /// <summary>A new object of the type with the fields the JSON names; null for empty text; ArgumentException
        /// for text that isn't a JSON object.</summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = New(type) ?? throw new ArgumentException("Type " + type.Name + " has no parameterless constructor.");
            return Fill(json, target);
        }

        static object Fill(string json, object target)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return ReadObject(doc.RootElement, target, 0);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static object ReadObject(JsonElement e, object target, int depth)
        {
            if (depth > MaxDepth) return target;
            foreach (var f in Fields(target.GetType()))
                if (e.TryGetProperty(f.Name, out var v) && TryRead(v, f.FieldType, f.GetValue(target), depth + 1, out var value))
                    f.SetValue(target, value);
            return target;
        }

        /// <summary>The value for a field of the type; false (field left as it was) for null or a value of the wrong kind.</summary>
        static bool TryRead(JsonElement e, Type type, object current, int depth, out object value)
        {
            value = null;
            var element = ElementType(type);
            switch (e.ValueKind)
            {
                case JsonValueKind.String when type == typeof(string): value = e.GetString(); return true;
                case JsonValueKind.String when type == typeof(char): value = e.GetString().FirstOrDefault(); return true;
                case JsonValueKind.True or JsonValueKind.False when type == typeof(bool): value = e.GetBoolean(); return true;
                case JsonValueKind.Number when type == typeof(bool): value = e.GetDouble() != 0; return true;
                case JsonValueKind.Number when type.IsEnum: value = Enum.ToObject(type, e.GetInt64()); return true;
                case JsonValueKind.Number when type.IsPrimitive || type == typeof(decimal):
                    try { value = Convert.ChangeType(e.TryGetInt64(out long l) ? l : e.GetDouble(), type); return true; }
                    catch (OverflowException) { return false; }
                case JsonValueKind.Array when element != null:
                    var items = new List<object>();
                    foreach (var item in e.EnumerateArray())
                        items.Add(TryRead(item, element, null, depth, out var v) ? v : Default(element));
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        value = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                case JsonValueKind.Object when element == null && !IsSimple(type):
                    object target = current ?? New(type);
                    if (target == null) return false;
                    value = ReadObject(e, target, depth);
                    return true;
                default: return false;
            }
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : New(t);
    }
}
