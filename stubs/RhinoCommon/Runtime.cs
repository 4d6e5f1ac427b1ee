// Stand-in for the Rhino host's SDK (RhinoCommon): CommonObject and its JSON form, math helpers,
// units. The JSON and file formats are this stand-in's own (fields by name, "$t" for the class).
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        /// <summary>
        /// IsValid is fixed at true in this stub, while RhinoCommon checks the native object that
        /// the instance wraps.
        /// </summary>
        public virtual bool IsValid => true;
        /// <summary>
        /// The options argument is ignored here, while RhinoCommon uses it to shape what it writes.
        /// </summary>
        public string ToJSON(FileIO.SerializationOptions? options) => Ser.Write(this)!.ToJsonString();
        public static CommonObject? FromJSON(string json)
        {
            try { return Ser.Read(JsonNode.Parse(json), typeof(object)) as CommonObject; }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or ArgumentException) { return null; }
        }
        /// <summary>
        /// Dispose does nothing in this stub, while RhinoCommon's Dispose releases the native
        /// object behind the instance.
        /// </summary>
        public void Dispose() { }
    }

    public static class HostUtils
    {
        public static bool RunningInDarkMode { get; set; }
    }

    internal static class Ser
    {
        static readonly JsonSerializerOptions Opts = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
        static readonly Dictionary<Type, FieldInfo[]> Cache = new();

        static FieldInfo[] Fields(Type t)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(t, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                    list.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.Attributes & FieldAttributes.NotSerialized) == 0 && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
                return Cache[t] = list.ToArray();
            }
        }

        static bool IsScalar(Type t) => t.IsPrimitive || t == typeof(string) || t == typeof(Guid) || t == typeof(DateTime) || t == typeof(decimal);

        public static JsonNode? Write(object? o)
        {
            if (o is null) return null;
            var t = o.GetType();
            if (IsScalar(t)) return JsonSerializer.SerializeToNode(o, t, Opts);
            if (t.IsEnum) return JsonValue.Create(o.ToString());
            if (o is Color c) return JsonValue.Create(c.ToArgb());
            if (o is IDictionary d)
            {
                var jo = new JsonObject();
                foreach (DictionaryEntry e in d) jo[(string)e.Key] = Write(e.Value);
                return jo;
            }
            if (o is IList l) return new JsonArray(l.Cast<object?>().Select(Write).ToArray());
            var obj = new JsonObject();
            if (!t.IsValueType) obj["$t"] = t.FullName;
            foreach (var f in Fields(t)) obj[f.Name] = Write(f.GetValue(o));
            return obj;
        }

        public static object? Read(JsonNode? n, Type t)
        {
            if (n is null) return null;
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (IsScalar(t)) return n.Deserialize(t, Opts);
            if (t.IsEnum) return Enum.Parse(t, n.GetValue<string>());
            if (t == typeof(Color)) return Color.FromArgb(n.GetValue<int>());
            if (n is JsonArray a)
            {
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(t.GetElementType()!, a.Count);
                    for (int i = 0; i < a.Count; i++) arr.SetValue(Read(a[i], t.GetElementType()!), i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(t)!;
                var et = t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object);
                foreach (var x in a) list.Add(Read(x, et));
                return list;
            }
            if (n is JsonValue v)
                return v.GetValueKind() switch
                {
                    JsonValueKind.String => v.GetValue<string>(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => v.Deserialize<double>(Opts),
                };
            var jo = (JsonObject)n;
            if (jo["$t"] is JsonNode tn)
            {
                var name = tn.GetValue<string>();
                t = typeof(Ser).Assembly.GetType(name) ?? throw new JsonException("Unknown type " + name);
            }
            else if (typeof(IDictionary).IsAssignableFrom(t))
            {
                var d = (IDictionary)Activator.CreateInstance(t)!;
                var vt = t.IsGenericType ? t.GetGenericArguments()[1] : typeof(object);
                foreach (var kv in jo) d[kv.Key] = Read(kv.Value, vt);
                return d;
            }
            var o = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is null
                ? (t.IsValueType ? Activator.CreateInstance(t)! : RuntimeHelpers.GetUninitializedObject(t))
                : Activator.CreateInstance(t, true)!;
            foreach (var f in Fields(t))
                if (jo.TryGetPropertyValue(f.Name, out var fv)) f.SetValue(o, Read(fv, f.FieldType));
            return o;
        }

        public static void Copy(object from, object to) { foreach (var f in Fields(to.GetType())) f.SetValue(to, f.GetValue(from)); }

        public static T Clone<T>(T o) => (T)Read(JsonNode.Parse(Write(o)!.ToJsonString()), o!.GetType())!;
    }
}

