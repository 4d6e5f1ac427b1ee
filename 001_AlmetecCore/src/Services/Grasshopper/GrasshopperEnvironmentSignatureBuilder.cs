/*
 * Sorts library descriptors by Id then Version with ordinal comparison, then hashes the two
 * version strings plus one line per library with SHA-256. The same inputs in any order therefore
 * give the same lowercase hex hash. The sorted list is stored on the signature next to the hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Almetec.Core.Models.Grasshopper;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>Builds a normalized environment signature with a deterministic hash.</summary>
public static class GrasshopperEnvironmentSignatureBuilder
{
    public static GrasshopperEnvironmentSignature Build(
        string? rhinoVersion,
        string? grasshopperVersion,
        IEnumerable<GrasshopperLibraryDescriptor> libraries)
    {
        var ordered = libraries
            .OrderBy(l => l.Id, StringComparer.Ordinal)
            .ThenBy(l => l.Version, StringComparer.Ordinal)
            .ToList();

        return new GrasshopperEnvironmentSignature
        {
            RhinoVersion     = rhinoVersion,
            GrasshopperVersion = grasshopperVersion,
            Libraries        = ordered,
            Hash             = ComputeHash(rhinoVersion, grasshopperVersion, ordered)
        };
    }

    private static string ComputeHash(
        string? rhinoVersion,
        string? grasshopperVersion,
        IReadOnlyList<GrasshopperLibraryDescriptor> ordered)
    {
        var sb = new StringBuilder();
        // Appending a null string adds nothing, so a null version and an empty one produce
        // identical text and the same hash. For example, a null Rhino version yields the line
        // "rhino=" followed by a newline.
        sb.Append("rhino=").Append(rhinoVersion).Append('\n');
        sb.Append("gh=").Append(grasshopperVersion).Append('\n');
        foreach (var lib in ordered)
            sb.Append(lib.Id).Append('|').Append(lib.Version).Append('\n');

        byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
