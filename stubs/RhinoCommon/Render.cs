// Stand-in for the Rhino host's SDK (RhinoCommon): render contents (materials, environments) with
// an XML form of their own, their document tables and the document's render settings.
using System.Collections;
using System.Drawing;
using System.Xml.Linq;
using Rhino.Display;
using Rhino.Runtime;

namespace Rhino.Render
{
    public abstract class RenderContent
    {
        public enum ChangeContexts { UI, Drop, Program, Ignore, Tree, Undo, FieldInit, Serialize }

        readonly Dictionary<string, string> _params = new();
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Tags { get; set; } = "";
        public bool Hidden { get; set; }
        public bool IsLocked { get; set; }
        public Guid TypeId { get; set; }
        public string TypeName { get; set; } = "";
        /// <summary>
        /// Always false in this stub, whereas RhinoCommon reports true for the default instance of
        /// a content type.
        /// </summary>
        public bool IsDefaultInstance => false;
        public bool SetParameter(string parameterName, object value) { _params[parameterName] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""; return true; }
        public object? GetParameter(string parameterName) => _params.TryGetValue(parameterName, out var v) ? v : null;
        /// <summary>
        /// BeginChange and EndChange do nothing here and always return true, while in RhinoCommon
        /// they bracket an edit so that the change is reported when it ends.
        /// </summary>
        public bool BeginChange(ChangeContexts changeContext) => true;
        public bool EndChange() => true;

        public string Xml => new XElement(this is RenderEnvironment ? "environment" : "material",
            new XAttribute("type-id", TypeId), new XAttribute("type-name", TypeName), new XAttribute("instance-id", Id),
            new XAttribute("name", Name), new XAttribute("notes", Notes), new XAttribute("tags", Tags),
            new XAttribute("hidden", Hidden), new XAttribute("locked", IsLocked),
            _params.Select(p => new XElement("parameter", new XAttribute("name", p.Key), p.Value))).ToString();

        public static RenderContent? FromXml(string xml, RhinoDoc? doc)
        {
            XElement e;
            try { e = XElement.Parse(xml); }
            catch (System.Xml.XmlException) { return null; }
            RenderContent? c = e.Name.LocalName switch { "material" => new RenderMaterial(), "environment" => new RenderEnvironment(), _ => null };
            if (c is null) return null;
            string A(string n) => (string?)e.Attribute(n) ?? "";
            c.TypeId = Guid.TryParse(A("type-id"), out var t) ? t : Guid.Empty;
            c.Id = Guid.TryParse(A("instance-id"), out var i) ? i : Guid.NewGuid();
            c.TypeName = A("type-name"); c.Name = A("name"); c.Notes = A("notes"); c.Tags = A("tags");
            c.Hidden = A("hidden") == "true"; c.IsLocked = A("locked") == "true";
            foreach (var p in e.Elements("parameter")) c._params[(string?)p.Attribute("name") ?? ""] = p.Value;
            return c;
        }

        public bool Replace(RenderContent newContent)
        {
            if (newContent.GetType() != GetType()) return false;
            var id = Id;
            Ser.Copy(Ser.Clone(newContent), this);
            Id = id;
            return true;
        }
    }

    public class RenderMaterial : RenderContent
    {
        public RenderMaterial() { TypeName = "Basic Material"; TypeId = new("ba51ce00-ba51-ce00-ba51-ce00ba51ce00"); }
    }

    public class RenderEnvironment : RenderContent
    {
        public RenderEnvironment() { TypeName = "Basic Environment"; TypeId = new("ba51ce00-ba51-ce00-ba51-ce00ba51ce01"); }
    }

    public abstract class RenderContentTable<T> : IEnumerable<T> where T : RenderContent
    {
        readonly RhinoDoc _doc;
        internal RenderContentTable(RhinoDoc doc) { _doc = doc; }
        List<T> L => (List<T>)(object)(typeof(T) == typeof(RenderMaterial) ? _doc.S.RenderMaterials : _doc.S.RenderEnvironments);
        public int Count => L.Count;
        public bool Add(T content)
        {
            if (content is null || L.Contains(content)) return false;
            if (content.Id == Guid.Empty || Find(content.Id) != null) content.Id = Guid.NewGuid();
            L.Add(content);
            return true;
        }
        public bool Remove(T content) => L.Remove(content);
        public T? Find(Guid instanceId) => L.FirstOrDefault(c => c.Id == instanceId);
        public bool BeginChange(RenderContent.ChangeContexts changeContext) => true;
        public bool EndChange() => true;
        public IEnumerator<T> GetEnumerator() => L.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class RenderMaterialTable : RenderContentTable<RenderMaterial> { internal RenderMaterialTable(RhinoDoc d) : base(d) { } }
    public sealed class RenderEnvironmentTable : RenderContentTable<RenderEnvironment> { internal RenderEnvironmentTable(RhinoDoc d) : base(d) { } }

    public class GroundPlane
    {
        public bool Enabled { get; set; }
        public bool ShadowOnly { get; set; }
        public bool AutoAltitude { get; set; } = true;
        public bool ShowUnderside { get; set; }
        public double Altitude { get; set; }
        public Guid MaterialInstanceId { get; set; }
    }

    public class Skylight
    {
        public bool Enabled { get; set; }
        public double ShadowIntensity { get; set; } = 1;
    }

    public class RenderSettings
    {
        public enum EnvironmentUsage { Background, Reflection, Skylighting }
        public enum EnvironmentPurpose { Standard, ForRendering }

        readonly Guid[] _envIds = new Guid[3];
        readonly bool[] _envOverride = new bool[3];
        public Color AmbientLight { get; set; } = Color.Black;
        public Color BackgroundColorTop { get; set; } = Color.White;
        public Color BackgroundColorBottom { get; set; } = Color.White;
        public BackgroundStyle BackgroundStyle { get; set; }
        public GroundPlane GroundPlane { get; private set; } = new();
        public Skylight Skylight { get; private set; } = new();
        /// <summary>
        /// The purpose argument is ignored, so Standard and ForRendering give the same id, unlike
        /// RhinoCommon, where the purpose selects which environment id is returned.
        /// </summary>
        public Guid RenderEnvironmentId(EnvironmentUsage usage, EnvironmentPurpose purpose) => _envIds[(int)usage];
        public void SetRenderEnvironmentId(EnvironmentUsage usage, Guid id) => _envIds[(int)usage] = id;
        public bool RenderEnvironmentOverride(EnvironmentUsage usage) => _envOverride[(int)usage];
        public void SetRenderEnvironmentOverride(EnvironmentUsage usage, bool on) => _envOverride[(int)usage] = on;
    }
}
