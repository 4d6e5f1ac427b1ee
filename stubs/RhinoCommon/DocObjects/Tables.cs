// Stand-in for the Rhino host's SDK (RhinoCommon): the document's tables over its in-memory state.
// Object changes raise the RhinoDoc object events synchronously.
using System.Collections;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects.Tables
{
    public abstract class CommonComponentTable<T> : IEnumerable<T> where T : ModelComponent
    {
        internal readonly RhinoDoc Doc;
        internal CommonComponentTable(RhinoDoc doc) { Doc = doc; }
        internal abstract List<T> L { get; }
        public int Count => L.Count;
        public T? this[int index] => index >= 0 && index < L.Count ? L[index] : null;
        public T? FindIndex(int index) => this[index];
        public T? FindId(Guid id) => id == Guid.Empty ? null : L.FirstOrDefault(x => x.Id == id);
        public T? FindName(string name) => L.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        internal virtual bool CanAdd(T item) => true;
        public int Add(T item)
        {
            if (!CanAdd(item)) return -1;
            var c = Ser.Clone(item);
            c.Index = L.Count;
            c.IsDeleted = false;
            if (c.Id == Guid.Empty || FindId(c.Id) != null) c.Id = Guid.NewGuid();
            c.Doc = Doc;
            L.Add(c);
            return c.Index;
        }
        public bool Modify(T newSettings, int index, bool quiet)
        {
            var old = this[index];
            if (old is null || old.IsDeleted) return false;
            var c = Ser.Clone(newSettings);
            c.Index = old.Index; c.Id = old.Id; c.IsDeleted = false;
            Ser.Copy(c, old);
            return true;
        }
        public bool Modify(T newSettings, Guid id, bool quiet) => FindId(id) is { } old && Modify(newSettings, old.Index, quiet);
        public virtual bool Delete(int index, bool quiet)
        {
            if (this[index] is not { IsDeleted: false } x) return false;
            x.IsDeleted = true;
            return true;
        }
        public bool Delete(T item) => Delete(item.Index, true);
        public IEnumerator<T> GetEnumerator() => L.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable : CommonComponentTable<Layer>
    {
        internal LayerTable(RhinoDoc d) : base(d) { }
        internal override List<Layer> L => Doc.S.Layers;
        internal override bool CanAdd(Layer item)
        {
            if (string.IsNullOrWhiteSpace(item.Name)) item.Name = $"Layer {L.Count + 1:00}";
            var parent = FindId(item.ParentLayerId);
            return !L.Any(l => !l.IsDeleted && l.ParentLayerId == (parent?.Id ?? Guid.Empty) && string.Equals(l.Name, item.Name, StringComparison.OrdinalIgnoreCase));
        }
        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
        public int CurrentLayerIndex => Doc.S.CurrentLayer;
        public Layer CurrentLayer => L[Doc.S.CurrentLayer];
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (this[layerIndex] is not { IsDeleted: false }) return false;
            Doc.S.CurrentLayer = layerIndex;
            return true;
        }
        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            L.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;
        IEnumerable<Layer> Tree(Layer root) => new[] { root }.Concat(L.Where(l => !l.IsDeleted && l.ParentLayerId == root.Id && l != root).SelectMany(Tree));
        public override bool Delete(int layerIndex, bool quiet)
        {
            if (this[layerIndex] is not { IsDeleted: false } layer || layerIndex == Doc.S.CurrentLayer) return false;
            var tree = Tree(layer).ToList();
            if (tree.Any(l => l.Index == Doc.S.CurrentLayer) || Doc.S.Objects.Any(o => tree.Any(l => l.Index == o.Attr.LayerIndex))) return false;
            foreach (var l in tree) l.IsDeleted = true;
            return true;
        }
        public bool Delete(Guid layerId, bool quiet) => FindId(layerId) is { } l && Delete(l.Index, quiet);
        public bool Delete(Layer layer, bool quiet) => Delete(layer.Index, quiet);
        public bool Purge(int layerIndex, bool quiet)
        {
            if (this[layerIndex] is not { IsDeleted: false } layer || layerIndex == Doc.S.CurrentLayer) return false;
            var tree = Tree(layer).Select(l => l.Index).ToHashSet();
            foreach (var o in Doc.S.Objects.Where(o => tree.Contains(o.Attr.LayerIndex)).ToList()) Doc.Objects.Delete(o.Id, true);
            return Delete(layerIndex, quiet);
        }
        public bool Purge(Guid layerId, bool quiet) => FindId(layerId) is { } l && Purge(l.Index, quiet);
    }

    public sealed class MaterialTable : CommonComponentTable<Material>
    {
        internal MaterialTable(RhinoDoc d) : base(d) { }
        internal override List<Material> L => Doc.S.Materials;
        public int Add() => Add(new Material());
    }

    public sealed class LinetypeTable : CommonComponentTable<Linetype>
    {
        internal LinetypeTable(RhinoDoc d) : base(d) { }
        internal override List<Linetype> L => Doc.S.Linetypes;
    }

    public sealed class HatchPatternTable : CommonComponentTable<HatchPattern>
    {
        internal HatchPatternTable(RhinoDoc d) : base(d) { }
        internal override List<HatchPattern> L => Doc.S.HatchPatterns;
    }

    public sealed class DimStyleTable : CommonComponentTable<DimensionStyle>
    {
        internal DimStyleTable(RhinoDoc d) : base(d) { }
        internal override List<DimensionStyle> L => Doc.S.DimStyles;
        /// <summary>
        /// reference is ignored, so the style goes in through the plain Add. RhinoCommon uses the
        /// flag to mark the new style as a reference style that is not saved with the document.
        /// </summary>
        public int Add(DimensionStyle dimstyle, bool reference) => Add(dimstyle);
    }

    public sealed class GroupTable : CommonComponentTable<Group>
    {
        internal GroupTable(RhinoDoc d) : base(d) { }
        internal override List<Group> L => Doc.S.Groups;
        public int Add() => Add(new Group());
        public int Add(string groupName) => Add(new Group { Name = groupName });
        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            var index = Add(groupName);
            if (index >= 0)
                foreach (var o in objectIds.Select(Doc.Objects.FindId).OfType<RhinoObject>())
                {
                    var a = o.Attributes.Duplicate();
                    a.AddToGroup(index);
                    Doc.Objects.ModifyAttributes(o, a, true);
                }
            return index;
        }
    }

    public sealed class InstanceDefinitionTable : CommonComponentTable<InstanceDefinition>
    {
        internal InstanceDefinitionTable(RhinoDoc d) : base(d) { }
        internal override List<InstanceDefinition> L => Doc.S.InstanceDefinitions;
        public InstanceDefinition? Find(string instanceDefinitionName) => FindName(instanceDefinitionName);
        public InstanceDefinition? Find(Guid instanceId, bool ignoreDeletedInstanceDefinitions) =>
            FindId(instanceId) is { } d && !(ignoreDeletedInstanceDefinitions && d.IsDeleted) ? d : null;
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes) =>
            Add(name, description, "", "", basePoint, geometry, attributes);
        public int Add(string name, string description, string url, string urlTag, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes>? attributes)
        {
            if (string.IsNullOrEmpty(name) || FindName(name) != null) return -1;
            var objects = Members(geometry, attributes);
            if (objects.Count == 0) return -1;
            var index = Add(new InstanceDefinition { Name = name, Description = description, Url = url, UrlDescription = urlTag, BasePoint = basePoint });
            L[index].Objects = objects;
            Doc.Link();
            return index;
        }
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) => Add(name, description, basePoint, geometry, Array.Empty<ObjectAttributes>());
        static List<RhinoObject> Members(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes>? attributes)
        {
            var attrs = attributes?.ToList() ?? new();
            return geometry.Select((g, i) =>
            {
                var a = i < attrs.Count ? attrs[i].Duplicate() : new ObjectAttributes();
                a.ObjectId = Guid.NewGuid();
                a.Mode = ObjectMode.InstanceDefinitionObject;
                return RhinoObject.Create(g.Duplicate(), a);
            }).ToList();
        }
        public bool Modify(int idefIndex, string newName, string newDescription, string newUrl, string newUrlTag, bool quiet)
        {
            if (this[idefIndex] is not { IsDeleted: false } d || L.Any(x => x != d && !x.IsDeleted && string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase))) return false;
            d.Name = newName; d.Description = newDescription; d.Url = newUrl; d.UrlDescription = newUrlTag;
            return true;
        }
        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes>? newAttributes)
        {
            if (this[idefIndex] is not { IsDeleted: false } d) return false;
            var objects = Members(newGeometry, newAttributes);
            if (objects.Count == 0) return false;
            d.Objects = objects;
            Doc.Link();
            return true;
        }
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            if (this[idefIndex] is not { IsDeleted: false } d) return false;
            var refs = d.GetReferences(0);
            if (refs.Length > 0 && !deleteReferences) return false;
            foreach (var r in refs) Doc.Objects.Delete(r.Id, true);
            d.IsDeleted = true;
            return true;
        }
        public override bool Delete(int idefIndex, bool quiet) => Delete(idefIndex, false, quiet);
    }

    public sealed class NamedViewTable : IEnumerable<ViewInfo>
    {
        readonly RhinoDoc _doc;
        internal NamedViewTable(RhinoDoc d) { _doc = d; }
        List<ViewInfo> L => _doc.S.NamedViews;
        public int Count => L.Count;
        public ViewInfo this[int index] => L[index];
        public int Add(ViewInfo view)
        {
            if (string.IsNullOrEmpty(view.Name)) return -1;
            Delete(FindByName(view.Name));
            L.Add(Ser.Clone(view));
            return L.Count - 1;
        }
        public int FindByName(string name) => L.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Delete(int index)
        {
            if (index < 0 || index >= L.Count) return false;
            L.RemoveAt(index);
            return true;
        }
        public IEnumerator<ViewInfo> GetEnumerator() => L.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class StringTable
    {
        readonly RhinoDoc _doc;
        internal StringTable(RhinoDoc d) { _doc = d; }
        static string K(string section, string entry) => section + "\\" + entry;
        public int Count => _doc.S.Strings.Count;
        public string? SetString(string section, string entry, string value) => SetString(K(section, entry), value);
        public string? SetString(string key, string value)
        {
            _doc.S.Strings.TryGetValue(key, out var old);
            _doc.S.Strings[key] = value;
            return old;
        }
        public string? GetValue(string section, string entry) => GetValue(K(section, entry));
        public string? GetValue(string key) => _doc.S.Strings.TryGetValue(key, out var v) ? v : null;
        public void Delete(string section, string entry) => _doc.S.Strings.Remove(K(section, entry));
        public void Delete(string key) => _doc.S.Strings.Remove(key);
    }

    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoDoc _doc;
        internal ViewTable(RhinoDoc d) { _doc = d; }
        public RhinoView? ActiveView
        {
            get => _doc.S.Views.Concat(_doc.S.PageViews).FirstOrDefault(v => v.MainViewport.Id == _doc.S.ActiveViewId) ?? _doc.S.Views.FirstOrDefault();
            set { if (value != null) _doc.S.ActiveViewId = value.MainViewport.Id; }
        }
        public RhinoPageView? AddPageView(string title, double pageWidth, double pageHeight)
        {
            var page = new RhinoPageView { PageName = title, PageWidth = pageWidth, PageHeight = pageHeight, PageNumber = _doc.S.PageViews.Count };
            page.MainViewport.Name = title;
            page.Doc = _doc;
            _doc.S.PageViews.Add(page);
            return page;
        }
        public RhinoPageView[] GetPageViews() => _doc.S.PageViews.ToArray();
        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) =>
            (includeStandardViews ? _doc.S.Views : Enumerable.Empty<RhinoView>()).Concat(includePageViews ? _doc.S.PageViews : Enumerable.Empty<RhinoView>()).ToArray();
        /// <summary>
        /// The body is empty here, while RhinoCommon redraws every view of the document.
        /// </summary>
        public void Redraw() { }
        public IEnumerator<RhinoView> GetEnumerator() => GetViewList(true, true).AsEnumerable().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        internal ObjectTable(RhinoDoc d) { _doc = d; }
        List<RhinoObject> L => _doc.S.Objects;
        public int Count => L.Count;

        public Guid Add(GeometryBase geometry) => Add(geometry, null);
        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
        {
            if (geometry is null || !geometry.IsValid) return Guid.Empty;
            var a = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.S.CurrentLayer };
            if (a.ObjectId == Guid.Empty || FindId(a.ObjectId) != null) a.ObjectId = Guid.NewGuid();
            if (_doc.Layers[a.LayerIndex] is not { IsDeleted: false }) a.LayerIndex = _doc.S.CurrentLayer;
            if (a.Mode == ObjectMode.InstanceDefinitionObject) a.Mode = ObjectMode.Normal;
            var o = RhinoObject.Create(geometry.Duplicate(), a);
            o.Doc = _doc;
            L.Add(o);
            RhinoDoc.RaiseAdd(o);
            return o.Id;
        }
        public Guid AddPoint(Point3d point) => Add(new Geometry.Point(point));
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Geometry.Point(point), attributes);
        public Guid AddLine(Point3d from, Point3d to) => Add(new LineCurve(from, to));
        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => Add(new LineCurve(from, to), attributes);
        public Guid AddLine(Line line) => Add(new LineCurve(line));
        public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points) => Add(new PolylineCurve(points));
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => Add(new PolylineCurve(points), attributes);
        public Guid AddCurve(Curve curve) => Add(curve);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddSurface(Surface surface) => Add(surface);
        public Guid AddSurface(Surface surface, ObjectAttributes attributes) => Add(surface, attributes);
        public Guid AddExtrusion(Extrusion extrusion) => Add(extrusion);
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) => Add(extrusion, attributes);
        public Guid AddBrep(Brep brep) => Add(brep);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddMesh(Mesh mesh) => Add(mesh);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
        public Guid AddBox(Box box) => Add(box.ToBrep());
        public Guid AddBox(Box box, ObjectAttributes attributes) => Add(box.ToBrep(), attributes);
        public Guid AddInstanceObject(int instanceDefinitionIndex, Geometry.Transform instanceXform) => AddInstanceObject(instanceDefinitionIndex, instanceXform, null);
        public Guid AddInstanceObject(int instanceDefinitionIndex, Geometry.Transform instanceXform, ObjectAttributes? attributes) =>
            _doc.InstanceDefinitions[instanceDefinitionIndex] is { IsDeleted: false } d ? Add(new InstanceReferenceGeometry(d.Id, instanceXform), attributes) : Guid.Empty;
        /// <summary>
        /// The clipping plane goes through the plain Add, and history and reference are ignored. No
        /// history record is kept, and the object is never marked as a reference object as
        /// RhinoCommon would do when reference is true.
        /// </summary>
        public Guid AddClippingPlaneSurface(ClippingPlaneSurface clippingPlane, ObjectAttributes attributes, HistoryRecord? history, bool reference) => Add(clippingPlane, attributes);

        public RhinoObject? FindId(Guid id) => id == Guid.Empty ? null : L.FirstOrDefault(o => o.Id == id);
        public RhinoObject? Find(Guid id) => FindId(id);
        public RhinoObject[] FindByLayer(Layer layer) => L.Where(o => o.Attr.LayerIndex == layer.Index).ToArray();
        public RhinoObject[] FindByLayer(string layerName) => _doc.Layers.FindName(layerName) is { } l ? FindByLayer(l) : Array.Empty<RhinoObject>();
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => L.Where(settings.Accepts).ToList();
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });
        /// <summary>
        /// includeLights and includeGrips are ignored. Every object whose selection flag is set is
        /// returned, whereas RhinoCommon leaves out lights and grips unless the flags ask for them.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => L.Where(o => o.IsSelected(false) > 0).ToList();
        public bool Select(Guid objectId) => FindId(objectId) is { } o && o.Select(true) > 0;
        public bool Select(Guid objectId, bool select) => FindId(objectId) is { } o && o.Select(select) > 0;
        public int UnselectAll() { foreach (var o in L) o.Select(false); return L.Count; }

        public bool Delete(Guid objectId, bool quiet) => FindId(objectId) is { } o && Delete(o, quiet);
        /// <summary>
        /// The object is taken out of the list rather than kept in the table as a deleted object.
        /// So ObjectEnumeratorSettings.DeletedObjects can never find it here, unlike RhinoCommon,
        /// where deleted objects stay in the table so the deletion can be undone. quiet is ignored
        /// too.
        /// </summary>
        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj.IsLocked || !L.Remove(obj)) return false;
            obj.IsDeleted = true;
            RhinoDoc.RaiseDelete(obj);
            return true;
        }
        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.ToList().Count(id => Delete(id, quiet));

        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            var i = L.FindIndex(o => o.Id == objectId);
            if (i < 0 || geometry is null || !ignoreModes && L[i].IsLocked) return false;
            var old = L[i];
            var n = RhinoObject.Create(geometry.Duplicate(), old.Attr);
            n.Doc = _doc;
            L[i] = n;
            old.IsDeleted = true;
            RhinoDoc.RaiseReplace(old, n);
            return true;
        }
        public bool Replace(Guid objectId, GeometryBase geometry) => Replace(objectId, geometry, false);
        public Guid Transform(Guid objectId, Geometry.Transform xform, bool deleteOriginal)
        {
            if (FindId(objectId) is not { } o) return Guid.Empty;
            var g = o.Geometry.Duplicate();
            g.Transform(xform);
            if (deleteOriginal) return Replace(objectId, g, false) ? objectId : Guid.Empty;
            var a = o.Attributes.Duplicate();
            a.ObjectId = Guid.Empty;
            return Add(g, a);
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj is null || newAttributes is null || !L.Contains(obj)) return false;
            var old = obj.Attr;
            var a = newAttributes.Duplicate();
            a.ObjectId = obj.Id;
            obj.Attr = a;
            RhinoDoc.RaiseModify(obj, old, a);
            return true;
        }
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => FindId(objectId) is { } o && ModifyAttributes(o, newAttributes, quiet);
        /// <summary>
        /// ignoreLayerMode is ignored in all four methods, which only rewrite the object's Mode
        /// through ModifyAttributes. In RhinoCommon the flag decides whether the layer's own lock
        /// or visibility state should stop the change.
        /// </summary>
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Locked);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal);
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Hidden);
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal);
        bool SetMode(Guid id, ObjectMode mode)
        {
            if (FindId(id) is not { } o) return false;
            var a = o.Attributes.Duplicate();
            a.Mode = mode;
            return ModifyAttributes(o, a, true);
        }
        internal bool Commit(RhinoObject obj)
        {
            if (!L.Contains(obj)) return false;
            RhinoDoc.RaiseModify(obj, obj.Attr, obj.Attr);
            return true;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => L.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
