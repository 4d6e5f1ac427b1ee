// Stand-in for the Rhino host's SDK (RhinoCommon): the in-memory document, its object events,
// undo records and this stand-in's own file format (the document state as JSON).
using System.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Render;
using Rhino.Runtime;

namespace Rhino
{
    internal class DocState
    {
        public List<RhinoObject> Objects = new();
        public List<Layer> Layers = new();
        public List<Material> Materials = new();
        public List<Linetype> Linetypes = new();
        public List<DimensionStyle> DimStyles = new();
        public List<HatchPattern> HatchPatterns = new();
        public List<Group> Groups = new();
        public List<InstanceDefinition> InstanceDefinitions = new();
        public List<ViewInfo> NamedViews = new();
        public List<RhinoView> Views = new();
        public List<RhinoPageView> PageViews = new();
        public Dictionary<string, string> Strings = new();
        public List<RenderMaterial> RenderMaterials = new();
        public List<RenderEnvironment> RenderEnvironments = new();
        public RenderSettings RenderSettings = new();
        public int CurrentLayer;
        public Guid ActiveViewId;
        public UnitSystem ModelUnits = UnitSystem.Millimeters, PageUnits = UnitSystem.Millimeters;
        public double AbsoluteTolerance = 0.001, AngleToleranceDegrees = 1;
    }

    public sealed class RhinoDoc : IDisposable
    {
        internal DocState S;
        uint _serial;
        int _undoDepth;
        DocState? _undoBefore;
        readonly Stack<(DocState before, DocState after)> _undo = new();

        RhinoDoc(DocState? state)
        {
            S = state ?? NewState();
            Objects = new(this); Layers = new(this); Materials = new(this); Linetypes = new(this); DimStyles = new(this);
            HatchPatterns = new(this); Groups = new(this); InstanceDefinitions = new(this); NamedViews = new(this);
            Strings = new(this); Views = new(this); RenderMaterials = new(this); RenderEnvironments = new(this);
            Link();
        }

        static DocState NewState()
        {
            var s = new DocState();
            s.Layers.Add(new Layer { Name = "Default", Id = Guid.NewGuid(), Index = 0 });
            var view = new RhinoView();
            view.MainViewport.Name = "Perspective";
            view.MainViewport.Info.IsParallelProjection = false;
            view.MainViewport.Info.IsPerspectiveProjection = true;
            view.MainViewport.Info.CameraLocation = new(60, -80, 60);
            view.MainViewport.Info.CameraDirection = new(-60, 80, -60);
            view.MainViewport.Info.CameraUp = Geometry.Vector3d.ZAxis;
            s.Views.Add(view);
            s.ActiveViewId = view.MainViewport.Id;
            return s;
        }

        // Sets the back references that the saved state does not carry.
        internal void Link()
        {
            foreach (var o in S.Objects) o.Doc = this;
            foreach (var c in S.Layers.Concat<ModelComponent>(S.Materials).Concat(S.Linetypes).Concat(S.DimStyles).Concat(S.HatchPatterns).Concat(S.Groups).Concat(S.InstanceDefinitions))
                c.Doc = this;
            foreach (var o in S.InstanceDefinitions.SelectMany(d => d.Objects)) o.Doc = this;
            foreach (var p in S.PageViews) p.Doc = this;
        }

        internal IEnumerable<RhinoObject> AllObjects() => S.Objects.Concat(S.InstanceDefinitions.Where(d => !d.IsDeleted).SelectMany(d => d.Objects));

        public static RhinoDoc? ActiveDoc { get; set; }
        /// <summary>
        /// The template file name is ignored, so the document always starts from the fresh state of
        /// NewState, with one Default layer and a Perspective view; RhinoCommon instead builds the
        /// new document from the named template.
        /// </summary>
        public static RhinoDoc Create(string? modelTemplateFileName) => ActiveDoc = new RhinoDoc(null);
        /// <summary>
        /// The template path is ignored here as well, unlike RhinoCommon, which loads the given
        /// template into the headless document.
        /// </summary>
        public static RhinoDoc CreateHeadless(string? file3dmTemplatePath) => new(null);

