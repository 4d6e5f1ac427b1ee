// Replacement for the ACadSharp package (not served here): an ASCII DXF reader for the header
// units and the entities Almetec reads. Binary DWG decoding is beyond this replacement.
using System.Globalization;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// This stub reads only ASCII DXF, unlike ACadSharp's DxfReader, which also reads binary DXF.
/// </summary>
public sealed class DxfReader : IDisposable
{
    private readonly List<(int Code, string Value)> _pairs = new();

    public DxfReader(string path)
    {
        var lines = File.ReadAllLines(path);
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            _pairs.Add((int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1].Trim()));
        }
    }

    public static CadDocument Read(string path)
    {
        using var reader = new DxfReader(path);
        return reader.Read();
    }

    public CadHeader ReadHeader()
    {
        var header = new CadHeader();
        for (var i = 0; i + 1 < _pairs.Count; i++)
        {
            if (_pairs[i] == (9, "$INSUNITS"))
            {
                header.InsUnits = (UnitsType)int.Parse(_pairs[i + 1].Value, CultureInfo.InvariantCulture);
            }
        }
        return header;
    }

    public CadDocument Read()
    {
        var doc = new CadDocument();
        doc.Header.InsUnits = ReadHeader().InsUnits;
        var inEntities = false;
        Insert? owner = null;
        for (var i = 0; i < _pairs.Count; i++)
        {
            var (code, value) = _pairs[i];
            if (code == 2 && i > 0 && _pairs[i - 1] == (0, "SECTION"))
            {
                inEntities = value == "ENTITIES";
            }
            if (!inEntities || code != 0)
            {
                continue;
            }
            var end = i + 1;
            while (end < _pairs.Count && _pairs[end].Code != 0)
            {
                end++;
            }
            var group = _pairs.GetRange(i + 1, end - i - 1);
            var entity = Build(value, group);
            if (entity is AttributeEntity attribute && owner != null)
            {
                owner.Attributes.Add(attribute);
            }
            else if (entity != null)
            {
                doc.Entities.Add(entity);
                owner = entity as Insert;
            }
            else if (value == "SEQEND")
            {
                owner = null;
            }
        }
        return doc;
    }

    private static Entity? Build(string type, List<(int Code, string Value)> group)
    {
        double D(int code) => group.Where(p => p.Code == code)
            .Select(p => double.Parse(p.Value, CultureInfo.InvariantCulture)).FirstOrDefault();
        string S(int code) => group.FirstOrDefault(p => p.Code == code).Value ?? string.Empty;
        XYZ P(int code) => new(D(code), D(code + 10), D(code + 20));

        // In this stub, entity types not listed give null and are skipped, unlike ACadSharp, which
        // reads many more. Every DIMENSION becomes a DimensionLinear whatever its subtype.
        Entity? entity = type switch
        {
            "LINE" => new Line { StartPoint = P(10), EndPoint = P(11) },
            "LWPOLYLINE" => BuildPolyline(group),
            "DIMENSION" => new DimensionLinear { Measurement = D(42), FirstPoint = P(13), SecondPoint = P(14) },
            "MTEXT" => new MText
            {
                Value = string.Concat(group.Where(p => p.Code == 3).Select(p => p.Value)) + S(1),
                InsertPoint = P(10), Height = D(40),
            },
            "TEXT" => new TextEntity { Value = S(1), InsertPoint = P(10), Height = D(40) },
            "ATTRIB" => new AttributeEntity { Tag = S(2), Value = S(1), InsertPoint = P(10), Height = D(40) },
            "INSERT" => new Insert
            {
                Block = new Blocks.BlockRecord { Name = S(2) },
                InsertPoint = P(10),
                Rotation = D(50) * Math.PI / 180.0,
            },
            _ => null,
        };
        if (entity != null && group.Any(p => p.Code == 8))
        {
            // This stub makes a new Layer for each entity, unlike ACadSharp, which links the
            // entity to the document's layer table entry.
            entity.Layer = new Tables.Layer { Name = S(8) };
        }
        return entity;
    }

    private static LwPolyline BuildPolyline(List<(int Code, string Value)> group)
    {
        var polyline = new LwPolyline();
        for (var i = 0; i + 1 < group.Count; i++)
        {
            if (group[i].Code == 10 && group[i + 1].Code == 20)
            {
                polyline.Vertices.Add(new LwPolyline.Vertex
                {
                    Location = new XY(double.Parse(group[i].Value, CultureInfo.InvariantCulture),
                        double.Parse(group[i + 1].Value, CultureInfo.InvariantCulture)),
                });
            }
        }
        return polyline;
    }

    public void Dispose()
    {
    }
}

public sealed class DwgReader : IDisposable
{
    public DwgReader(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(path);
        }
    }

    public static CadDocument Read(string path)
    {
        using var reader = new DwgReader(path);
        return reader.Read();
    }

    public CadHeader ReadHeader() => throw new NotSupportedException("Binary DWG is not readable by this replacement; save the drawing as DXF.");

    /// <summary>
    /// This always throws in this stub, unlike ACadSharp, which decodes binary DWG files.
    /// </summary>
    public CadDocument Read() => throw new NotSupportedException("Binary DWG is not readable by this replacement; save the drawing as DXF.");

    public void Dispose()
    {
    }
}
