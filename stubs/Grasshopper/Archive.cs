// Stand-in for Grasshopper (Rhino's visual programming host): GH_Archive, which saves and reads
// documents in the stand-in's own JSON format (objects by component id, positions, values, wires).
using System.Drawing;
using System.Text.Json.Nodes;
using Grasshopper;
using Grasshopper.Kernel;

namespace GH_IO.Serialization
{
    public class GH_Archive
    {
        const string Format = "Grasshopper stand-in archive 1";
        JsonObject _root = new() { ["format"] = Format };

        public bool AppendObject(GH_Document document, string name)
        {
            _root[name] = document.Write();
            return true;
        }

        public bool ExtractObject(GH_Document document, string name)
        {
            try { return _root[name] is JsonObject o && document.Read(o); }
            catch { return false; }
        }

        /// <summary>
        /// This writes JSON tagged with the format string, unlike Grasshopper's GH_Archive, whose
        /// .gh and .ghx files are binary or XML. Neither reads the other's files.
        /// </summary>
        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            if (File.Exists(path))
            {
                if (!overwrite) return false;
                if (createBackup) File.Copy(path, path + ".bak", true);
            }
            File.WriteAllText(path, _root.ToJsonString());
            return true;
        }

        public bool ReadFromFile(string path)
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o || (string?)o["format"] != Format) return false;
                _root = o;
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
            {
                return false;
            }
        }
    }
}

namespace Grasshopper.Kernel
{
    public sealed partial class GH_Document
    {
        internal JsonObject Write()
        {
            var objects = new JsonArray();
            foreach (var obj in _objects.Cast<GH_DocumentObject>())
            {
                var pivot = obj.Attributes?.Pivot ?? PointF.Empty;
                var o = new JsonObject
                {
                    ["type"] = obj.ComponentGuid.ToString(),
                    ["id"] = obj.InstanceGuid.ToString(),
                    ["pivot"] = new JsonArray(pivot.X, pivot.Y),
                    ["ports"] = Ids(Ports(obj)),
                    ["sources"] = new JsonArray(Inputs(obj).Select(p => (JsonNode)Ids(p.Sources)).ToArray()),
                };
                obj.Write(o);
                objects.Add(o);
            }
            return new JsonObject { ["objects"] = objects };
        }

        static JsonArray Ids(IEnumerable<IGH_Param> ports) => new(ports.Select(p => (JsonNode)p.InstanceGuid.ToString()).ToArray());

        // Fails on an object whose component is not in the catalog.
        internal bool Read(JsonObject root)
        {
            var ports = new Dictionary<Guid, IGH_Param>();
            var wiring = new List<(List<IGH_Param> Inputs, JsonArray Sources)>();
            foreach (var o in root["objects"]!.AsArray().Cast<JsonObject>())
            {
                if (Instances.ComponentServer.EmitObject(Guid.Parse((string)o["type"]!)) is not GH_DocumentObject obj) return false;
                obj.InstanceGuid = Guid.Parse((string)o["id"]!);
                obj.CreateAttributes();
                var pivot = o["pivot"]!.AsArray();
                obj.Attributes!.Pivot = new PointF((float)pivot[0]!, (float)pivot[1]!);
                var own = Ports(obj).ToList();
                var ids = o["ports"]!.AsArray();
                for (var i = 0; i < Math.Min(own.Count, ids.Count); i++)
                {
                    ((GH_DocumentObject)own[i]).InstanceGuid = Guid.Parse((string)ids[i]!);
                    ports[own[i].InstanceGuid] = own[i];
                }
                obj.Read(o);
                AddObject(obj, false);
                wiring.Add((Inputs(obj).ToList(), o["sources"]!.AsArray()));
            }
            foreach (var (inputs, sources) in wiring)
                for (var i = 0; i < Math.Min(inputs.Count, sources.Count); i++)
                    foreach (var id in sources[i]!.AsArray())
                        if (ports.TryGetValue(Guid.Parse((string)id!), out var source)) inputs[i].AddSource(source);
            IsModified = false;
            return true;
        }
    }
}