namespace Rhino.Collections
{
    /// <summary>
    /// Holds string values only, unlike RhinoCommon's ArchivableDictionary, which stores many value
    /// types under its string keys.
    /// </summary>
    public class ArchivableDictionary
    {
        readonly Dictionary<string, string> _d = new();
        public int Count => _d.Count;
        public IEnumerable<string> Keys => _d.Keys;
        public bool ContainsKey(string key) => _d.ContainsKey(key);
        public bool Remove(string key) => _d.Remove(key);
        public void Clear() => _d.Clear();
        public bool Set(string key, string value) { _d[key] = value; return true; }
        public string GetString(string key) => _d[key];
        public string GetString(string key, string? defaultValue) => _d.TryGetValue(key, out var v) ? v : defaultValue!;
        public bool TryGetString(string key, out string value) => _d.TryGetValue(key, out value!);
    }
}

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0, Angstroms = 12, Nanometers = 13, Microns = 1, Millimeters = 2, Centimeters = 3, Decimeters = 14, Meters = 4,
        Dekameters = 15, Hectometers = 16, Kilometers = 5, Megameters = 17, Gigameters = 18, Microinches = 6, Mils = 7,
        Inches = 8, Feet = 9, Yards = 19, Miles = 10, PrinterPoints = 20, PrinterPicas = 21, NauticalMiles = 22,
        Astronomical = 23, LightYears = 24, Parsecs = 25, CustomUnits = 11, Unset = 255,
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const float UnsetSingle = -1.234321e+38f;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119384765625e-8;
        public static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180;
        public static double ToDegrees(double radians) => radians * 180 / Math.PI;

        static double Meters(UnitSystem u) => u switch
        {
            UnitSystem.Angstroms => 1e-10, UnitSystem.Nanometers => 1e-9, UnitSystem.Microns => 1e-6, UnitSystem.Millimeters => 1e-3,
            UnitSystem.Centimeters => 1e-2, UnitSystem.Decimeters => 0.1, UnitSystem.Dekameters => 10, UnitSystem.Hectometers => 100,
            UnitSystem.Kilometers => 1e3, UnitSystem.Megameters => 1e6, UnitSystem.Gigameters => 1e9, UnitSystem.Microinches => 2.54e-8,
            UnitSystem.Mils => 2.54e-5, UnitSystem.Inches => 0.0254, UnitSystem.Feet => 0.3048, UnitSystem.Yards => 0.9144,
            UnitSystem.Miles => 1609.344, UnitSystem.PrinterPoints => 0.0254 / 72, UnitSystem.PrinterPicas => 0.0254 / 6,
            UnitSystem.NauticalMiles => 1852, UnitSystem.Astronomical => 1.495978707e11, UnitSystem.LightYears => 9.4607304725808e15,
            UnitSystem.Parsecs => 3.0856775814913673e16, _ => 1,
        };

        public static double UnitScale(UnitSystem from, UnitSystem to) =>
            from is UnitSystem.None or UnitSystem.Unset or UnitSystem.CustomUnits || to is UnitSystem.None or UnitSystem.Unset or UnitSystem.CustomUnits ? 1 : Meters(from) / Meters(to);
    }
}
