// Part of the stand-in for the Unity engine (not Unity): the field walk behind JsonUtility. Unity's rules: public fields and
// [SerializeField] private ones of [Serializable] types (not static, const, readonly or [NonSerialized]), base class
// fields first; arrays and List<T> of such types (not nested); enums as numbers; Unity value types as their fields;
// no properties, dictionaries or polymorphism; a null class field is written as a default object (up to a depth of 10),
// a null string as "" and a null array or list as []. The text is written and read with System.Text.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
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
    internal static class JsonSerialization
    {
        const int DepthLimit = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_Fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        // ---- which types and fields are serialised ----

        static bool IsPrimitive(Type t)
        {
            return t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(bool) || t == typeof(string)
                || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(uint)
                || t == typeof(ulong) || t == typeof(ushort) || t == typeof(char);
        }

        static bool IsCustom(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || t.IsAbstract || t.IsInterface || t.ContainsGenericParameters) return false;
            if (t.Assembly == typeof(object).Assembly) return false;
            string ns = t.Namespace ?? "";
            if (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)) return false;
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

        static Type ElementType(Type t) { return t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null; }

        static bool IsSingleValue(Type t) { return IsPrimitive(t) || t.IsEnum || IsCustom(t) || typeof(Object).IsAssignableFrom(t); }

        static bool IsSerializableFieldType(Type t)
        {
            if (IsSingleValue(t)) return true;
            if ((t.IsArray && t.GetArrayRank() == 1) || IsList(t)) return IsSingleValue(ElementType(t));
            return false;
        }

        internal static FieldInfo[] FieldsOf(Type type)
        {
            return s_Fields.GetOrAdd(type, t =>
            {
                List<Type> chain = new List<Type>();
                for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
                {
                    if (c == typeof(MonoBehaviour) || c == typeof(Behaviour) || c == typeof(Component) || c == typeof(Object)) break;
                    chain.Insert(0, c);
                }
                List<FieldInfo> fields = new List<FieldInfo>();
                foreach (Type c in chain)
                {
                    foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        if (f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                        if (!IsSerializableFieldType(f.FieldType)) continue;
                        fields.Add(f);
                    }
                }
                return fields.ToArray();
            });
        }

        static object NewInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        // ---- writing ----

        internal static string Write(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            if (obj is Object uo && uo == null) return "";
            Type type = obj.GetType();
            if (IsPrimitive(type) || type.IsEnum || type.IsArray || obj is IList) return "{}";
            JsonWriterOptions options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                NewLine = "\n",
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                SkipValidation = true,
            };
            using (MemoryStream ms = new MemoryStream())
            {
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms, options)) WriteObject(w, obj, type, 0);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (type == typeof(Rect))
            {
                Rect r = (Rect)obj;
                w.WritePropertyName("x"); WriteFloat(w, r.x);
                w.WritePropertyName("y"); WriteFloat(w, r.y);
                w.WritePropertyName("width"); WriteFloat(w, r.width);
                w.WritePropertyName("height"); WriteFloat(w, r.height);
                w.WriteEndObject();
                return;
            }
            foreach (FieldInfo f in FieldsOf(type))
            {
                Type ft = f.FieldType;
                if (depth >= DepthLimit && !ft.IsValueType && ft != typeof(string) && !IsPrimitive(ft)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), ft, depth + 1);
            }
            w.WriteEndObject();
        }

        static void WriteFloat(Utf8JsonWriter w, float v) { w.WriteRawValue(Real(v.ToString("R", CultureInfo.InvariantCulture)), true); }

        // Unity writes a whole-numbered float or double with one decimal, e.g. 1.0.
        static string Real(string text) { return text.IndexOfAny(new[] { '.', 'E', 'e', 'N', 'I', 'n' }) < 0 ? text + ".0" : text; }

        static void WriteValue(Utf8JsonWriter w, object value, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (t == typeof(float)) { WriteFloat(w, (float)value); return; }
            if (t == typeof(double)) { w.WriteRawValue(Real(((double)value).ToString("R", CultureInfo.InvariantCulture)), true); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (t == typeof(int)) { w.WriteNumberValue((int)value); return; }
            if (t == typeof(long)) { w.WriteNumberValue((long)value); return; }
            if (t == typeof(uint)) { w.WriteNumberValue((uint)value); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)value); return; }
            if (t == typeof(short)) { w.WriteNumberValue((short)value); return; }
            if (t == typeof(ushort)) { w.WriteNumberValue((ushort)value); return; }
            if (t == typeof(byte)) { w.WriteNumberValue((byte)value); return; }
            if (t == typeof(sbyte)) { w.WriteNumberValue((sbyte)value); return; }
            if (t == typeof(char)) { w.WriteNumberValue((int)(char)value); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                Object o = value as Object;
                w.WriteStartObject();
                w.WriteNumber("instanceID", o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            Type element = ElementType(t);
            if (element != null)
            {
                w.WriteStartArray();
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                    {
                        if (IsCustom(element) && !element.IsValueType && depth >= DepthLimit) continue;
                        WriteValue(w, item, element, depth);
                    }
                w.WriteEndArray();
                return;
            }
            if (value == null) value = NewInstance(t);
            WriteObject(w, value, t, depth);
        }

        // ---- reading ----

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        internal static object Read(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (IsPrimitive(type) || type.IsEnum || type.IsArray || IsList(type) || type.IsAbstract || type.IsInterface)
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            using (JsonDocument doc = Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                object result = NewInstance(type);
                return ReadObject(doc.RootElement, result, type);
            }
        }

        internal static void Overwrite(string json, object target)
        {
            if (target == null) throw new ArgumentNullException("objectToOverwrite");
            if (string.IsNullOrWhiteSpace(json)) return;
            using (JsonDocument doc = Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                if (target.GetType().IsValueType) throw new ArgumentException("Cannot overwrite a value type; box it as the object to overwrite.");
                ReadObject(doc.RootElement, target, target.GetType());
            }
        }

        static object ReadObject(JsonElement e, object target, Type type)
        {
            if (type == typeof(Rect))
            {
                Rect r = (Rect)target;
                JsonElement v;
                if (e.TryGetProperty("x", out v) && v.ValueKind == JsonValueKind.Number) r.x = v.GetSingle();
                if (e.TryGetProperty("y", out v) && v.ValueKind == JsonValueKind.Number) r.y = v.GetSingle();
                if (e.TryGetProperty("width", out v) && v.ValueKind == JsonValueKind.Number) r.width = v.GetSingle();
                if (e.TryGetProperty("height", out v) && v.ValueKind == JsonValueKind.Number) r.height = v.GetSingle();
                return r;
            }
            foreach (FieldInfo f in FieldsOf(type))
            {
                JsonElement v;
                if (!e.TryGetProperty(f.Name, out v)) continue;
                object current = f.GetValue(target);
                object value;
                if (TryReadValue(v, f.FieldType, current, out value)) f.SetValue(target, value);
            }
            return target;
        }

        static bool TryReadValue(JsonElement v, Type t, object current, out object value)
        {
            value = null;
            if (t == typeof(string))
            {
                if (v.ValueKind != JsonValueKind.String) return false;
                value = v.GetString();
                return true;
            }
            if (t == typeof(bool))
            {
                if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetBoolean(); return true; }
                if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble() != 0; return true; }
                return false;
            }
            if (IsPrimitive(t) || t.IsEnum)
            {
                double d;
                if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
                else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { }
                else return false;
                if (t.IsEnum)
                {
                    value = Enum.ToObject(t, (long)d);
                    return true;
                }
                if (t == typeof(float)) { value = v.ValueKind == JsonValueKind.Number ? v.GetSingle() : (float)d; return true; }
                if (t == typeof(double)) { value = d; return true; }
                if (t == typeof(long)) { long l; value = v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out l) ? l : (long)d; return true; }
                if (t == typeof(ulong)) { ulong u; value = v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out u) ? u : (ulong)d; return true; }
                if (t == typeof(char)) { value = (char)(int)d; return true; }
                value = Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
                return true;
            }
            if (typeof(Object).IsAssignableFrom(t)) return false;
            Type element = ElementType(t);
            if (element != null)
            {
                if (v.ValueKind != JsonValueKind.Array) return false;
                List<object> items = new List<object>();
                foreach (JsonElement item in v.EnumerateArray())
                {
                    object parsed;
                    if (IsCustom(element))
                    {
                        if (item.ValueKind != JsonValueKind.Object) { items.Add(NewInstance(element)); continue; }
                        items.Add(ReadObject(item, NewInstance(element), element));
                    }
                    else if (TryReadValue(item, element, null, out parsed)) items.Add(parsed);
                    else items.Add(element.IsValueType ? Activator.CreateInstance(element) : null);
                }
                if (t.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    value = array;
                }
                else
                {
                    IList list = (IList)Activator.CreateInstance(t);
                    foreach (object item in items) list.Add(item);
                    value = list;
                }
                return true;
            }
            if (v.ValueKind != JsonValueKind.Object) return false;
            object target = current ?? NewInstance(t);
            value = ReadObject(v, target, t);
            return true;
        }
    }
}
