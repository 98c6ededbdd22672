// Stand-in for UnityEngine.JsonUtility (Unity engine), written from the game's calls.
// Follows Unity's serialiser rules: public instance fields (or [SerializeField] ones) in declaration
// order, base class first; [NonSerialized], static, const and readonly fields and properties skipped;
// nested [Serializable] classes and structs as objects; no nulls written. Floats are written the way
// Unity's writer does (shortest round-trip digits, "1.0" for whole numbers, NaN/Infinity bare).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeFieldAttribute : Attribute { }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var type = obj.GetType();
            if (IsEngineObject(type) && !IsScriptObject(type))
                throw new ArgumentException("JsonUtility.ToJson does not support engine types.");
            var meta = RootMeta(type);
            if (meta == null) return "{}";
            var writer = new Writer(prettyPrint);
            writer.WriteValue(obj, meta, 0);
            return writer.ToString();
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default : (T)result;
        }

        public static object FromJson(string json, Type type)
        {
            // Unity returns null for null or empty text (the game relies on it: FromJson(...) ?? new X()).
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsAbstract || type.IsInterface || IsEngineObject(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            Node root = Parser.Parse(json);
            var meta = RootMeta(type);
            if (meta == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            object target = Create(meta);
            if (ReadValue(root, meta, target, 0, out object result)) return result;
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            var type = objectToOverwrite.GetType();
            if (IsEngineObject(type) && !IsScriptObject(type))
                throw new ArgumentException("Engine types cannot be overwritten from JSON outside of the Editor.");
            Node root = Parser.Parse(json);
            var meta = RootMeta(type);
            if (meta == null) return;
            if (meta.Kind == Kind.Object)
                Populate(objectToOverwrite, meta, root, 0);
            else if (meta.Kind == Kind.Curve)
                ReadCurveInto(root, objectToOverwrite);
            else if (meta.Kind == Kind.Gradient)
                ReadGradientInto(root, objectToOverwrite);
        }

        // ------------------------------------------------------------------ type model

        const int MaxDepth = 10;

        enum Kind { Unsupported, Bool, Int, UInt, Char, Float, Double, String, Enum, Array, List, Object, Curve, Gradient, EngineRef }

        sealed class Meta
        {
            public Kind Kind;
            public Type Type;
            public Meta Elem;          // arrays and lists
            public bool Unsigned;      // enums with an unsigned underlying type
            bool ctorLooked;
            ConstructorInfo ctor;
            FieldEntry[] fields;

            public bool IsClassObject => Kind == Kind.Object && !Type.IsValueType;
            public bool Deep => IsClassObject || ((Kind == Kind.Array || Kind == Kind.List) && Elem.IsClassObject);
            public FieldEntry[] Fields => fields ??= BuildFields(Type);

            public ConstructorInfo Ctor
            {
                get
                {
                    if (!ctorLooked)
                    {
                        ctor = Type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        ctorLooked = true;
                    }
                    return ctor;
                }
            }
        }

        sealed class FieldEntry
        {
            public FieldInfo Info;
            public string Name;
            public Meta Meta;
        }

        static readonly ConcurrentDictionary<Type, Meta> metas = new ConcurrentDictionary<Type, Meta>();
        static readonly ConcurrentDictionary<Type, Meta> roots = new ConcurrentDictionary<Type, Meta>();

        static Meta MetaOf(Type type) => metas.GetOrAdd(type, Classify);

        static Meta Classify(Type t)
        {
            var m = new Meta { Type = t, Kind = Kind.Unsupported };
            if (t == typeof(bool)) m.Kind = Kind.Bool;
            else if (t == typeof(sbyte) || t == typeof(short) || t == typeof(int) || t == typeof(long)) m.Kind = Kind.Int;
            else if (t == typeof(byte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong)) m.Kind = Kind.UInt;
            else if (t == typeof(char)) m.Kind = Kind.Char;
            else if (t == typeof(float)) m.Kind = Kind.Float;
            else if (t == typeof(double)) m.Kind = Kind.Double;
            else if (t == typeof(string)) m.Kind = Kind.String;
            else if (t.IsEnum)
            {
                m.Kind = Kind.Enum;
                var u = Enum.GetUnderlyingType(t);
                m.Unsigned = u == typeof(byte) || u == typeof(ushort) || u == typeof(uint) || u == typeof(ulong);
            }
            else if (t.IsArray)
            {
                var e = t.GetElementType();
                if (t == e.MakeArrayType())
                {
                    var em = MetaOf(e);
                    if (ElementOk(em)) { m.Kind = Kind.Array; m.Elem = em; }
                }
            }
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var em = MetaOf(t.GetGenericArguments()[0]);
                if (ElementOk(em)) { m.Kind = Kind.List; m.Elem = em; }
            }
            else if (t.FullName == "UnityEngine.AnimationCurve") m.Kind = Kind.Curve;
            else if (t.FullName == "UnityEngine.Gradient") m.Kind = Kind.Gradient;
            else if (IsEngineObject(t)) m.Kind = Kind.EngineRef;
            else if (t.IsValueType)
            {
                bool system = IsSystemType(t);
                bool nullable = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
                if (!t.IsPrimitive && !system && !nullable && !t.ContainsGenericParameters &&
                    (HasSerializable(t) || IsUnityNamespace(t)))
                    m.Kind = Kind.Object;
            }
            else if (t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && !typeof(Delegate).IsAssignableFrom(t)
                     && !IsSystemType(t) && HasSerializable(t))
                m.Kind = Kind.Object;
            return m;
        }

        static bool ElementOk(Meta em) =>
            em.Kind != Kind.Unsupported && em.Kind != Kind.Array && em.Kind != Kind.List;

        // The root may be any plain class or struct (Unity does not ask for [Serializable] there),
        // a MonoBehaviour or ScriptableObject; primitives, strings and collections give "{}".
        static Meta RootMeta(Type t) => roots.GetOrAdd(t, type =>
        {
            var m = MetaOf(type);
            switch (m.Kind)
            {
                case Kind.Object:
                case Kind.Curve:
                case Kind.Gradient:
                    return m;
                case Kind.Unsupported:
                case Kind.EngineRef:
                    if (type.IsPrimitive || type.IsPointer || type.IsAbstract || type.ContainsGenericParameters ||
                        typeof(Delegate).IsAssignableFrom(type) || IsSystemType(type))
                        return null;
                    if (m.Kind == Kind.EngineRef && !IsScriptObject(type)) return null;
                    return new Meta { Type = type, Kind = Kind.Object };
                default:
                    return null;
            }
        });

#pragma warning disable SYSLIB0050 // [Serializable] and [NonSerialized] are exactly Unity's markers
        static bool HasSerializable(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0;

        static bool IsNonSerialized(FieldInfo f) => f.IsNotSerialized;
#pragma warning restore SYSLIB0050

        static bool IsUnityNamespace(Type t)
        {
            var ns = t.Namespace;
            return ns != null && (ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal));
        }

        static bool IsSystemType(Type t)
        {
            var ns = t.Namespace;
            return ns != null && (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal) || ns.StartsWith("Microsoft.", StringComparison.Ordinal));
        }

        static bool DerivesFrom(Type t, string fullName)
        {
            for (var b = t; b != null; b = b.BaseType)
                if (b.FullName == fullName) return true;
            return false;
        }

        static bool IsEngineObject(Type t) => !t.IsValueType && DerivesFrom(t, "UnityEngine.Object");

        static bool IsScriptObject(Type t) =>
            DerivesFrom(t, "UnityEngine.MonoBehaviour") || DerivesFrom(t, "UnityEngine.ScriptableObject");

        static bool HasSerializeField(FieldInfo f)
        {
            foreach (var a in f.CustomAttributes)
            {
                var n = a.AttributeType.Name;
                if (n == "SerializeFieldAttribute" || n == "SerializeField") return true;
            }
            return false;
        }

        static FieldEntry[] BuildFields(Type type)
        {
            // The type itself, then its bases up to (not including) System.Object/ValueType or a
            // UnityEngine base class (MonoBehaviour, ScriptableObject...), written base first.
            var chain = new List<Type> { type };
            for (var b = type.BaseType; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
            {
                if (IsUnityNamespace(b) || IsSystemType(b)) break;
                chain.Add(b);
            }
            chain.Reverse();
            var list = new List<FieldEntry>();
            foreach (var t in chain)
            {
                var declared = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                Array.Sort(declared, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                foreach (var f in declared)
                {
                    if (f.IsStatic || f.IsLiteral || f.IsInitOnly || IsNonSerialized(f)) continue;
                    if (!f.IsPublic && !HasSerializeField(f)) continue;
                    var fm = MetaOf(f.FieldType);
                    if (fm.Kind == Kind.Unsupported) continue;
                    list.Add(new FieldEntry { Info = f, Name = f.Name, Meta = fm });
                }
            }
            return list.ToArray();
        }

        static object Create(Meta meta)
        {
            var t = meta.Type;
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = meta.Ctor;
            if (ctor == null) return RuntimeHelpers.GetUninitializedObject(t);
            try { return ctor.Invoke(null); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // ------------------------------------------------------------------ member access (engine types by name)

        static object GetMember(object o, string name)
        {
            if (o == null) return null;
            var t = o.GetType();
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public);
            if (f != null) return f.GetValue(o);
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (p != null && p.CanRead && p.GetIndexParameters().Length == 0) return p.GetValue(o);
            return null;
        }

        static Type MemberType(Type t, string name)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public);
            if (f != null) return f.FieldType;
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            return p?.PropertyType;
        }

        // o must be a reference or a boxed struct; values are converted to the member's type.
        static void SetMember(object o, string name, object value)
        {
            var t = o.GetType();
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public);
            Type target;
            if (f != null) target = f.FieldType;
            else
            {
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (p == null || !p.CanWrite || p.GetIndexParameters().Length != 0) return;
                target = p.PropertyType;
                p.SetValue(o, ConvertTo(value, target));
                return;
            }
            if (f.IsInitOnly || f.IsLiteral) return;
            f.SetValue(o, ConvertTo(value, target));
        }

        static object ConvertTo(object value, Type target)
        {
            if (value == null || target.IsInstanceOfType(value)) return value;
            if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        static float GetFloat(object o, string name)
        {
            var v = GetMember(o, name);
            return v == null ? 0f : Convert.ToSingle(v, CultureInfo.InvariantCulture);
        }

        static int GetInt(object o, string name, int fallback)
        {
            var v = GetMember(o, name);
            return v == null ? fallback : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ writing

        sealed class Writer
        {
            readonly StringBuilder sb = new StringBuilder(256);
            readonly bool pretty;
            readonly List<bool> first = new List<bool>();
            int indent;

            public Writer(bool pretty) { this.pretty = pretty; }

            public override string ToString() => sb.ToString();

            void NewLine()
            {
                sb.Append('\n');
                sb.Append(' ', indent * 4);
            }

            public void Begin(char c)
            {
                sb.Append(c);
                first.Add(true);
                indent++;
            }

            public void End(char c)
            {
                bool empty = first[first.Count - 1];
                first.RemoveAt(first.Count - 1);
                indent--;
                if (!empty && pretty) NewLine();
                sb.Append(c);
            }

            public void Item()
            {
                int i = first.Count - 1;
                if (first[i]) first[i] = false;
                else sb.Append(',');
                if (pretty) NewLine();
            }

            public void Key(string name)
            {
                Item();
                WriteString(name);
                sb.Append(pretty ? ": " : ":");
            }

            public void Raw(string s) => sb.Append(s);

            public void WriteFloat(float f) => sb.Append(FormatFloat(f));

            public void WriteString(string s)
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
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                            else sb.Append(c);
                            break;
                    }
                }
                sb.Append('"');
            }

            public void WriteValue(object v, Meta m, int depth)
            {
                var inv = CultureInfo.InvariantCulture;
                switch (m.Kind)
                {
                    case Kind.Bool: sb.Append((bool)v ? "true" : "false"); break;
                    case Kind.Int: sb.Append(Convert.ToInt64(v, inv).ToString(inv)); break;
                    case Kind.UInt: sb.Append(Convert.ToUInt64(v, inv).ToString(inv)); break;
                    case Kind.Char: sb.Append(((int)(char)v).ToString(inv)); break;
                    case Kind.Float: sb.Append(FormatFloat((float)v)); break;
                    case Kind.Double: sb.Append(FormatDouble((double)v)); break;
                    case Kind.String: WriteString((string)v ?? ""); break;
                    case Kind.Enum:
                        sb.Append(m.Unsigned ? Convert.ToUInt64(v, inv).ToString(inv) : Convert.ToInt64(v, inv).ToString(inv));
                        break;
                    case Kind.Array:
                    case Kind.List:
                        Begin('[');
                        if (v is IEnumerable items)
                            foreach (var item in items)
                            {
                                Item();
                                WriteValue(item, m.Elem, depth);
                            }
                        End(']');
                        break;
                    case Kind.Object:
                        if (v == null)
                        {
                            // Unity has no null for serialisable classes: write one with default values.
                            try { v = Create(m); }
                            catch { Raw("{}"); break; }
                        }
                        WriteObject(v, m, depth);
                        break;
                    case Kind.Curve: WriteCurve(this, v); break;
                    case Kind.Gradient: WriteGradient(this, v); break;
                    case Kind.EngineRef:
                        Begin('{');
                        Key("instanceID");
                        int id = 0;
                        if (v != null)
                        {
                            var mi = v.GetType().GetMethod("GetInstanceID", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                            if (mi != null && mi.ReturnType == typeof(int)) id = (int)mi.Invoke(v, null);
                        }
                        sb.Append(id.ToString(CultureInfo.InvariantCulture));
                        End('}');
                        break;
                }
            }

            void WriteObject(object o, Meta m, int depth)
            {
                Begin('{');
                foreach (var f in m.Fields)
                {
                    if (f.Meta.Deep && depth + 1 > MaxDepth) continue; // Unity's depth limit of 10
                    Key(f.Name);
                    WriteValue(f.Info.GetValue(o), f.Meta, depth + 1);
                }
                End('}');
            }
        }

        // Unity's JSON writer (rapidjson) prints the shortest round-trip digits, with ".0" on whole
        // numbers, plain decimals for exponents -6..21 and "1.5e-7" style otherwise.
        static string FormatFloat(float f)
        {
            if (float.IsNaN(f)) return "NaN";
            if (float.IsPositiveInfinity(f)) return "Infinity";
            if (float.IsNegativeInfinity(f)) return "-Infinity";
            bool negative = f < 0 || (f == 0 && float.IsNegative(f));
            return Prettify(Math.Abs(f).ToString("R", CultureInfo.InvariantCulture), negative);
        }

        static string FormatDouble(double d)
        {
            if (double.IsNaN(d)) return "NaN";
            if (double.IsPositiveInfinity(d)) return "Infinity";
            if (double.IsNegativeInfinity(d)) return "-Infinity";
            bool negative = d < 0 || (d == 0 && double.IsNegative(d));
            return Prettify(Math.Abs(d).ToString("R", CultureInfo.InvariantCulture), negative);
        }

        static string Prettify(string r, bool negative)
        {
            // r is a non-negative round-trip string such as "123.45", "1E-07" or "1.5E+30".
            int exp = 0;
            int e = r.IndexOfAny(new[] { 'E', 'e' });
            string mant = r;
            if (e >= 0)
            {
                exp = int.Parse(r.Substring(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                mant = r.Substring(0, e);
            }
            int dot = mant.IndexOf('.');
            string intPart = dot >= 0 ? mant.Substring(0, dot) : mant;
            string fracPart = dot >= 0 ? mant.Substring(dot + 1) : "";
            string digits = intPart + fracPart;
            int kk = intPart.Length + exp; // position of the decimal point relative to digits
            int lead = 0;
            while (lead < digits.Length && digits[lead] == '0') lead++;
            digits = digits.Substring(lead);
            kk -= lead;
            digits = digits.TrimEnd('0');
            var sb = new StringBuilder(24);
            if (negative) sb.Append('-');
            if (digits.Length == 0) return sb.Append("0.0").ToString();
            int length = digits.Length;
            int k = kk - length;
            if (k >= 0 && kk <= 21)
            {
                sb.Append(digits).Append('0', k).Append(".0");
            }
            else if (kk > 0 && kk <= 21)
            {
                sb.Append(digits, 0, kk).Append('.').Append(digits, kk, length - kk);
            }
            else if (kk > -6 && kk <= 0)
            {
                sb.Append("0.").Append('0', -kk).Append(digits);
            }
            else
            {
                sb.Append(digits[0]);
                if (length > 1) sb.Append('.').Append(digits, 1, length - 1);
                sb.Append('e').Append((kk - 1).ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        static int WrapToInternal(object wrap)
        {
            int w = wrap == null ? 0 : Convert.ToInt32(wrap, CultureInfo.InvariantCulture);
            switch (w)
            {
                case 2: return 1;  // Loop -> repeat
                case 4: return 0;  // PingPong
                default: return 2; // Default, Once/Clamp, ClampForever -> clamp
            }
        }

        static int InternalToWrap(int i)
        {
            switch (i)
            {
                case 0: return 4;  // PingPong
                case 1: return 2;  // Loop
                default: return 8; // ClampForever (what Unity reports for a clamped curve)
            }
        }

        static void WriteCurve(Writer w, object curve)
        {
            w.Begin('{');
            w.Key("serializedVersion"); w.WriteString("2");
            w.Key("m_Curve");
            w.Begin('[');
            if (curve != null && GetMember(curve, "keys") is Array keys)
            {
                foreach (var key in keys)
                {
                    w.Item();
                    w.Begin('{');
                    w.Key("serializedVersion"); w.WriteString("3");
                    w.Key("time"); w.WriteFloat(GetFloat(key, "time"));
                    w.Key("value"); w.WriteFloat(GetFloat(key, "value"));
                    w.Key("inSlope"); w.WriteFloat(GetFloat(key, "inTangent"));
                    w.Key("outSlope"); w.WriteFloat(GetFloat(key, "outTangent"));
                    w.Key("tangentMode"); w.Raw(GetInt(key, "tangentMode", 0).ToString(CultureInfo.InvariantCulture));
                    w.Key("weightedMode"); w.Raw(GetInt(key, "weightedMode", 0).ToString(CultureInfo.InvariantCulture));
                    w.Key("inWeight"); w.WriteFloat(GetFloat(key, "inWeight"));
                    w.Key("outWeight"); w.WriteFloat(GetFloat(key, "outWeight"));
                    w.End('}');
                }
            }
            w.End(']');
            w.Key("m_PreInfinity"); w.Raw(WrapToInternal(curve == null ? null : GetMember(curve, "preWrapMode")).ToString(CultureInfo.InvariantCulture));
            w.Key("m_PostInfinity"); w.Raw(WrapToInternal(curve == null ? null : GetMember(curve, "postWrapMode")).ToString(CultureInfo.InvariantCulture));
            w.Key("m_RotationOrder"); w.Raw("4");
            w.End('}');
        }

        static ushort TimeToWord(float t)
        {
            if (!(t > 0)) t = 0;
            if (t > 1) t = 1;
            return (ushort)(t * 65535f + 0.5f);
        }

        static void WriteGradient(Writer w, object gradient)
        {
            var colorKeys = gradient == null ? null : GetMember(gradient, "colorKeys") as Array;
            var alphaKeys = gradient == null ? null : GetMember(gradient, "alphaKeys") as Array;
            int nc = Math.Min(8, colorKeys?.Length ?? 0);
            int na = Math.Min(8, alphaKeys?.Length ?? 0);
            w.Begin('{');
            w.Key("serializedVersion"); w.WriteString("2");
            for (int i = 0; i < 8; i++)
            {
                object color = i < nc ? GetMember(colorKeys.GetValue(i), "color") : null;
                w.Key("key" + i);
                w.Begin('{');
                w.Key("r"); w.WriteFloat(color == null ? 0f : GetFloat(color, "r"));
                w.Key("g"); w.WriteFloat(color == null ? 0f : GetFloat(color, "g"));
                w.Key("b"); w.WriteFloat(color == null ? 0f : GetFloat(color, "b"));
                w.Key("a"); w.WriteFloat(i < na ? GetFloat(alphaKeys.GetValue(i), "alpha") : 0f);
                w.End('}');
            }
            for (int i = 0; i < 8; i++)
            {
                w.Key("ctime" + i);
                w.Raw((i < nc ? TimeToWord(GetFloat(colorKeys.GetValue(i), "time")) : 0).ToString(CultureInfo.InvariantCulture));
            }
            for (int i = 0; i < 8; i++)
            {
                w.Key("atime" + i);
                w.Raw((i < na ? TimeToWord(GetFloat(alphaKeys.GetValue(i), "time")) : 0).ToString(CultureInfo.InvariantCulture));
            }
            w.Key("m_Mode"); w.Raw((gradient == null ? 0 : GetInt(gradient, "mode", 0)).ToString(CultureInfo.InvariantCulture));
            w.Key("m_ColorSpace"); w.Raw((gradient == null ? -1 : GetInt(gradient, "colorSpace", -1)).ToString(CultureInfo.InvariantCulture));
            w.Key("m_NumColorKeys"); w.Raw(nc.ToString(CultureInfo.InvariantCulture));
            w.Key("m_NumAlphaKeys"); w.Raw(na.ToString(CultureInfo.InvariantCulture));
            w.End('}');
        }

        // ------------------------------------------------------------------ reading

        static void Populate(object target, Meta meta, Node node, int depth)
        {
            if (node.Kind != NodeKind.Object || target == null) return;
            foreach (var f in meta.Fields)
            {
                if (!node.Props.TryGetValue(f.Name, out var value)) continue;
                object existing = f.Meta.Kind == Kind.Object || f.Meta.Kind == Kind.Curve || f.Meta.Kind == Kind.Gradient
                    ? f.Info.GetValue(target) : null;
                if (ReadValue(value, f.Meta, existing, depth + 1, out object result))
                    f.Info.SetValue(target, result);
            }
        }

        static bool ReadValue(Node n, Meta m, object existing, int depth, out object result)
        {
            result = null;
            var inv = CultureInfo.InvariantCulture;
            switch (m.Kind)
            {
                case Kind.Bool:
                    switch (n.Kind)
                    {
                        case NodeKind.Bool: result = n.Bool; return true;
                        case NodeKind.Number:
                            if (double.TryParse(n.Text, NumberStyles.Float, inv, out var d)) { result = d != 0; return true; }
                            return false;
                        case NodeKind.String:
                            var s = n.Text.Trim();
                            if (bool.TryParse(s, out var b)) { result = b; return true; }
                            if (double.TryParse(s, NumberStyles.Float, inv, out var ds)) { result = ds != 0; return true; }
                            return false;
                    }
                    return false;
                case Kind.Int:
                case Kind.UInt:
                case Kind.Char:
                case Kind.Enum:
                {
                    string text;
                    if (n.Kind == NodeKind.Number || n.Kind == NodeKind.String) text = n.Text.Trim();
                    else if (n.Kind == NodeKind.Bool) text = n.Bool ? "1" : "0";
                    else return false;
                    var target = m.Kind == Kind.Enum ? Enum.GetUnderlyingType(m.Type) : m.Type;
                    if (m.Kind == Kind.Char) target = typeof(ushort);
                    object number = ParseInteger(text, target);
                    if (number == null)
                    {
                        if (m.Kind == Kind.Enum && n.Kind == NodeKind.String && Enum.TryParse(m.Type, text, true, out object named))
                        {
                            result = named;
                            return true;
                        }
                        return false;
                    }
                    if (m.Kind == Kind.Enum) result = Enum.ToObject(m.Type, number);
                    else if (m.Kind == Kind.Char) result = (char)(ushort)number;
                    else result = number;
                    return true;
                }
                case Kind.Float:
                case Kind.Double:
                {
                    string text;
                    if (n.Kind == NodeKind.Number || n.Kind == NodeKind.String) text = n.Text.Trim();
                    else if (n.Kind == NodeKind.Bool) text = n.Bool ? "1" : "0";
                    else return false;
                    if (m.Kind == Kind.Float)
                    {
                        if (!float.TryParse(text, NumberStyles.Float, inv, out var f)) return false;
                        result = f;
                    }
                    else
                    {
                        if (!double.TryParse(text, NumberStyles.Float, inv, out var d)) return false;
                        result = d;
                    }
                    return true;
                }
                case Kind.String:
                    switch (n.Kind)
                    {
                        case NodeKind.String:
                        case NodeKind.Number: result = n.Text; return true;
                        case NodeKind.Bool: result = n.Bool ? "true" : "false"; return true;
                    }
                    return false;
                case Kind.Array:
                {
                    if (n.Kind != NodeKind.Array) return false;
                    var array = System.Array.CreateInstance(m.Elem.Type, n.Items.Count);
                    for (int i = 0; i < n.Items.Count; i++)
                        array.SetValue(ReadElement(n.Items[i], m.Elem, depth), i);
                    result = array;
                    return true;
                }
                case Kind.List:
                {
                    if (n.Kind != NodeKind.Array) return false;
                    var list = (IList)Activator.CreateInstance(m.Type, n.Items.Count);
                    for (int i = 0; i < n.Items.Count; i++)
                        list.Add(ReadElement(n.Items[i], m.Elem, depth));
                    result = list;
                    return true;
                }
                case Kind.Object:
                {
                    if (n.Kind != NodeKind.Object) return false;
                    if (depth > 64) return false;
                    object target = existing ?? Create(m);
                    Populate(target, m, n, depth);
                    result = target;
                    return true;
                }
                case Kind.Curve:
                {
                    if (n.Kind != NodeKind.Object) return false;
                    object curve = existing ?? Create(m);
                    ReadCurveInto(n, curve);
                    result = curve;
                    return true;
                }
                case Kind.Gradient:
                {
                    if (n.Kind != NodeKind.Object) return false;
                    object gradient = existing ?? Create(m);
                    ReadGradientInto(n, gradient);
                    result = gradient;
                    return true;
                }
                default:
                    return false; // engine object references cannot be resolved from JSON
            }
        }

        static object ReadElement(Node n, Meta elem, int depth)
        {
            if (ReadValue(n, elem, null, depth + 1, out object value)) return value;
            switch (elem.Kind)
            {
                case Kind.String: return "";
                case Kind.Object: return elem.Type.IsValueType ? Activator.CreateInstance(elem.Type) : Create(elem);
                case Kind.Curve:
                case Kind.Gradient: return Create(elem);
                case Kind.EngineRef: return null;
                default: return Activator.CreateInstance(elem.Type);
            }
        }

        static object ParseInteger(string text, Type target)
        {
            var inv = CultureInfo.InvariantCulture;
            bool unsigned = target == typeof(byte) || target == typeof(ushort) || target == typeof(uint) || target == typeof(ulong);
            try
            {
                if (unsigned)
                {
                    ulong u;
                    if (!ulong.TryParse(text, NumberStyles.Integer, inv, out u))
                    {
                        if (!double.TryParse(text, NumberStyles.Float, inv, out var d) || double.IsNaN(d) || d < 0 || d >= 18446744073709551616.0) return null;
                        u = (ulong)Math.Truncate(d);
                    }
                    return Convert.ChangeType(u, target, inv);
                }
                long l;
                if (!long.TryParse(text, NumberStyles.Integer, inv, out l))
                {
                    if (!double.TryParse(text, NumberStyles.Float, inv, out var d) || double.IsNaN(d) || d < -9223372036854775808.0 || d >= 9223372036854775808.0) return null;
                    l = (long)Math.Truncate(d);
                }
                return Convert.ChangeType(l, target, inv);
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        static float NodeFloat(Node n, float fallback)
        {
            if (n == null) return fallback;
            if (n.Kind == NodeKind.Number || n.Kind == NodeKind.String)
                return float.TryParse(n.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : fallback;
            if (n.Kind == NodeKind.Bool) return n.Bool ? 1 : 0;
            return fallback;
        }

        static int NodeInt(Node n, int fallback)
        {
            if (n == null) return fallback;
            if (n.Kind == NodeKind.Number || n.Kind == NodeKind.String)
            {
                var v = ParseInteger(n.Text, typeof(int));
                return v == null ? fallback : (int)v;
            }
            return fallback;
        }

        static Node Prop(Node obj, string name) =>
            obj != null && obj.Kind == NodeKind.Object && obj.Props.TryGetValue(name, out var v) ? v : null;

        static void ReadCurveInto(Node n, object curve)
        {
            if (curve == null || n.Kind != NodeKind.Object) return;
            var type = curve.GetType();
            var curveNode = Prop(n, "m_Curve");
            if (curveNode != null && curveNode.Kind == NodeKind.Array)
            {
                var keyType = MemberType(type, "keys")?.GetElementType();
                if (keyType != null)
                {
                    var keys = Array.CreateInstance(keyType, curveNode.Items.Count);
                    for (int i = 0; i < keys.Length; i++)
                    {
                        var k = curveNode.Items[i];
                        object key = Activator.CreateInstance(keyType);
                        SetMember(key, "time", NodeFloat(Prop(k, "time"), 0));
                        SetMember(key, "value", NodeFloat(Prop(k, "value"), 0));
                        SetMember(key, "inTangent", NodeFloat(Prop(k, "inSlope"), 0));
                        SetMember(key, "outTangent", NodeFloat(Prop(k, "outSlope"), 0));
                        SetMember(key, "inWeight", NodeFloat(Prop(k, "inWeight"), 1f / 3f));
                        SetMember(key, "outWeight", NodeFloat(Prop(k, "outWeight"), 1f / 3f));
                        var weighted = Prop(k, "weightedMode");
                        if (weighted != null) SetMember(key, "weightedMode", NodeInt(weighted, 0));
                        keys.SetValue(key, i);
                    }
                    SetMember(curve, "keys", keys);
                }
            }
            var pre = Prop(n, "m_PreInfinity");
            if (pre != null) SetMember(curve, "preWrapMode", InternalToWrap(NodeInt(pre, 2)));
            var post = Prop(n, "m_PostInfinity");
            if (post != null) SetMember(curve, "postWrapMode", InternalToWrap(NodeInt(post, 2)));
        }

        static void ReadGradientInto(Node n, object gradient)
        {
            if (gradient == null || n.Kind != NodeKind.Object) return;
            var type = gradient.GetType();
            var colorKeyType = MemberType(type, "colorKeys")?.GetElementType();
            var alphaKeyType = MemberType(type, "alphaKeys")?.GetElementType();
            if (colorKeyType == null || alphaKeyType == null) return;
            var colorType = MemberType(colorKeyType, "color");
            int nc = Math.Max(0, Math.Min(8, NodeInt(Prop(n, "m_NumColorKeys"), 2)));
            int na = Math.Max(0, Math.Min(8, NodeInt(Prop(n, "m_NumAlphaKeys"), 2)));
            var colorKeys = Array.CreateInstance(colorKeyType, nc);
            for (int i = 0; i < nc; i++)
            {
                var kn = Prop(n, "key" + i);
                object key = Activator.CreateInstance(colorKeyType);
                if (colorType != null)
                {
                    object color = Activator.CreateInstance(colorType);
                    SetMember(color, "r", NodeFloat(Prop(kn, "r"), 0));
                    SetMember(color, "g", NodeFloat(Prop(kn, "g"), 0));
                    SetMember(color, "b", NodeFloat(Prop(kn, "b"), 0));
                    SetMember(color, "a", 1f);
                    SetMember(key, "color", color);
                }
                SetMember(key, "time", NodeInt(Prop(n, "ctime" + i), 0) / 65535f);
                colorKeys.SetValue(key, i);
            }
            var alphaKeys = Array.CreateInstance(alphaKeyType, na);
            for (int i = 0; i < na; i++)
            {
                object key = Activator.CreateInstance(alphaKeyType);
                SetMember(key, "alpha", NodeFloat(Prop(Prop(n, "key" + i), "a"), 0));
                SetMember(key, "time", NodeInt(Prop(n, "atime" + i), 0) / 65535f);
                alphaKeys.SetValue(key, i);
            }
            var setKeys = type.GetMethod("SetKeys", BindingFlags.Instance | BindingFlags.Public, null, new[] { colorKeys.GetType(), alphaKeys.GetType() }, null);
            if (setKeys != null) setKeys.Invoke(gradient, new object[] { colorKeys, alphaKeys });
            else
            {
                SetMember(gradient, "colorKeys", colorKeys);
                SetMember(gradient, "alphaKeys", alphaKeys);
            }
            var mode = Prop(n, "m_Mode");
            if (mode != null) SetMember(gradient, "mode", NodeInt(mode, 0));
            var space = Prop(n, "m_ColorSpace");
            if (space != null && MemberType(type, "colorSpace") != null) SetMember(gradient, "colorSpace", NodeInt(space, -1));
        }

        // ------------------------------------------------------------------ JSON text reader

        enum NodeKind { Null, Bool, Number, String, Array, Object }

        sealed class Node
        {
            public NodeKind Kind;
            public string Text;
            public bool Bool;
            public List<Node> Items;
            public Dictionary<string, Node> Props;
        }

        sealed class Parser
        {
            readonly string s;
            int p;

            Parser(string s) { this.s = s; }

            public static Node Parse(string json)
            {
                var parser = new Parser(json);
                parser.SkipSpace();
                if (parser.p < json.Length && json[parser.p] == '\uFEFF') { parser.p++; parser.SkipSpace(); }
                if (parser.p >= json.Length) throw Error("The document is empty.");
                if (json[parser.p] != '{')
                {
                    if (json[parser.p] == '[' || json[parser.p] == '"' || json[parser.p] == '-' || char.IsDigit(json[parser.p]) ||
                        json[parser.p] == 't' || json[parser.p] == 'f' || json[parser.p] == 'n')
                    {
                        parser.ParseValue(0);
                        parser.SkipSpace();
                        if (parser.p == json.Length) throw new ArgumentException("JSON must represent an object type.");
                    }
                    throw Error("Invalid value.");
                }
                var root = parser.ParseValue(0);
                parser.SkipSpace();
                if (parser.p != json.Length) throw Error("The document root must not be followed by other values.");
                return root;
            }

            static ArgumentException Error(string what) => new ArgumentException("JSON parse error: " + what);

            void SkipSpace()
            {
                while (p < s.Length)
                {
                    char c = s[p];
                    if (c == ' ' || c == '\t' || c == '\n' || c == '\r') p++;
                    else break;
                }
            }

            bool Match(string word)
            {
                if (string.CompareOrdinal(s, p, word, 0, word.Length) == 0) { p += word.Length; return true; }
                return false;
            }

            Node ParseValue(int depth)
            {
                if (depth > 512) throw Error("Nesting too deep.");
                SkipSpace();
                if (p >= s.Length) throw Error("Invalid value.");
                char c = s[p];
                switch (c)
                {
                    case '{': return ParseObject(depth);
                    case '[': return ParseArray(depth);
                    case '"': return new Node { Kind = NodeKind.String, Text = ParseString() };
                    case 't': if (Match("true")) return new Node { Kind = NodeKind.Bool, Bool = true }; break;
                    case 'f': if (Match("false")) return new Node { Kind = NodeKind.Bool, Bool = false }; break;
                    case 'n': if (Match("null")) return new Node { Kind = NodeKind.Null }; break;
                    case 'N': if (Match("NaN")) return new Node { Kind = NodeKind.Number, Text = "NaN" }; break;
                    case 'I': if (Match("Infinity")) return new Node { Kind = NodeKind.Number, Text = "Infinity" }; break;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return ParseNumber();
                        break;
                }
                throw Error("Invalid value.");
            }

            Node ParseNumber()
            {
                int start = p;
                if (s[p] == '-')
                {
                    p++;
                    if (Match("Infinity")) return new Node { Kind = NodeKind.Number, Text = "-Infinity" };
                }
                int digits = 0;
                while (p < s.Length && s[p] >= '0' && s[p] <= '9') { p++; digits++; }
                if (digits == 0) throw Error("Invalid value.");
                if (p < s.Length && s[p] == '.')
                {
                    p++;
                    int frac = 0;
                    while (p < s.Length && s[p] >= '0' && s[p] <= '9') { p++; frac++; }
                    if (frac == 0) throw Error("Missing fraction part in number.");
                }
                if (p < s.Length && (s[p] == 'e' || s[p] == 'E'))
                {
                    p++;
                    if (p < s.Length && (s[p] == '+' || s[p] == '-')) p++;
                    int exp = 0;
                    while (p < s.Length && s[p] >= '0' && s[p] <= '9') { p++; exp++; }
                    if (exp == 0) throw Error("Missing exponent in number.");
                }
                return new Node { Kind = NodeKind.Number, Text = s.Substring(start, p - start) };
            }

            string ParseString()
            {
                p++; // opening quote
                StringBuilder sb = null;
                int runStart = p;
                while (true)
                {
                    if (p >= s.Length) throw Error("Missing a closing quotation mark in string.");
                    char c = s[p];
                    if (c == '"')
                    {
                        string tail = s.Substring(runStart, p - runStart);
                        p++;
                        return sb == null ? tail : sb.Append(tail).ToString();
                    }
                    if (c == '\\')
                    {
                        sb ??= new StringBuilder();
                        sb.Append(s, runStart, p - runStart);
                        p++;
                        if (p >= s.Length) throw Error("Invalid escape character in string.");
                        char e = s[p++];
                        switch (e)
                        {
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'u':
                                if (p + 4 > s.Length || !int.TryParse(s.AsSpan(p, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                                    throw Error("Incorrect hex digit after \\u escape in string.");
                                sb.Append((char)code);
                                p += 4;
                                break;
                            default: throw Error("Invalid escape character in string.");
                        }
                        runStart = p;
                        continue;
                    }
                    if (c < 0x20) throw Error("Invalid encoding in string.");
                    p++;
                }
            }

            Node ParseArray(int depth)
            {
                p++;
                var node = new Node { Kind = NodeKind.Array, Items = new List<Node>() };
                SkipSpace();
                if (p < s.Length && s[p] == ']') { p++; return node; }
                while (true)
                {
                    node.Items.Add(ParseValue(depth + 1));
                    SkipSpace();
                    if (p >= s.Length) throw Error("Missing a comma or ']' after an array element.");
                    if (s[p] == ',') { p++; continue; }
                    if (s[p] == ']') { p++; return node; }
                    throw Error("Missing a comma or ']' after an array element.");
                }
            }

            Node ParseObject(int depth)
            {
                p++;
                var node = new Node { Kind = NodeKind.Object, Props = new Dictionary<string, Node>(StringComparer.Ordinal) };
                SkipSpace();
                if (p < s.Length && s[p] == '}') { p++; return node; }
                while (true)
                {
                    SkipSpace();
                    if (p >= s.Length || s[p] != '"') throw Error("Missing a name for object member.");
                    string key = ParseString();
                    SkipSpace();
                    if (p >= s.Length || s[p] != ':') throw Error("Missing a colon after a name of object member.");
                    p++;
                    node.Props[key] = ParseValue(depth + 1);
                    SkipSpace();
                    if (p >= s.Length) throw Error("Missing a comma or '}' after an object member.");
                    if (s[p] == ',') { p++; continue; }
                    if (s[p] == '}') { p++; return node; }
                    throw Error("Missing a comma or '}' after an object member.");
                }
            }
        }
    }
}
