// Stand-in for the Rhino host's SDK (RhinoCommon): table entries (layers, materials, linetypes,
// styles, groups, block definitions), object attributes and document objects.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Annotation = 0x200,
        InstanceDefinition = 0x800, InstanceReference = 0x1000, Detail = 0x8000, Hatch = 0x10000,
        ClipPlane = 0x20000000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF,
    }
    public enum ObjectMode { Normal, Hidden, Locked, InstanceDefinitionObject }
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }
    public enum ObjectLinetypeSource { LinetypeFromLayer, LinetypeFromObject, LinetypeFromParent }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }
    public enum ObjectPlotColorSource { PlotColorFromLayer, PlotColorFromObject, PlotColorFromDisplay, PlotColorFromParent }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer, PlotWeightFromObject, PlotWeightFromParent }
    [Flags] public enum ObjectDecoration { None = 0, StartArrowhead = 1, EndArrowhead = 2, BothArrowhead = 3 }
    public enum ActiveSpace { None, ModelSpace, PageSpace }
    public enum LineCapStyle { None, Flat, Square, Round }
    public enum LineJoinStyle { None, Round, Miter, Bevel }
    public enum HatchPatternFillType { Solid, Lines, Gradient }

    public abstract class ModelComponent : CommonObject
    {
        public Guid Id { get; set; }
        public int Index { get; internal set; } = -1;
        public string Name { get; set; } = "";
        public bool IsDeleted { get; internal set; }
        public bool IsReference { get; internal set; }
        public ArchivableDictionary UserDictionary { get; private set; } = new();
        public string? GetUserString(string key) => UserDictionary.GetString(key, null);
        public bool SetUserString(string key, string? value) => value is null ? UserDictionary.Remove(key) : UserDictionary.Set(key, value);
        [NonSerialized] internal RhinoDoc? Doc;
    }

    public class Layer : ModelComponent
    {
        public Color Color { get; set; } = Color.Black;
        public Color PlotColor { get; set; } = Color.Black;
        public double PlotWeight { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsExpanded { get; set; } = true;
        public Guid ParentLayerId { get; set; }
        public int RenderMaterialIndex { get; set; } = -1;
        public int LinetypeIndex { get; set; } = -1;
        public int LayerIndex => Index;
        public string FullPath
        {
            get
            {
                var path = Name;
                var seen = new HashSet<Guid> { Id };
                for (var p = Doc?.Layers.FindId(ParentLayerId); p != null && seen.Add(p.Id); p = Doc!.Layers.FindId(p.ParentLayerId))
                    path = p.Name + "::" + path;
                return path;
            }
        }
        public static string GetLeafName(string fullPath) => fullPath[(fullPath.LastIndexOf("::", StringComparison.Ordinal) is var i and >= 0 ? i + 2 : 0)..];
    }

    public class Material : ModelComponent
    {
        public Color DiffuseColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        public double Reflectivity { get; set; }
        public double Shine { get; set; }
        public double Transparency { get; set; }
        public Guid RenderMaterialInstanceId { get; set; }
        public int MaterialIndex => Index;
        public bool IsDefaultMaterial => Index < 0;
        public Render.RenderMaterial? RenderMaterial => Doc?.RenderMaterials.Find(RenderMaterialInstanceId);
    }

    public class Linetype : ModelComponent
    {
        readonly List<(double length, bool solid)> _segments = new();
        public int LinetypeIndex => Index;
        public double Width { get; set; }
        public UnitSystem WidthUnits { get; set; } = UnitSystem.None;
        public LineCapStyle LineCapStyle { get; set; } = LineCapStyle.Round;
        public LineJoinStyle LineJoinStyle { get; set; } = LineJoinStyle.Round;
        public bool AlwaysModelDistances { get; set; }
        public bool IsPatternLocked { get; set; }
        public int SegmentCount => _segments.Count;
        public double PatternLength => _segments.Sum(s => s.length);
        public int AppendSegment(double length, bool isSolid) { _segments.Add((length, isSolid)); return _segments.Count - 1; }
        public void GetSegment(int index, out double length, out bool isSolid) => (length, isSolid) = _segments[index];
    }

    public class Font
    {
        public Font(string familyName) { FaceName = familyName; }
        public string FaceName { get; }
        public string FamilyName => FaceName;
    }

    public class DimensionStyle : ModelComponent
    {
        public Font Font { get; set; } = new("Arial");
        public Guid ParentId { get; set; }
        public double TextHeight { get; set; } = 1;
    }

    public class HatchPattern : ModelComponent
    {
        public string Description { get; set; } = "";
        public HatchPatternFillType FillType { get; set; } = HatchPatternFillType.Solid;
        public int HatchLineCount { get; set; }
    }

    public class Group : ModelComponent { }

    public class InstanceDefinition : ModelComponent
    {
        internal List<RhinoObject> Objects = new();
        public string Description { get; internal set; } = "";
        public string Url { get; internal set; } = "";
        public string UrlDescription { get; internal set; } = "";
        public Point3d BasePoint { get; internal set; }
        public RhinoObject[] GetObjects() => Objects.ToArray();
        public int ObjectCount => Objects.Count;
        /// <summary>
        /// wheretoLook is ignored, so every InstanceObject from Doc.AllObjects whose reference
        /// names this definition's Id is returned. RhinoCommon uses the value to choose between
        /// top-level references, nested references, or references from other definitions.
        /// </summary>
        public InstanceObject[] GetReferences(int wheretoLook) => Doc is null ? Array.Empty<InstanceObject>() :
            Doc.AllObjects().OfType<InstanceObject>().Where(o => o.Geometry is InstanceReferenceGeometry g && g.ParentIdefId == Id).ToArray();
        public bool InUse(int wheretoLook) => GetReferences(wheretoLook).Length > 0;
    }

    public class ObjectAttributes : CommonObject
    {
        readonly Dictionary<string, string> _userStrings = new();
        readonly List<int> _groups = new();
        public Guid ObjectId { get; set; }
        public string? Name { get; set; }
        public string? Url { get; set; }
        public int LayerIndex { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public double LinetypePatternScale { get; set; } = 1;
        public int MaterialIndex { get; set; } = -1;
        public bool Visible { get; set; } = true;
        public bool CastsShadows { get; set; } = true;
        public bool ReceivesShadows { get; set; } = true;
        public ObjectMode Mode { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public double PlotWeight { get; set; }
        public ObjectLinetypeSource LinetypeSource { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public int DisplayOrder { get; set; }
        public int WireDensity { get; set; } = 1;
        public ObjectDecoration ObjectDecoration { get; set; }
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public Guid ViewportId { get; set; }
        public int GroupCount => _groups.Count;
        public ObjectAttributes Duplicate() => Ser.Clone(this);
        public bool SetUserString(string key, string? value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value is null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }
        public string? GetUserString(string key) => _userStrings.TryGetValue(key, out var v) ? v : null;
        public bool DeleteUserString(string key) => _userStrings.Remove(key);
        public void DeleteAllUserStrings() => _userStrings.Clear();
        public int UserStringCount => _userStrings.Count;
        public NameValueCollection GetUserStrings()
        {
            var c = new NameValueCollection();
            foreach (var kv in _userStrings) c.Add(kv.Key, kv.Value);
            return c;
        }
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public void RemoveFromGroup(int groupIndex) => _groups.Remove(groupIndex);
        public void RemoveFromAllGroups() => _groups.Clear();
        public int[]? GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
    }

    public class HistoryRecord { }

    public class RhinoObject
    {
        internal GeometryBase Geo;
        internal ObjectAttributes Attr;
        bool _selected;
        [NonSerialized] internal RhinoDoc? Doc;
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes) { Geo = geometry; Attr = attributes; }
        internal static RhinoObject Create(GeometryBase g, ObjectAttributes a) => g switch
        {
            InstanceReferenceGeometry => new InstanceObject(g, a),
            DetailView => new DetailViewObject(g, a),
            _ => new RhinoObject(g, a),
        };
        public Guid Id => Attr.ObjectId;
        public GeometryBase Geometry => Geo;
        public ObjectAttributes Attributes { get => Attr; set => Attr = value; }
        public string? Name { get => Attr.Name; set => Attr.Name = value; }
        public ObjectType ObjectType => Geo.ObjectType;
        public RhinoDoc? Document => Doc;
        public bool IsDeleted { get; internal set; }
        public bool IsLocked => Attr.Mode == ObjectMode.Locked;
        public bool IsHidden => Attr.Mode == ObjectMode.Hidden;
        public bool Visible => Attr.Visible && !IsHidden;
        public bool CommitChanges() => Doc?.Objects.Commit(this) ?? false;
        /// <summary>
        /// This returns 1 whether it selects or clears the selection, and it always clears the flag
        /// on a deleted object. In RhinoCommon the result reports the selection state afterward and
        /// is 0 when the object ends up unselected.
        /// </summary>
        public int Select(bool on) { _selected = on && !IsDeleted; return 1; }
        /// <summary>
        /// Any selection reports 2 and checkSubObjects is ignored. RhinoCommon also returns 1 for
        /// an ordinary selection and 3 when only sub-objects are selected, keeping 2 for persistent
        /// selections.
        /// </summary>
        public int IsSelected(bool checkSubObjects) => _selected ? 2 : 0;
        public bool IsSelectable() => !IsDeleted && !IsHidden && !IsLocked;
        public BoundingBox GetBoundingBox(bool accurate) => Geo.GetBoundingBox(accurate);
        public override string ToString() => $"{ObjectType} {Id}";
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
        public Geometry.Transform InstanceXform => ((InstanceReferenceGeometry)Geo).Xform;
        public InstanceDefinition? InstanceDefinition => Doc?.InstanceDefinitions.FindId(((InstanceReferenceGeometry)Geo).ParentIdefId);
    }

    public class DetailViewObject : RhinoObject
    {
        internal RhinoViewport Vp = new();
        internal DetailViewObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
        public DetailView DetailGeometry => (DetailView)Geo;
        public RhinoViewport Viewport => Vp;
        /// <summary>
        /// This returns true without doing anything. Changes made through Viewport already act on
        /// Vp directly, whereas RhinoCommon needs this call to write a detail's viewport changes
        /// back to the document.
        /// </summary>
        public bool CommitViewportChanges() => true;
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => NewRhinoObject.Id;
        public RhinoDoc? Document => NewRhinoObject.Document;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        { RhinoObject = o; OldAttributes = oldAttributes; NewAttributes = newAttributes; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
        public RhinoDoc? Document => RhinoObject.Document;
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool SelectedObjectsFilter { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public int LayerIndexFilter { get; set; } = -1;
        internal bool Accepts(RhinoObject o) =>
            (o.Attributes.Mode switch { ObjectMode.Hidden => HiddenObjects, ObjectMode.Locked => LockedObjects, _ => NormalObjects })
            && (DeletedObjects || !o.IsDeleted) && (!SelectedObjectsFilter || o.IsSelected(false) > 0)
            && (ObjectTypeFilter & o.ObjectType) != 0 && (LayerIndexFilter < 0 || o.Attributes.LayerIndex == LayerIndexFilter);
    }

    public class ViewportInfo : CommonObject
    {
        public ViewportInfo() { }
        public ViewportInfo(RhinoViewport viewport) { Ser.Copy(viewport.Info, this); }
        public Point3d CameraLocation { get; set; } = new(0, 0, 100);
        public Vector3d CameraDirection { get; set; } = new(0, 0, -1);
        public Vector3d CameraUp { get; set; } = Vector3d.YAxis;
        public Point3d TargetPoint { get; set; } = Point3d.Origin;
        public double Camera35mmLensLength { get; set; } = 50;
        public bool IsParallelProjection { get; set; } = true;
        public bool IsPerspectiveProjection { get; set; }
        public bool IsTwoPointPerspectiveProjection { get; set; }
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;
    }

    public class ViewInfo
    {
        public ViewInfo(RhinoViewport viewport) { Viewport = new ViewportInfo(viewport); Name = viewport.Name; }
        public string Name { get; set; }
        public ViewportInfo Viewport { get; }
    }
}
