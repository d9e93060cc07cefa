// Stands in for Unity (UnityEngine.JsonUtility: JSON for serializable fields).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Reads and writes JSON with Unity's serialization rules: public fields and [SerializeField] private
    /// fields (not static, const, readonly or [NonSerialized]); nested [Serializable] classes and structs;
    /// arrays and List&lt;T&gt; of those and of primitives and strings; enums as numbers. Null nested objects,
    /// strings and lists are written filled (default object, "", []). Keys missing from the JSON leave the
    /// field as it was; unknown keys are ignored.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>How deep nested class objects are written (stops self-referencing types).</summary>
        private const int MaxDepth = 10;

        /// <summary>The object's serializable fields as JSON ("" for null). Pretty output indents by four spaces.</summary>
        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            if (!IsObjectType(type) && !IsGameObjectType(type)) throw new ArgumentException("JsonUtility.ToJson needs an object, not " + type.Name + ".");
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                WriteObject(writer, obj, type, 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>A new T (made with its parameterless constructor) filled from the JSON; default when json is null or empty.</summary>
        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default : (T)result;
        }

        /// <summary>A new object of the type (made with its parameterless constructor) filled from the JSON; null when json is null or empty.</summary>
        private static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (!IsObjectType(type)) throw new ArgumentException("JSON must represent an object type.");
            object target = CreateInstance(type);
            return Read(json, target);
        }

        /// <summary>Fills an existing object's fields from the JSON; fields whose keys are missing keep their values.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            Read(json, objectToOverwrite);
        }

        private static object Read(string json, object target)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return ReadObject(doc.RootElement, target, target.GetType());
            }
        }

        // ---- which fields and types take part ----

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Serialized fields of the type, base class fields first.</summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            }
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                // The stand-in's own engine base classes (Object, MonoBehaviour...) hold nothing to serialize.
                if (typeof(Object).IsAssignableFrom(t) && t.Assembly == typeof(Object).Assembly) break;
                chain.Insert(0, t);
            }
            var list = new List<FieldInfo>();
            var seen = new HashSet<string>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || !ObjectCloner.IsSerialized(f)) continue;
                    if (!IsFieldType(f.FieldType)) continue;
                    if (!seen.Add(f.Name)) continue;
                    list.Add(f);
                }
            }
            FieldInfo[] result = list.ToArray();
            lock (fieldCache)
            {
                fieldCache[type] = result;
            }
            return result;
        }

        private static bool IsPrimitive(Type t)
        {
            return t == typeof(int) || t == typeof(float) || t == typeof(bool) || t == typeof(string) || t == typeof(double)
                || t == typeof(long) || t == typeof(uint) || t == typeof(ulong) || t == typeof(short) || t == typeof(ushort)
                || t == typeof(byte) || t == typeof(sbyte) || t.IsEnum;
        }

        /// <summary>A [Serializable] class or struct that is not an engine object, a delegate or abstract.</summary>
        private static bool IsObjectType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || t.IsAbstract || t.IsInterface || t.IsPointer) return false;
            if (t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t) || typeof(Object).IsAssignableFrom(t)) return false;
            return true;
        }

        /// <summary>A game class deriving from UnityEngine.Object (a MonoBehaviour or ScriptableObject): ToJson and FromJsonOverwrite take it.</summary>
        private static bool IsGameObjectType(Type t) => typeof(Object).IsAssignableFrom(t) && !t.IsAbstract;

        private static bool IsNestedType(Type t)
        {
            // .NET's own [Serializable] types (Dictionary, decimal, DateTime...) are not Unity-serializable.
            bool system = t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.", StringComparison.Ordinal));
            return IsObjectType(t) && t.IsDefined(typeof(SerializableAttribute), false) && !system;
        }

        private static bool IsListType(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>The element type of an array or List&lt;T&gt;, else null.</summary>
        private static Type ElementOf(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1) return t.GetElementType();
            if (IsListType(t)) return t.GetGenericArguments()[0];
            return null;
        }

        private static bool IsElementType(Type t) => IsPrimitive(t) || IsNestedType(t);

        private static bool IsFieldType(Type t)
        {
            if (IsPrimitive(t) || IsNestedType(t)) return true;
            Type e = ElementOf(t);
            return e != null && IsElementType(e);
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---- writing ----

        private static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (type == typeof(Rect))
            {
                // Rect keeps its numbers in private fields; Unity writes them under these names.
                var r = (Rect)obj;
                w.WriteNumber("x", r.x);
                w.WriteNumber("y", r.y);
                w.WriteNumber("width", r.width);
                w.WriteNumber("height", r.height);
            }
            else
            {
                foreach (FieldInfo f in FieldsOf(type))
                {
                    if (!type.IsValueType && IsNestedType(f.FieldType) && !f.FieldType.IsValueType && depth >= MaxDepth) continue;
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                w.WriteStringValue((string)value ?? "");
                return;
            }
            if (type.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            if (IsPrimitive(type))
            {
                WritePrimitive(w, value);
                return;
            }
            Type element = ElementOf(type);
            if (element != null)
            {
                w.WriteStartArray();
                if (value != null)
                {
                    foreach (object item in (IList)value) WriteValue(w, item, element, depth);
                }
                w.WriteEndArray();
                return;
            }
            // A null nested object is written as a default-made one.
            WriteObject(w, value ?? CreateInstance(type), type, depth);
        }

        private static void WritePrimitive(Utf8JsonWriter w, object value)
        {
            switch (value)
            {
                case bool b: w.WriteBooleanValue(b); break;
                case float f:
                    if (float.IsFinite(f)) w.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture));
                    else w.WriteRawValue(float.IsNaN(f) ? "NaN" : (f > 0 ? "Infinity" : "-Infinity"), skipInputValidation: true);
                    break;
                case double d:
                    if (double.IsFinite(d)) w.WriteRawValue(d.ToString("R", CultureInfo.InvariantCulture));
                    else w.WriteRawValue(double.IsNaN(d) ? "NaN" : (d > 0 ? "Infinity" : "-Infinity"), skipInputValidation: true);
                    break;
                case ulong ul: w.WriteNumberValue(ul); break;
                default: w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            }
        }

        // ---- reading ----

        /// <summary>Sets the fields whose keys appear; returns the (possibly boxed) object.</summary>
        private static object ReadObject(JsonElement e, object target, Type type)
        {
            if (type == typeof(Rect))
            {
                var r = (Rect)target;
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Number) continue;
                    float v = p.Value.GetSingle();
                    switch (p.Name)
                    {
                        case "x": r.x = v; break;
                        case "y": r.y = v; break;
                        case "width": r.width = v; break;
                        case "height": r.height = v; break;
                    }
                }
                return r;
            }
            FieldInfo[] fields = FieldsOf(type);
            foreach (JsonProperty p in e.EnumerateObject())
            {
                FieldInfo f = Array.Find(fields, x => x.Name == p.Name);
                if (f == null) continue;
                object current = f.GetValue(target);
                if (TryReadValue(p.Value, f.FieldType, current, out object value)) f.SetValue(target, value);
            }
            return target;
        }

        /// <summary>Converts a JSON value to the field type; false when it does not fit (the field is then left alone).</summary>
        private static bool TryReadValue(JsonElement e, Type type, object current, out object value)
        {
            value = null;
            if (e.ValueKind == JsonValueKind.Null)
            {
                // null is not applied: the field keeps its value.
                return false;
            }
            if (type == typeof(string))
            {
                if (e.ValueKind == JsonValueKind.String) value = e.GetString();
                else if (e.ValueKind == JsonValueKind.Number) value = e.GetRawText();
                else return false;
                return true;
            }
            if (type == typeof(bool))
            {
                if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) value = e.GetBoolean();
                else if (e.ValueKind == JsonValueKind.Number) value = e.GetDouble() != 0;
                else return false;
                return true;
            }
            if (IsPrimitive(type))
            {
                if (!TryNumber(e, out double d, out string raw)) return false;
                try
                {
                    value = ConvertNumber(d, raw, type);
                }
                catch (OverflowException)
                {
                    return false;
                }
                return true;
            }
            Type element = ElementOf(type);
            if (element != null)
            {
                if (e.ValueKind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (JsonElement item in e.EnumerateArray())
                {
                    if (TryReadValue(item, element, IsNestedType(element) ? CreateInstance(element) : null, out object v)) items.Add(v);
                    else items.Add(IsNestedType(element) ? CreateInstance(element) : Default(element));
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    value = array;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object item in items) list.Add(item);
                    value = list;
                }
                return true;
            }
            if (e.ValueKind != JsonValueKind.Object) return false;
            // Nested object: fill the existing one (missing keys keep its values), or a new one.
            object target = current ?? CreateInstance(type);
            value = ReadObject(e, target, type);
            return true;
        }

        private static bool TryNumber(JsonElement e, out double d, out string raw)
        {
            d = 0;
            raw = null;
            if (e.ValueKind == JsonValueKind.Number)
            {
                raw = e.GetRawText();
                d = e.GetDouble();
                return true;
            }
            if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False)
            {
                d = e.GetBoolean() ? 1 : 0;
                raw = d.ToString(CultureInfo.InvariantCulture);
                return true;
            }
            if (e.ValueKind == JsonValueKind.String)
            {
                raw = e.GetString();
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            }
            return false;
        }

        private static object ConvertNumber(double d, string raw, Type type)
        {
            if (type == typeof(float)) return (float)d;
            if (type == typeof(double)) return d;
            Type target = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            object n;
            // Whole numbers parse exactly (longs beyond double precision); fractions are truncated.
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) n = Convert.ChangeType(l, target, CultureInfo.InvariantCulture);
            else if (target == typeof(ulong) && ulong.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong ul)) n = ul;
            else n = Convert.ChangeType(Math.Truncate(d), target, CultureInfo.InvariantCulture);
            return type.IsEnum ? Enum.ToObject(type, n) : n;
        }

        private static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : (t == typeof(string) ? "" : null);
    }
}
