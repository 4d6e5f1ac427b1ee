// Stand-in for the Rhino host's SDK (RhinoCommon): file access in this stand-in's own format
// (the document state as JSON; see RhinoDoc.Write3dmFile). DWG files are not read.
using System.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.FileIO
{
    public class SerializationOptions
    {
        public bool WriteUserData { get; set; }
        public int RhinoVersion { get; set; } = 8;
    }

    public class FileWriteOptions
    {
        public int FileVersion { get; set; } = 8;
        public bool WriteUserData { get; set; } = true;
        public bool SuppressDialogBoxes { get; set; }
        public bool SuppressAllInput { get; set; }
        public bool UpdateDocumentPath { get; set; } = true;
        public bool WriteSelectedObjectsOnly { get; set; }
    }

    public class FileDwgReadOptions { }

    public static class FileDwg
    {
        public static bool Read(string path, RhinoDoc doc, FileDwgReadOptions options) => false;
    }

    public class File3dm : IDisposable
    {
        internal readonly DocState S;
        File3dm(DocState s) { S = s; Objects = new(this); AllLayers = new(s.Layers); Settings = new(s); }
        public File3dm() : this(new DocState()) { }
        /// <summary>
        /// This reads the JSON state that RhinoDoc.Write3dmFile writes, not a 3dm file as
        /// RhinoCommon's File3dm.Read does. A missing or unparsable file gives null.
        /// </summary>
        public static File3dm? Read(string path) => RhinoDoc.ReadState(path) is { } s ? new File3dm(s) : null;
        /// <summary>
        /// The version argument is ignored and the same JSON is written for every value, unlike
        /// RhinoCommon, which writes the requested 3dm version.
        /// </summary>
        public bool Write(string path, int version)
        {
            try { File.WriteAllText(path, Ser.Write(S)!.ToJsonString()); return true; }
            catch (IOException) { return false; }
        }
        public File3dmObjectTable Objects { get; }
        public File3dmLayerTable AllLayers { get; }
        public File3dmInstanceDefinitionTable AllInstanceDefinitions => new(S.InstanceDefinitions.Select(d => new InstanceDefinitionGeometry
        {
            Id = d.Id, Name = d.Name, Index = d.Index, IsDeleted = d.IsDeleted, Description = d.Description, Url = d.Url,
            UrlDescription = d.UrlDescription, ObjectIds = d.Objects.Select(o => o.Id).ToArray(),
        }).ToList());
        public File3dmSettings Settings { get; }
        public void Dispose() { }
    }

    public class File3dmSettings
    {
        readonly DocState _s;
        internal File3dmSettings(DocState s) { _s = s; }
        public UnitSystem ModelUnitSystem { get => _s.ModelUnits; set => _s.ModelUnits = value; }
        public double ModelAbsoluteTolerance { get => _s.AbsoluteTolerance; set => _s.AbsoluteTolerance = value; }
    }

    public class File3dmObject
    {
        readonly RhinoObject _o;
        internal File3dmObject(RhinoObject o) { _o = o; }
        public Guid Id => _o.Id;
        public GeometryBase Geometry => _o.Geometry;
        public ObjectAttributes Attributes => _o.Attributes;
        public bool IsDeleted => _o.IsDeleted;
        public string? Name => _o.Name;
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        readonly File3dm _f;
        internal File3dmObjectTable(File3dm f) { _f = f; }
        IEnumerable<RhinoObject> All => _f.S.Objects.Concat(_f.S.InstanceDefinitions.SelectMany(d => d.Objects));
        public int Count => All.Count();
        public File3dmObject? FindId(Guid id) => All.FirstOrDefault(o => o.Id == id) is { } o ? new File3dmObject(o) : null;
        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
        {
            var a = attributes?.Duplicate() ?? new ObjectAttributes();
            if (a.ObjectId == Guid.Empty) a.ObjectId = Guid.NewGuid();
            _f.S.Objects.Add(RhinoObject.Create(geometry.Duplicate(), a));
            return a.ObjectId;
        }
        public void Clear()
        {
            _f.S.Objects.Clear();
            foreach (var d in _f.S.InstanceDefinitions) d.Objects.Clear();
        }
        public IEnumerator<File3dmObject> GetEnumerator() => All.Select(o => new File3dmObject(o)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class File3dmLayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> _l;
        internal File3dmLayerTable(List<Layer> l) { _l = l; }
        public int Count => _l.Count;
        public Layer? FindId(Guid id) => _l.FirstOrDefault(l => l.Id == id);
        public Layer? FindIndex(int index) => index >= 0 && index < _l.Count ? _l[index] : null;
        public IEnumerator<Layer> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class File3dmInstanceDefinitionTable : IEnumerable<InstanceDefinitionGeometry>
    {
        readonly List<InstanceDefinitionGeometry> _d;
        internal File3dmInstanceDefinitionTable(List<InstanceDefinitionGeometry> d) { _d = d; }
        public int Count => _d.Count;
        public InstanceDefinitionGeometry? FindId(Guid id) => _d.FirstOrDefault(d => d.Id == id);
        public IEnumerator<InstanceDefinitionGeometry> GetEnumerator() => _d.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
