// Part of the Unity stand-in: Unity's serialization rules (which fields are serialized), used by JsonUtility
// and by Instantiate's copy of components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine.StandIn
{
    internal static class Serialization
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        // The serialized fields of a type, base class first, in declaration order.
        internal static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && !IsEngineBase(t); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    var declared = t.GetFields(Declared);
                    Array.Sort(declared, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                    foreach (FieldInfo f in declared)
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false) && !(IsUnityStruct(t) && !f.Name.StartsWith("<", StringComparison.Ordinal))) continue;
                        if (!IsSerializableType(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                return fieldCache[type] = list.ToArray();
            }
        }

        static bool IsUnityStruct(Type t) => t.IsValueType && t.Namespace == "UnityEngine";

        static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && !IsList(t.GetElementType()) && IsSerializableType(t.GetElementType());
            if (IsList(t)) { Type e = t.GetGenericArguments()[0]; return !e.IsArray && !IsList(e) && IsSerializableType(e); }
            if (t.IsPointer || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || IsUnityStruct(t);
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static object New(Type type)
        {
            if (type == typeof(string)) return "";
            if (type.IsValueType) return Activator.CreateInstance(type);
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type); }
        }

        // ---- writing ----

        internal static string ToJson(object obj, bool pretty)
        {
            var sb = new StringBuilder();
            WriteObject(sb, obj, pretty, 0);
            return sb.ToString();
        }

        static void Indent(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', depth * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            if (obj is Rect r)
            {
                obj = new RectFields { x = r.x, y = r.y, width = r.width, height = r.height };
            }
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                Indent(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) Indent(sb, pretty, depth);
            sb.Append('}');
        }

        [Serializable]
        struct RectFields { public float x, y, width, height; }

        static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type == typeof(float)) { WriteNumber(sb, ((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { WriteNumber(sb, ((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { sb.Append((int)(char)value); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                sb.Append(pretty ? "{\n" : "{");
                if (pretty) sb.Append(' ', (depth + 1) * 4);
                sb.Append(pretty ? "\"instanceID\": " : "\"instanceID\":").Append(o == null ? 0 : o.GetInstanceID());
                if (pretty) sb.Append('\n').Append(' ', depth * 4);
                sb.Append('}');
                return;
            }
            if (type.IsArray || IsList(type))
            {
                Type e = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Indent(sb, pretty, depth + 1);
                        WriteValue(sb, item, e, pretty, depth + 1);
                    }
                if (!first) Indent(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            // A null field of a serializable class is written as a new default instance, and that
            // nesting has no depth limit here. Unity's serializer also writes such nulls as
            // default instances, but it stops nesting at ten levels.
            WriteObject(sb, value ?? New(type), pretty, depth);
        }

        static void WriteNumber(StringBuilder sb, string n)
        {
            if (n == "NaN" || n.Contains("Infinity")) sb.Append('"').Append(n).Append('"'); else sb.Append(n);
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
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----

        internal static void FromJson(string json, ref object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadObject(doc.RootElement, ref target);
            }
        }

        static void ReadObject(JsonElement e, ref object target)
        {
            if (target is Rect)
            {
                object rf = new RectFields();
                ReadObject(e, ref rf);
                var f = (RectFields)rf;
                target = new Rect(f.x, f.y, f.width, f.height);
                return;
            }
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                object current = f.GetValue(target);
                if (TryRead(v, f.FieldType, current, out object value)) f.SetValue(target, value);
            }
        }

        static bool TryRead(JsonElement v, Type type, object current, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    if (v.ValueKind == JsonValueKind.String) value = v.GetString();
                    else if (v.ValueKind == JsonValueKind.Null) value = "";
                    else value = v.GetRawText();
                    return true;
                }
                if (type == typeof(bool))
                {
                    if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetBoolean(); return true; }
                    if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble() != 0; return true; }
                    return false;
                }
                if (type.IsEnum)
                {
                    if (v.ValueKind == JsonValueKind.Number) { value = Enum.ToObject(type, v.GetInt64()); return true; }
                    if (v.ValueKind == JsonValueKind.String && Enum.TryParse(type, v.GetString(), true, out object en)) { value = en; return true; }
                    return false;
                }
                if (type.IsPrimitive)
                {
                    double d;
                    if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
                    else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { }
                    else return false;
                    if (type == typeof(float)) value = (float)d;
                    else if (type == typeof(double)) value = d;
                    else if (type == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l)) value = l;
                    else if (type == typeof(ulong) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out ulong ul)) value = ul;
                    else if (type == typeof(char)) value = (char)(int)d;
                    else value = Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (type.IsArray || IsList(type))
                {
                    if (v.ValueKind != JsonValueKind.Array) return false;
                    Type et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (JsonElement item in v.EnumerateArray())
                        items.Add(TryRead(item, et, null, out object iv) ? iv : Default(et));
                    if (type.IsArray)
                    {
                        Array arr = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        value = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (object item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                }
                if (v.ValueKind != JsonValueKind.Object) return false;
                object obj = current ?? New(type);
                ReadObject(v, ref obj);
                value = obj;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidOperationException)
            {
                return false;
            }
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null;

        // ---- Instantiate's copy ----

        // The copy of a component: its serialized fields (a stand-in component's every field), with references
        // into the copied hierarchy pointed at the copies.
        internal static void CopyComponent(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).m_Enabled = fb.m_Enabled;
            if (from is Transform) return;
            CopySerializedFields(from, to, map);
        }

        internal static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && !IsEngineBase(t) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsLiteral) continue;
                    if (!engine && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) || !IsSerializableType(f.FieldType))) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map, engine));
                }
            }
        }

        static object Copy(object value, Dictionary<Object, Object> map, bool shallow)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array a:
                    if (shallow && !typeof(Object).IsAssignableFrom(a.GetType().GetElementType())) return a.Clone();
                    Array copy = (Array)a.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(a.GetValue(i), map, shallow), i);
                    return copy;
            }
            Type t = value.GetType();
            if (IsList(t))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value) list.Add(Copy(item, map, shallow));
                return list;
            }
            if (shallow || t.IsPrimitive || t.IsEnum || !t.IsDefined(typeof(SerializableAttribute), false)) return value;
            object clone = t.IsValueType ? value : New(t);
            if (!t.IsValueType)
                foreach (FieldInfo f in Fields(t)) f.SetValue(clone, Copy(f.GetValue(value), map, false));
            else
            {
                object boxed = value;
                foreach (FieldInfo f in Fields(t)) f.SetValue(boxed, Copy(f.GetValue(value), map, false));
                clone = boxed;
            }
            return clone;
        }
    }
}
