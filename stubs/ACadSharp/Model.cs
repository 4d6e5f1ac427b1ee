// Replacement for the ACadSharp package (not served here): only the types and members that
// Almetec's Dwg extractors and RhinoModelLoadHost use.
namespace CSMath
{
    public readonly record struct XY(double X, double Y);
    public readonly record struct XYZ(double X, double Y, double Z);
}

namespace ACadSharp.Types.Units
{
    // Numbered as the DXF $INSUNITS header variable stores them.
    public enum UnitsType
    {
        Unitless, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils,
        Yards, Angstroms, Nanometers, Microns, Decimeters, Dekameters, Hectometers, Gigameters,
        Astronomical, Lightyears, Parsecs, USSurveyFeet, USSurveyInch, USSurveyYard, USSurveyMile
    }
}

namespace ACadSharp.Tables
{
    public class Layer
    {
        public string Name { get; set; } = "0";
    }
}

namespace ACadSharp.Blocks
{
    public class BlockRecord
    {
        public string Name { get; set; } = string.Empty;
    }
}

namespace ACadSharp.Header
{
    public class CadHeader
    {
        public ACadSharp.Types.Units.UnitsType InsUnits { get; set; }
    }
}

namespace ACadSharp
{
    using ACadSharp.Entities;
    using ACadSharp.Header;

    public class CadDocument
    {
        public CadHeader Header { get; } = new();
        public List<Entity> Entities { get; } = new();
    }
}

namespace ACadSharp.Entities
{
    using CSMath;

    public abstract class Entity
    {
        /// <summary>
        /// In this stub the layer is null when the entity has no layer, unlike ACadSharp, where
        /// every entity sits on a layer and defaults to layer "0".
        /// </summary>
        public ACadSharp.Tables.Layer? Layer { get; set; }
    }

    public class Line : Entity
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
    }

    public class LwPolyline : Entity
    {
        public class Vertex
        {
            public XY Location { get; set; }
        }

        public List<Vertex> Vertices { get; } = new();
    }

    public class DimensionLinear : Entity
    {
        public double Measurement { get; set; }
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
    }

    public abstract class TextBase : Entity
    {
        public string Value { get; set; } = string.Empty;
        public XYZ InsertPoint { get; set; }
        public double Height { get; set; }
    }

    public class TextEntity : TextBase
    {
    }

    public class MText : TextBase
    {
    }

    public class AttributeEntity : TextBase
    {
        public string Tag { get; set; } = string.Empty;
    }

    public class Insert : Entity
    {
        public ACadSharp.Blocks.BlockRecord? Block { get; set; }
        public XYZ InsertPoint { get; set; }
        /// <summary>Rotation in radians.</summary>
        public double Rotation { get; set; }
        public List<AttributeEntity> Attributes { get; } = new();
    }
}
