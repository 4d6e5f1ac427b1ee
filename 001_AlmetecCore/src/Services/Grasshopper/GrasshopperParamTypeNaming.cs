/*
 * Derives a readable Type label for a Grasshopper parameter by reflection, comparing base types
 * and attributes by name as strings. ResolveFromParamRuntimeType walks the base chain to the first
 * generic type in the listed param family and takes its goo type argument. It then maps that
 * argument to a label through a fixed table, then a TypeNameAttribute, then the class name without
 * its GH_ prefix. CanReadLiveTypeName holds when the TypeName getter is declared below GH_Param`1
 * or when the goo argument is concrete.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>Resolve a param's "Type" label from its runtime type.</summary>
public static class GrasshopperParamTypeNaming
{
    public const string UnknownLabel = "unknown";

    private static readonly Dictionary<string, string> GooDisplayNames = new(StringComparer.Ordinal)
    {
        ["IGH_Goo"]           = "Generic Data",
        ["IGH_GeometricGoo"]  = "Geometry",
        ["GH_String"]         = "Text",
        ["GH_Interval"]       = "Domain",
        ["GH_Interval2D"]     = "Domain²",
        ["GH_Colour"]         = "Colour",
        ["GH_Color"]          = "Colour",
    };

    /// <summary>Goo type argument of the nearest GH_Param&lt;T&gt;/GH_PersistentParam&lt;T&gt;
    /// family base type (incl. subclasses such as GH_Number).</summary>
    public static Type? FindGooTypeArgument(Type paramRuntimeType)
    {
        // Non-generic subclasses are skipped until a generic ancestor in the listed family is
        // found. If the chain ends without one, null is returned.
        for (var t = paramRuntimeType; t != null; t = t.BaseType)
        {
            if (!t.IsGenericType)
                continue;

            var def = t.GetGenericTypeDefinition().Name;
            if (def is "GH_Param`1" or "GH_PersistentParam`1" or "GH_PersistentGeometryParam`1"
                or "GH_ExpressionParam`1")
            {
                return t.GetGenericArguments()[0];
            }
        }
        return null;
    }

    /// <summary>True when the type overrides GH_Param&lt;T&gt;.TypeName.</summary>
    public static bool TypeNameGetterIsOverridden(Type paramRuntimeType)
    {
        var getter = paramRuntimeType.GetProperty(
            "TypeName",
            BindingFlags.Public | BindingFlags.Instance
        )?.GetGetMethod();

        if (getter == null)
            return false;

        var declaring = getter.DeclaringType?.Name;
        // An inherited getter reports the class that declares it. A getter still declared on
        // GH_Param`1 counts as not overridden, while any other declaring class, including an
        // intermediate base, counts as overridden.
        return declaring != null && declaring != "GH_Param`1";
    }

    /// <summary>True if a live Type label is derivable from the runtime param type.</summary>
    public static bool CanReadLiveTypeName(Type paramRuntimeType)
    {
        if (TypeNameGetterIsOverridden(paramRuntimeType))
            return true;

        var gooType = FindGooTypeArgument(paramRuntimeType);
        return gooType != null && !gooType.IsInterface && !gooType.IsAbstract;
    }

    public static string NameFromGooType(Type? gooType)
    {
        if (gooType == null)
            return UnknownLabel;

        if (GooDisplayNames.TryGetValue(gooType.Name, out var named))
            return named;

        var attr = TryReadTypeNameAttribute(gooType);
        if (attr != null)
            return attr;

        // Fallback example: a concrete GH_Vector yields "Vector". An abstract or interface goo
        // that is not in the table or attributed yields UnknownLabel, and other concrete names are
        // returned unchanged.
        var typeName = gooType.Name;
        if (!gooType.IsInterface && !gooType.IsAbstract
            && typeName.StartsWith("GH_", StringComparison.Ordinal)
            && typeName.Length > 3)
        {
            return typeName[3..];
        }

        if (gooType.IsInterface || gooType.IsAbstract)
            return UnknownLabel;

        return typeName;
    }

    public static string ResolveFromParamRuntimeType(Type paramRuntimeType)
        => NameFromGooType(FindGooTypeArgument(paramRuntimeType));

    private static string? TryReadTypeNameAttribute(Type gooType)
    {
        // Attributes are matched by class name and their TypeName property is read by reflection.
        // Blank values are ignored, so the next attribute or the name fallback applies.
        foreach (var attr in gooType.GetCustomAttributes(inherit: true))
        {
            var attrType = attr.GetType();
            if (!string.Equals(attrType.Name, "TypeNameAttribute", StringComparison.Ordinal))
                continue;

            var prop = attrType.GetProperty("TypeName", BindingFlags.Public | BindingFlags.Instance);
            if (prop?.GetValue(attr) is string s && !string.IsNullOrWhiteSpace(s))
                return s;
        }

        return null;
    }
}
