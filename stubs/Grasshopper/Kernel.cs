// Stand-in for Grasshopper (Rhino's visual programming host): document objects, parameters with
// wiring and data, components, the document with its tiny solver, and the document and component servers.
using System.Collections;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper
{
    public static class Instances
    {
        static GH_ComponentServer? _componentServer;
        public static GH_ComponentServer ComponentServer => _componentServer ??= new GH_ComponentServer();
        public static bool IsComponentServer => _componentServer is not null;
        public static GH_DocumentServer DocumentServer { get; } = new();
        public static GH_Canvas? ActiveCanvas { get; internal set; }
        public static GH_Document? ActiveDocument => ActiveCanvas?.Document ?? DocumentServer.FirstOrDefault();
        public static void RedrawCanvas() => GH_Canvas.RefreshEditor();
    }

    public static class Versioning
    {
        public static string VersionString => typeof(Versioning).Assembly.GetName().Version!.ToString();
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_SolutionMode { Default, Silent }

    public interface IGH_InstanceDescription
    {
        string Name { get; }
        string NickName { get; }
        string Description { get; }
        string Category { get; }
        string SubCategory { get; }
        bool HasCategory { get; }
        bool HasSubCategory { get; }
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; }
        void ExpireLayout();
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        IGH_Attributes? Attributes { get; }
        void CreateAttributes();
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ExpireSolution(bool recompute);
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        bool Optional { get; }
        string TypeName { get; }
        IGH_Structure VolatileData { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        bool Obsolete { get; }
        IGH_InstanceDescription Desc { get; }
        IGH_DocumentObject CreateInstance();
    }

    public sealed class GH_Attributes : IGH_Attributes
    {
        readonly GH_DocumentObject _owner;
        internal GH_Attributes(GH_DocumentObject owner) => _owner = owner;
        public PointF Pivot { get; set; }
        // Bounds are derived from the pivot and the owner's size on every read, so the layout is never stale.
        public RectangleF Bounds
        {
            get
            {
                var size = _owner.LayoutSize;
                return new RectangleF(Pivot.X - size.Width / 2, Pivot.Y - size.Height / 2, size.Width, size.Height);
            }
        }
        public void ExpireLayout() { }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        public string Name { get; init; } = "";
        public string NickName { get; init; } = "";
        public string Description { get; init; } = "";
        public string Category { get; init; } = "";
        public string SubCategory { get; init; } = "";
        public bool HasCategory => Category.Length > 0;
        public bool HasSubCategory => SubCategory.Length > 0;
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        /// <summary>
        /// In Grasshopper, every document object type must supply its own fixed ComponentGuid. Here
        /// a default is hashed from the type's short name instead, so two types with the same name
        /// share one id, and renaming a type changes its id.
        /// </summary>
        public virtual Guid ComponentGuid => GH_ComponentServer.StableGuid(GetType().Name);
        public IGH_Attributes? Attributes { get; private set; }
        public void CreateAttributes() => Attributes = new GH_Attributes(this);
        internal GH_Document? Document { get; set; }
        internal virtual SizeF LayoutSize => new(90, 20);
        internal virtual string DisplayText => NickName.Length > 0 ? NickName : Name;
        internal virtual void Write(JsonObject o) { }
        internal virtual void Read(JsonObject o) { }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Contains((level, text))) _messages.Add((level, text));
        }
        internal void ClearRuntimeMessages() => _messages.Clear();
        // The solver recomputes the whole document, so expiring only matters when a recompute is asked for.
        public void ExpireSolution(bool recompute)
        {
            if (recompute) OwnerDocument?.NewSolution(false);
        }
        internal virtual GH_Document? OwnerDocument => Document;
        internal abstract void Compute();
    }

    public abstract class GH_ParamBase : GH_ActiveObject, IGH_Param
    {
        readonly List<IGH_Param> _sources = new(), _recipients = new();
        public IList<IGH_Param> Sources => _sources.AsReadOnly();
        public IList<IGH_Param> Recipients => _recipients.AsReadOnly();
        public int SourceCount => _sources.Count;
        public bool Optional { get; init; }
        public abstract string TypeName { get; }
        public abstract IGH_Structure VolatileData { get; }
        internal GH_Component? Owner { get; set; }
        internal GH_ActiveObject Top => (GH_ActiveObject?)Owner ?? this;
        internal override GH_Document? OwnerDocument => Top.Document;

        public void AddSource(IGH_Param source)
        {
            if (ReferenceEquals(source, this) || _sources.Contains(source)) return;
            _sources.Add(source);
            ((GH_ParamBase)source)._recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (_sources.Remove(source)) ((GH_ParamBase)source)._recipients.Remove(this);
        }

        internal void Isolate()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
            foreach (var recipient in _recipients.ToList()) recipient.RemoveSource(this);
        }

        internal abstract void Collect(GH_ActiveObject reporter);
        internal abstract void Append(object? value);
        internal override void Compute() => Collect(this);
    }

    public abstract class GH_Param<T> : GH_ParamBase where T : class, IGH_Goo
    {
        public override GH_Structure<T> VolatileData { get; } = new();
        public override string TypeName => typeof(T) == typeof(GH_String) ? "Text" : typeof(T).Name[3..];
        protected virtual IEnumerable<T> LocalData => Enumerable.Empty<T>();

        // Takes the sources' data converted to T, or the object's own data when nothing is wired in.
        internal override void Collect(GH_ActiveObject reporter)
        {
            VolatileData.Clear();
            if (SourceCount == 0)
            {
                foreach (var item in LocalData) VolatileData.Append(item);
                return;
            }
            foreach (var source in Sources)
                foreach (var item in source.VolatileData.AllData(true))
                    if (GH_Convert.To<T>(item) is { } converted) VolatileData.Append(converted);
                    else reporter.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {item.TypeName} to {TypeName}");
        }

        internal override void Append(object? value)
        {
            if (value is IEnumerable list and not string)
                foreach (var item in list) Append(item);
            else if (value is not null && GH_Convert.To<T>(GH_Convert.ToGoo(value)) is { } goo)
                VolatileData.Append(goo);
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        public GH_Structure<T> PersistentData { get; } = new();
        protected override IEnumerable<T> LocalData => PersistentData.AllData(true);
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        public GH_ComponentParamServer Params { get; } = new();

        protected GH_Component(IEnumerable<GH_ParamBase> inputs, IEnumerable<GH_ParamBase> outputs)
        {
            foreach (var p in inputs) { p.Owner = this; Params.Input.Add(p); }
            foreach (var p in outputs) { p.Owner = this; Params.Output.Add(p); }
        }

        // One result per output for one set of input items (longest-list matching); a result may be a list.
        protected abstract object?[] SolveInstance(IGH_Goo[] inputs);

        internal override SizeF LayoutSize => new(120, 20 * Math.Max(2, Math.Max(Params.Input.Count, Params.Output.Count)));

        /// <summary>
        /// Grasshopper matches data by each parameter's access (item, list or tree) across the
        /// branches of a data tree. This stub treats every input as item access on one branch: it
        /// pairs the i-th items and repeats each shorter list's last item. For example, inputs of 3
        /// items and 1 item give 3 solves, with the single item reused each time.
        /// </summary>
        internal override void Compute()
        {
            foreach (var output in Params.Output) output.VolatileData.Clear();
            var data = new List<List<IGH_Goo>>();
            foreach (GH_ParamBase input in Params.Input)
            {
                input.Collect(this);
                data.Add(input.VolatileData.AllData(true).ToList());
            }
            // An empty input stops the solve; only a required one is worth a warning.
            for (var i = 0; i < data.Count; i++)
                if (data[i].Count == 0 && !Params.Input[i].Optional)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {Params.Input[i].NickName} failed to collect data");
            if (data.Any(d => d.Count == 0)) return;
            var count = data.Count == 0 ? 1 : data.Max(d => d.Count);
            for (var i = 0; i < count; i++)
            {
                var items = data.Select(d => d[Math.Min(i, d.Count - 1)]).ToArray();
                try
                {
                    var results = SolveInstance(items);
                    for (var j = 0; j < results.Length; j++) ((GH_ParamBase)Params.Output[j]).Append(results[j]);
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
                }
            }
        }
    }

    public sealed partial class GH_Document
    {
        readonly List<IGH_DocumentObject> _objects = new();
        public Guid DocumentID { get; } = Guid.NewGuid();
        public string? FilePath { get; set; }
        public bool IsModified { get; set; }
        // Modified cluster documents; the stand-in has no clusters.
        public int ModifiedSubsidiaries => 0;
        public ReadOnlyCollection<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public void Modified() => IsModified = true;

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (obj is not GH_DocumentObject o || o.Document is not null) return false;
            if (o.Attributes is null) o.CreateAttributes();
            o.Document = this;
            _objects.Insert(index >= 0 && index <= _objects.Count ? index : _objects.Count, o);
            IsModified = true;
            if (update) NewSolution(false);
            return true;
        }

        // A removed object loses all its wires.
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            var o = (GH_DocumentObject)obj;
            o.Document = null;
            foreach (var port in Ports(o)) ((GH_ParamBase)port).Isolate();
            IsModified = true;
            if (update) NewSolution(false);
            return true;
        }

        public IGH_DocumentObject? FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (!topLevelOnly && Ports(obj).FirstOrDefault(p => p.InstanceGuid == id) is { } port) return port;
            }
            return null;
        }

        public RectangleF BoundingBox(bool includeMessages)
        {
            RectangleF? box = null;
            foreach (var obj in _objects)
                if (obj.Attributes is { } a) box = box is { } b ? RectangleF.Union(b, a.Bounds) : a.Bounds;
            return box ?? RectangleF.Empty;
        }

        // Computes every object once, sources before recipients, refreshing volatile data and runtime messages.
        public void NewSolution(bool expireAllObjects, GH_SolutionMode mode = GH_SolutionMode.Default)
        {
            // Both arguments are ignored. Grasshopper recomputes only expired objects unless
            // expireAllObjects is set, but here every active object is recomputed on each call,
            // and mode has no effect.
            var active = _objects.OfType<GH_ActiveObject>().ToList();
            foreach (var obj in active) obj.ClearRuntimeMessages();
            var done = new HashSet<GH_ActiveObject>();
            var busy = new HashSet<GH_ActiveObject>();
            foreach (var obj in active) Solve(obj, done, busy);
        }

        void Solve(GH_ActiveObject obj, HashSet<GH_ActiveObject> done, HashSet<GH_ActiveObject> busy)
        {
            if (done.Contains(obj)) return;
            if (!busy.Add(obj))
            {
                obj.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Recursive data stream: this object depends on its own output");
                return;
            }
            foreach (var input in Inputs(obj))
                foreach (GH_ParamBase source in input.Sources)
                    if (source.Top.Document == this) Solve(source.Top, done, busy);
            obj.Compute();
            busy.Remove(obj);
            done.Add(obj);
        }

        internal static IEnumerable<IGH_Param> Inputs(IGH_DocumentObject obj) => obj switch
        {
            IGH_Component c => c.Params.Input,
            IGH_Param p => new[] { p },
            _ => Array.Empty<IGH_Param>(),
        };

        internal static IEnumerable<IGH_Param> Ports(IGH_DocumentObject obj) => obj switch
        {
            IGH_Component c => c.Params.Input.Concat(c.Params.Output),
            IGH_Param p => new[] { p },
            _ => Array.Empty<IGH_Param>(),
        };
    }

    public sealed class GH_DocumentServer : IEnumerable<GH_Document>
    {
        readonly List<GH_Document> _documents = new();
        public int DocumentCount => _documents.Count;

        public void AddDocument(GH_Document document, out bool added)
        {
            added = !_documents.Contains(document);
            if (added) _documents.Add(document);
        }

        public GH_Document AddNewDocument()
        {
            var document = new GH_Document();
            _documents.Add(document);
            return document;
        }

        public void PromoteDocument(GH_Document document)
        {
            if (_documents.Remove(document)) _documents.Insert(0, document);
        }

        public void RemoveDocument(GH_Document document)
        {
            if (_documents.Remove(document) && Instances.ActiveCanvas is { } canvas && canvas.Document == document)
                canvas.Document = null;
        }

        public IEnumerator<GH_Document> GetEnumerator() => _documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class GH_AssemblyInfo
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public string Version { get; init; } = "";
    }

    public sealed class GH_ComponentServer
    {
        internal GH_ComponentServer() { }
        public List<IGH_ObjectProxy> ObjectProxies { get; } = Components.GH_Catalog.Proxies();
        // The built-in catalog is the one library; its id changes whenever this assembly's content does.
        public List<GH_AssemblyInfo> Libraries { get; } = new()
        {
            new GH_AssemblyInfo
            {
                Id = typeof(GH_ComponentServer).Assembly.ManifestModule.ModuleVersionId,
                Name = "Grasshopper",
                Version = Versioning.VersionString,
            },
        };
        // The catalog is built synchronously with the server, so it is never seen loading.
        public bool IsLoading => false;
        public IGH_DocumentObject? EmitObject(Guid id) => ObjectProxies.FirstOrDefault(p => p.Guid == id)?.CreateInstance();
        internal static Guid StableGuid(string key) => new(MD5.HashData(Encoding.UTF8.GetBytes("grasshopper-stand-in:" + key)));
    }
}

namespace Grasshopper.Kernel.Data
{
    public interface IGH_Structure
    {
        bool IsEmpty { get; }
        int DataCount { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    // A single-branch data list.
    public sealed class GH_Structure<T> : IGH_Structure where T : class, IGH_Goo
    {
        readonly List<T?> _items = new();
        public bool IsEmpty => _items.Count == 0;
        public int DataCount => _items.Count;
        public void Append(T? item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerable<T> AllData(bool skipNulls) => skipNulls ? _items.OfType<T>() : _items.Select(i => i!);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls);
        public override string ToString() => string.Join(Environment.NewLine, _items.Select(i => i?.ToString() ?? "<null>"));
    }
}