        public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
        internal static void RaiseAdd(RhinoObject o) => AddRhinoObject?.Invoke(o.Doc, new RhinoObjectEventArgs(o));
        internal static void RaiseDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(o.Doc, new RhinoObjectEventArgs(o));
        internal static void RaiseReplace(RhinoObject oldObject, RhinoObject newObject) => ReplaceRhinoObject?.Invoke(newObject.Doc, new RhinoReplaceObjectEventArgs(oldObject, newObject));
        internal static void RaiseModify(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
            ModifyObjectAttributes?.Invoke(o.Doc, new RhinoModifyObjectAttributesEventArgs(o, oldAttributes, newAttributes));

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public LinetypeTable Linetypes { get; }
        public DimStyleTable DimStyles { get; }
        public HatchPatternTable HatchPatterns { get; }
        public GroupTable Groups { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public NamedViewTable NamedViews { get; }
        public StringTable Strings { get; }
        public ViewTable Views { get; }
        public RenderMaterialTable RenderMaterials { get; }
        public RenderEnvironmentTable RenderEnvironments { get; }
        public RenderSettings RenderSettings { get => S.RenderSettings; set => S.RenderSettings = Ser.Clone(value); }
        public UnitSystem ModelUnitSystem { get => S.ModelUnits; set => S.ModelUnits = value; }
        public UnitSystem PageUnitSystem { get => S.PageUnits; set => S.PageUnits = value; }
        public double ModelAbsoluteTolerance { get => S.AbsoluteTolerance; set => S.AbsoluteTolerance = value; }
        public double ModelAngleToleranceDegrees { get => S.AngleToleranceDegrees; set => S.AngleToleranceDegrees = value; }
        public double ModelAngleToleranceRadians => RhinoMath.ToRadians(S.AngleToleranceDegrees);
        public string? Name => Path is null ? null : System.IO.Path.GetFileName(Path);
        public string? Path { get; private set; }
        /// <summary>
        /// Here a document counts as headless whenever it is not the active one, so a document from
        /// Create turns headless once a later Create or Open replaces ActiveDoc; in RhinoCommon
        /// only documents created headless report true.
        /// </summary>
        public bool IsHeadless => this != ActiveDoc;

        public uint BeginUndoRecord(string description)
        {
            if (_undoDepth++ == 0) { _undoBefore = Ser.Clone(S); _serial++; }
            return _serial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_undoDepth == 0 || undoRecordSerialNumber != _serial) return false;
            // As in Rhino, a record keeps a step only when the content changed; selection is no change.
            if (--_undoDepth == 0 && Content(_undoBefore!) != Content(S)) _undo.Push((_undoBefore!, Ser.Clone(S)));
            return true;
        }

        static string Content(DocState s) => System.Text.RegularExpressions.Regex.Replace(Json(s)!, "\"_selected\":(true|false)", "");

        public bool UndoActive { get; private set; }

        // Reverts what changed inside the last record; changes made after it stay.
        public bool Undo()
        {
            if (_undoDepth > 0 || _undo.Count == 0) return false;
            var (before, after) = _undo.Pop();
            UndoActive = true;
            try
            {
                foreach (var f in typeof(DocState).GetFields())
                {
                    object? b = f.GetValue(before), a = f.GetValue(after), c = f.GetValue(S);
                    if (b is IList bl) RevertList((IList)c!, bl, (IList)a!);
                    else if (b is IDictionary bd)
                    {
                        var ad = (IDictionary)a!; var cd = (IDictionary)c!;
                        foreach (var k in ad.Keys.Cast<object>().Where(k => !bd.Contains(k)).ToList()) cd.Remove(k);
                        foreach (DictionaryEntry e in bd) if (!Equals(ad[e.Key], e.Value)) cd[e.Key] = e.Value;
                    }
                    else if (Json(a) != Json(b)) f.SetValue(S, b);
                }
                Link();
            }
            finally { UndoActive = false; }
            Commands.Command.RaiseUndoRedo(this);
            return true;
        }

        static string? Json(object? o) => Ser.Write(o)?.ToJsonString();
        static object Key(object o) => o switch
        {
            RhinoObject r => r.Id,
            ModelComponent m => m.Index,
            RenderContent rc => rc.Id,
            ViewInfo v => v.Name,
            RhinoView v => v.MainViewport.Id,
            _ => o,
        };

        void RevertList(IList cur, IList before, IList after)
        {
            var bm = before.Cast<object>().GroupBy(Key).ToDictionary(g => g.Key, g => g.First());
            var am = after.Cast<object>().GroupBy(Key).ToDictionary(g => g.Key, g => g.First());
            int Find(object k) { for (int i = 0; i < cur.Count; i++) if (Key(cur[i]!).Equals(k)) return i; return -1; }
            foreach (var k in am.Keys.Where(k => !bm.ContainsKey(k)))
            {
                var i = Find(k);
                if (i < 0) continue;
                if (cur[i] is ModelComponent m) { m.IsDeleted = true; continue; }
                var gone = cur[i]!;
                cur.RemoveAt(i);
                if (gone is RhinoObject o) { o.IsDeleted = true; RaiseDelete(o); }
            }
            foreach (var (k, b) in bm)
            {
                if (am.TryGetValue(k, out var a) && Json(a) == Json(b)) continue;
                var i = Find(k);
                if (b is RhinoObject ro) ro.Doc = this;
                if (i < 0) { cur.Add(b); if (b is RhinoObject o) RaiseAdd(o); continue; }
                var old = cur[i]!;
                cur[i] = b;
                // As in Rhino, an object replaced by undo is also reported deleted.
                if (old is RhinoObject oo) { oo.IsDeleted = true; RaiseReplace(oo, (RhinoObject)b); RaiseDelete(oo); }
            }
        }

        /// <summary>
        /// This writes the document state as JSON, not the 3dm format RhinoCommon writes. Of the
        /// options only UpdateDocumentPath is read, so FileVersion, WriteSelectedObjectsOnly and
        /// WriteUserData have no effect.
        /// </summary>
        public bool Write3dmFile(string path, FileIO.FileWriteOptions options)
        {
            try
            {
                File.WriteAllText(path, Ser.Write(S)!.ToJsonString());
                if (options.UpdateDocumentPath) Path = path;
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        internal static DocState? ReadState(string path)
        {
            try { return Ser.Read(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)), typeof(DocState)) as DocState; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { return null; }
        }

        public static RhinoDoc? Open(string filePath, out bool wasAlreadyOpen)
        {
            // wasAlreadyOpen stays false, and a new document is made even when this path is
            // already open, whereas RhinoCommon sets it to true for a file that is already open.
            wasAlreadyOpen = false;
            if (ReadState(filePath) is not { } s) return null;
            return ActiveDoc = new RhinoDoc(s) { Path = filePath };
        }

        // Merges another file's layers, block definitions and objects into this document.
        public bool Import(string filePath)
        {
            // Only files in this JSON state format are read, not the 3dm and other formats that
            // RhinoCommon's Import accepts.
            if (ReadState(filePath) is not { } s) return false;
            var layerMap = new Dictionary<int, int>();
            var src = new RhinoDoc(s);
            foreach (var l in s.Layers.Where(l => !l.IsDeleted).OrderBy(l => l.FullPath.Length))
            {
                var i = Layers.FindByFullPath(l.FullPath, -1);
                if (i < 0)
                {
                    var parent = src.Layers.FindId(l.ParentLayerId);
                    var copy = Ser.Clone(l);
                    copy.ParentLayerId = parent is null ? Guid.Empty : Layers[Layers.FindByFullPath(parent.FullPath, 0)]!.Id;
                    i = Layers.Add(copy);
                }
                layerMap[l.Index] = i;
            }
            foreach (var d in s.InstanceDefinitions.Where(d => !d.IsDeleted && InstanceDefinitions.FindId(d.Id) is null))
            {
                var i = InstanceDefinitions.Add(d.Name, d.Description, d.Url, d.UrlDescription, d.BasePoint, d.Objects.Select(o => o.Geometry), d.Objects.Select(o => o.Attributes));
                if (i >= 0) InstanceDefinitions[i]!.Id = d.Id;
            }
            foreach (var o in s.Objects)
            {
                var a = o.Attributes.Duplicate();
                a.LayerIndex = layerMap.GetValueOrDefault(a.LayerIndex, S.CurrentLayer);
                Objects.Add(o.Geometry, a);
            }
            return true;
        }

        public void Dispose()
        {
            if (ActiveDoc == this) ActiveDoc = null;
        }
    }
}
