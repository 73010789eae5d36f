// Stand-in for the Unity engine (not Unity's code): JSON of an object's serialized fields (public
// ones and [SerializeField] private ones), with arrays, List<T> and nested [Serializable] types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

// The [Serializable]/[NonSerialized] flags are read as Unity reads them, not for formatter serialization.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    /// <summary>
    /// Only ToJson(object) and FromJson&lt;T&gt; exist here; Unity's class also has ToJson with
    /// pretty printing, FromJson with a Type argument and FromJsonOverwrite.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType());
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            var parser = new Parser(json);
            object tree = parser.ParseDocument();
            if (!(tree is Dictionary<string, object>)) throw new ArgumentException("JSON must represent an object type.");
            return (T)ReadValue(tree, typeof(T));
        }

        // --- which fields ---

        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        // Serialized fields, base class first, in declaration order.
        private static List<FieldInfo> FieldsOf(Type type)
        {
            List<FieldInfo> list;
            if (fieldCache.TryGetValue(type, out list)) return list;
            list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(f.FieldType, true)) continue;
                    list.Add(f);
                }
            }
            fieldCache[type] = list;
            return list;
        }

        private static bool Serializable(Type t, bool allowList)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsArray) return allowList && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowList && Serializable(t.GetGenericArguments()[0], false);
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Color)) return true;
            if (t.IsGenericType || t.IsAbstract || t.IsInterface) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        // --- writing ---

        private static void WriteObject(StringBuilder sb, object obj, Type type)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in FieldsOf(type))
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, obj == null ? null : f.GetValue(obj), f.FieldType);
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object value, Type type)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { sb.Append(Number(((float)value).ToString("R", CultureInfo.InvariantCulture))); return; }
            if (type == typeof(double)) { sb.Append(Number(((double)value).ToString("R", CultureInfo.InvariantCulture))); return; }
            if (type == typeof(char)) { sb.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || type.IsGenericType)
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteValue(sb, item, element);
                    }
                }
                sb.Append(']');
                return;
            }
            if (value == null && type.IsValueType) value = Activator.CreateInstance(type);
            if (value == null) value = New(type); // a null nested object is written with its defaults
            WriteObject(sb, value, type);
        }

        private static string Number(string s)
        {
            return s == "NaN" || s.Contains("Infinity") || s.Contains("∞") ? "0" : s;
        }

        private static void WriteString(StringBuilder sb, string s)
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

        // --- reading ---

        private static object New(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
        }

        private static object ReadValue(object node, Type type)
        {
            if (type == typeof(string)) return node == null ? null : node as string ?? Convert.ToString(node is Num n0 ? n0.text : node, CultureInfo.InvariantCulture);
            if (type == typeof(bool))
            {
                if (node is bool b) return b;
                if (node is Num nb) return double.Parse(nb.text, CultureInfo.InvariantCulture) != 0;
                throw new ArgumentException("JSON value is not a bool");
            }
            if (type.IsEnum) return Enum.ToObject(type, (long)ReadNumber(node, typeof(long)));
            if (type.IsPrimitive) return ReadNumber(node, type);
            if (type.IsArray || type.IsGenericType)
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = node as List<object> ?? new List<object>();
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(ReadValue(items[i], element), i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(ReadValue(item, element));
                return list;
            }
            object obj = New(type);
            var dict = node as Dictionary<string, object>;
            if (dict == null) return obj;
            foreach (FieldInfo f in FieldsOf(type))
            {
                object child;
                if (dict.TryGetValue(f.Name, out child)) f.SetValue(obj, ReadValue(child, f.FieldType));
            }
            return obj;
        }

        private static object ReadNumber(object node, Type type)
        {
            string text;
            if (node is Num n) text = n.text;
            else if (node is bool b) text = b ? "1" : "0";
            else throw new ArgumentException("JSON value is not a number");
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(char)) return (char)(int)double.Parse(text, CultureInfo.InvariantCulture);
            decimal d;
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
            return Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
        }

        // A number kept as written, converted when the field type is known.
        private sealed class Num
        {
            internal string text;
        }

        private sealed class Parser
        {
            private readonly string s;
            private int p;

            internal Parser(string text)
            {
                s = text;
            }

            internal object ParseDocument()
            {
                object v = Value();
                Skip();
                if (p != s.Length) Fail();
                return v;
            }

            private void Fail()
            {
                throw new ArgumentException("JSON parse error at position " + p);
            }

            private void Skip()
            {
                while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
            }

            private object Value()
            {
                Skip();
                if (p >= s.Length) Fail();
                char c = s[p];
                if (c == '{') return Obj();
                if (c == '[') return Arr();
                if (c == '"') return Str();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                int start = p;
                while (p < s.Length && "+-0123456789.eE".IndexOf(s[p]) >= 0) p++;
                if (p == start) Fail();
                return new Num { text = s.Substring(start, p - start) };
            }

            private bool Word(string w)
            {
                if (string.CompareOrdinal(s, p, w, 0, w.Length) != 0) return false;
                p += w.Length;
                return true;
            }

            private Dictionary<string, object> Obj()
            {
                var d = new Dictionary<string, object>();
                p++;
                Skip();
                if (p < s.Length && s[p] == '}') { p++; return d; }
                while (true)
                {
                    Skip();
                    if (p >= s.Length || s[p] != '"') Fail();
                    string key = Str();
                    Skip();
                    if (p >= s.Length || s[p] != ':') Fail();
                    p++;
                    d[key] = Value();
                    Skip();
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    if (p < s.Length && s[p] == '}') { p++; return d; }
                    Fail();
                }
            }

            private List<object> Arr()
            {
                var l = new List<object>();
                p++;
                Skip();
                if (p < s.Length && s[p] == ']') { p++; return l; }
                while (true)
                {
                    l.Add(Value());
                    Skip();
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    if (p < s.Length && s[p] == ']') { p++; return l; }
                    Fail();
                }
            }

            private string Str()
            {
                var sb = new StringBuilder();
                p++;
                while (true)
                {
                    if (p >= s.Length) Fail();
                    char c = s[p++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (p >= s.Length) Fail();
                    char e = s[p++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (p + 4 > s.Length) Fail();
                            sb.Append((char)int.Parse(s.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            p += 4;
                            break;
                        default: sb.Append(e); break;
                    }
                }
            }
        }
    }
}
