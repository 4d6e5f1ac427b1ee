namespace Almetec.Core.Dwg;

public static class DwgUnitsReader
{
    /// <summary>
    /// The drawing's own $INSUNITS header variable, read from a DWG or DXF header.
    /// </summary>
    public static ACadSharp.Types.Units.UnitsType ReadInsUnits(string path)
    {
        if (Path.GetExtension(path).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            using var reader = new ACadSharp.IO.DxfReader(path);
            return reader.ReadHeader().InsUnits;
        }

        using var dwgReader = new ACadSharp.IO.DwgReader(path);
        return dwgReader.ReadHeader().InsUnits;
    }
}
