// Stand-in for Grasshopper (Rhino's visual programming host): data types, parameters, the special
// input objects (slider, panel, toggle) and a small catalog of components that compute for real.
using System.Drawing;
using System.Globalization;
using System.Text.Json.Nodes;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        string TypeName { get; }
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo(T value) => Value = value;
        public T Value { get; set; }
        public abstract string TypeName { get; }
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
    }

    public sealed class GH_Number(double value) : GH_Goo<double>(value) { public override string TypeName => "Number"; }
    public sealed class GH_Boolean(bool value) : GH_Goo<bool>(value) { public override string TypeName => "Boolean"; }
    public sealed class GH_String(string value) : GH_Goo<string>(value) { public override string TypeName => "Text"; }

    public sealed class GH_Point(Point3d value) : GH_Goo<Point3d>(value)
    {
        public override string TypeName => "Point";
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{{{Value.X}, {Value.Y}, {Value.Z}}}");
    }

    public sealed class GH_Line(Line value) : GH_Goo<Line>(value)
    {
        public override string TypeName => "Line";
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"Line (L:{Value.Length:0.###})");
    }

    internal static class GH_Convert
    {
        internal static IGH_Goo ToGoo(object value) => value switch
        {
            IGH_Goo goo => goo,
            bool b => new GH_Boolean(b),
            string s => new GH_String(s),
            Point3d p => new GH_Point(p),
            Line l => new GH_Line(l),
            _ => new GH_Number(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        };

        internal static T? To<T>(IGH_Goo goo) where T : class, IGH_Goo => goo as T ?? (T?)(typeof(T).Name switch
        {
            nameof(GH_String) => new GH_String(goo.ToString() ?? ""),
            nameof(GH_Number) => goo switch
            {
                GH_Boolean b => new GH_Number(b.Value ? 1 : 0),
                GH_String s when double.TryParse(s.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => new GH_Number(d),
                _ => null,
            },
            nameof(GH_Boolean) => goo switch
            {
                GH_Number n => new GH_Boolean(n.Value != 0),
                GH_String s when bool.TryParse(s.Value, out var b) => new GH_Boolean(b),
                _ => null,
            },
            nameof(GH_Point) => goo is GH_String s && ParsePoint(s.Value) is { } p ? new GH_Point(p) : null,
            _ => (IGH_Goo?)null,
        });

        static Point3d? ParsePoint(string text)
        {
            var parts = text.Trim('{', '}', ' ').Split(',');
            var values = parts.Select(t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
            return values.Length == 3 && !values.Any(double.IsNaN) ? new Point3d(values[0], values[1], values[2]) : null;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public sealed class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number()
        {
            Name = "Number"; NickName = "Num"; Description = "Contains a collection of floating point numbers";
            Category = "Params"; SubCategory = "Primitive";
        }

        internal override void Write(JsonObject o) =>
            o["data"] = new JsonArray(PersistentData.AllData(true).Select(n => (JsonNode)n.Value).ToArray());

        internal override void Read(JsonObject o)
        {
            PersistentData.Clear();
            foreach (var n in o["data"]?.AsArray() ?? new JsonArray()) PersistentData.Append(new GH_Number((double)n!));
        }
    }

    public sealed class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point()
        {
            Name = "Point"; NickName = "Pt"; Description = "Contains a collection of three-dimensional points";
            Category = "Params"; SubCategory = "Geometry";
        }
    }

    public sealed class Param_Line : GH_PersistentParam<GH_Line>
    {
        public Param_Line()
        {
            Name = "Line"; NickName = "L"; Description = "Contains a collection of line segments";
            Category = "Params"; SubCategory = "Geometry";
        }
    }
}

namespace Grasshopper.GUI.Base
{
    public class GH_SliderBase
    {
        decimal _minimum, _maximum = 1, _value = 0.5m;
        public decimal Minimum { get => _minimum; set { _minimum = value; Value = _value; } }
        public decimal Maximum { get => _maximum; set { _maximum = value; Value = _value; } }
        public decimal Value
        {
            get => _value;
            // Setting a value here only clamps it between the smaller and larger of Minimum and
            // Maximum (0.5 with the defaults). Grasshopper's slider also rounds the value to its
            // decimal places and its integer, even or odd mode, and this stub has neither.
            set => _value = Math.Clamp(value, Math.Min(_minimum, _maximum), Math.Max(_minimum, _maximum));
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public sealed class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider()
        {
            Name = "Number Slider"; Description = "Numeric slider for single values";
            Category = "Params"; SubCategory = "Input";
        }

        public GH_SliderBase Slider { get; } = new();

        public bool SetSliderValue(decimal value)
        {
            var old = Slider.Value;
            Slider.Value = value;
            ExpireSolution(false);
            return Slider.Value != old;
        }

        protected override IEnumerable<GH_Number> LocalData => new[] { new GH_Number((double)Slider.Value) };
        internal override SizeF LayoutSize => new(200, 20);
        internal override string DisplayText => $"{base.DisplayText}: {Slider.Value}";

        internal override void Write(JsonObject o)
        {
            o["min"] = Slider.Minimum;
            o["max"] = Slider.Maximum;
            o["value"] = Slider.Value;
        }

        internal override void Read(JsonObject o)
        {
            Slider.Minimum = (decimal)o["min"]!;
            Slider.Maximum = (decimal)o["max"]!;
            Slider.Value = (decimal)o["value"]!;
        }
    }

    public sealed class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel()
        {
            Name = "Panel"; Description = "A panel for custom notes and text values";
            Category = "Params"; SubCategory = "Input";
        }

        public string UserText { get; set; } = "";
        protected override IEnumerable<GH_String> LocalData => UserText.Length == 0 ? [] : [new GH_String(UserText)];
        internal override SizeF LayoutSize => new(160, 100);
        // A wired panel shows its input; an unwired one its own text.
        internal override string DisplayText => SourceCount > 0 ? VolatileData.ToString() : UserText;
        internal override void Write(JsonObject o) => o["text"] = UserText;
        internal override void Read(JsonObject o) => UserText = (string?)o["text"] ?? "";
    }

    public sealed class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle()
        {
            Name = "Boolean Toggle"; Description = "Boolean (true/false) toggle";
            Category = "Params"; SubCategory = "Input";
        }

        public bool Value { get; set; }
        protected override IEnumerable<GH_Boolean> LocalData => new[] { new GH_Boolean(Value) };
        internal override SizeF LayoutSize => new(120, 20);
        internal override string DisplayText => $"{base.DisplayText}: {Value}";
        internal override void Write(JsonObject o) => o["value"] = Value;
        internal override void Read(JsonObject o) => Value = (bool)o["value"]!;
    }
}

namespace Grasshopper.Kernel.Components
{
    sealed class GH_CatalogComponent(Func<IGH_Goo[], object?[]> solve, GH_ParamBase[] inputs, GH_ParamBase[] outputs)
        : GH_Component(inputs, outputs)
    {
        /// <summary>
        /// Here the id is computed from the component's Name through GH_ComponentServer.StableGuid,
        /// so renaming a catalog entry changes its id. In Grasshopper each component class returns
        /// its own fixed Guid.
        /// </summary>
        public override Guid ComponentGuid => GH_ComponentServer.StableGuid("component:" + Name);
        protected override object?[] SolveInstance(IGH_Goo[] inputs) => solve(inputs);
    }

    sealed class GH_ObjectProxy : IGH_ObjectProxy
    {
        readonly Func<IGH_DocumentObject> _create;
        public GH_ObjectProxy(Func<IGH_DocumentObject> create)
        {
            _create = create;
            var prototype = create();
            Desc = prototype;
            Guid = prototype.ComponentGuid;
        }
        public Guid Guid { get; }
        /// <summary>
        /// Every proxy here reports that it is not obsolete. In Grasshopper this flag reflects
        /// whether the object type is marked obsolete.
        /// </summary>
        public bool Obsolete => false;
        public IGH_InstanceDescription Desc { get; }
        public IGH_DocumentObject CreateInstance() => _create();
    }

    static class GH_Catalog
    {
        internal static List<IGH_ObjectProxy> Proxies() => new Func<IGH_DocumentObject>[]
        {
            () => new GH_NumberSlider(),
            () => new GH_Panel(),
            () => new GH_BooleanToggle(),
            () => new Param_Number(),
            () => new Param_Point(),
            () => Operator("Addition", "A+B", (a, b) => a + b),
            () => Operator("Subtraction", "A-B", (a, b) => a - b),
            () => Operator("Multiplication", "A×B", (a, b) => a * b),
            () => Operator("Division", "A/B", (a, b) => b == 0 ? throw new InvalidOperationException("Division by zero") : a / b),
            () => Make("Series", "Series", "Create a series of numbers", "Sets", "Sequence",
                x => N(x[2]) < 0
                    ? throw new InvalidOperationException("Count must be zero or positive")
                    : [Enumerable.Range(0, (int)N(x[2])).Select(i => N(x[0]) + i * N(x[1]))],
                [Num("Start", "S", "First number in the series", 0), Num("Step", "N", "Step size for each successive number", 1), Num("Count", "C", "Number of values in the series", 10)],
                [Num("Series", "S", "Series of numbers")]),
            () => Make("Construct Point", "Pt", "Construct a point from {xyz} coordinates", "Vector", "Point",
                x => [new Point3d(N(x[0]), N(x[1]), N(x[2]))],
                [Num("X coordinate", "X", "The X coordinate", 0), Num("Y coordinate", "Y", "The Y coordinate", 0), Num("Z coordinate", "Z", "The Z coordinate", 0)],
                [Pt("Point", "Pt", "Point coordinate")]),
            () => Make("Deconstruct Point", "pDecon", "Deconstruct a point into its component parts", "Vector", "Point",
                x => [P(x[0]).X, P(x[0]).Y, P(x[0]).Z],
                [Pt("Point", "P", "Input point")],
                [Num("X component", "X", "The X coordinate"), Num("Y component", "Y", "The Y coordinate"), Num("Z component", "Z", "The Z coordinate")]),
            () => Make("Distance", "Dist", "Compute Euclidean distance between two point coordinates", "Vector", "Point",
                x => [P(x[0]).DistanceTo(P(x[1]))],
                [Pt("Point A", "A", "First point"), Pt("Point B", "B", "Second point")],
                [Num("Distance", "D", "Distance between A and B")]),
            () => Make("Line", "Ln", "Create a line between two points", "Curve", "Primitive",
                x => P(x[0]) == P(x[1]) ? throw new InvalidOperationException("Start and end point are coincident") : [new Line(P(x[0]), P(x[1]))],
                [Pt("Start Point", "A", "Line start point"), Pt("End Point", "B", "Line end point")],
                [new Param_Line { Name = "Line", NickName = "L", Description = "Line segment" }]),
            () => Make("Length", "Len", "Measure the length of a line", "Curve", "Analysis",
                x => [((GH_Line)x[0]).Value.Length],
                [new Param_Line { Name = "Line", NickName = "L", Description = "Line to measure" }],
                [Num("Length", "L", "Line length")]),
        }.Select(f => (IGH_ObjectProxy)new GH_ObjectProxy(f)).ToList();

        static GH_CatalogComponent Operator(string name, string nickName, Func<double, double, double> op) =>
            Make(name, nickName, "Mathematical " + name.ToLowerInvariant(), "Maths", "Operators",
                x => [op(N(x[0]), N(x[1]))],
                [Num("A", "A", "First operand"), Num("B", "B", "Second operand")],
                [Num("Result", "R", "Result of " + name.ToLowerInvariant())]);

        static GH_CatalogComponent Make(string name, string nickName, string description, string category, string subCategory,
            Func<IGH_Goo[], object?[]> solve, GH_ParamBase[] inputs, GH_ParamBase[] outputs) =>
            new(solve, inputs, outputs) { Name = name, NickName = nickName, Description = description, Category = category, SubCategory = subCategory };

        // An input with a default value holds it as persistent data and is optional.
        static Param_Number Num(string name, string nickName, string description, double? fallback = null)
        {
            var p = new Param_Number { Name = name, NickName = nickName, Description = description, Optional = fallback.HasValue };
            if (fallback is { } v) p.PersistentData.Append(new GH_Number(v));
            return p;
        }

        static Param_Point Pt(string name, string nickName, string description) =>
            new() { Name = name, NickName = nickName, Description = description };

        static double N(IGH_Goo goo) => ((GH_Number)goo).Value;
        static Point3d P(IGH_Goo goo) => ((GH_Point)goo).Value;
    }
}
