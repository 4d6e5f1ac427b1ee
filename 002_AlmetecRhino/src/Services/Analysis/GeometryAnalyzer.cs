/*
 * Turns objects of the active Rhino document, given by guid, into Markdown-style text reports.
 * Analyze picks one of three report formats from the object count. AnalyzeRelationship takes a
 * sample of created objects and measures from each one's centroid to the nearest mentioned object,
 * then buckets that distance by multiples of the model tolerance. AnalyzeContainment picks a
 * closed planar curve from the mentioned objects as a boundary and sorts sampled created objects
 * into inside, partial or outside by projecting onto the curve's plane. The class keeps no state
 * between calls, and each public method returns null when there is no active document or nothing
 * to analyze.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RhinoDoc = Rhino.RhinoDoc;
using RhinoObject = Rhino.DocObjects.RhinoObject;
using GeometryBase = Rhino.Geometry.GeometryBase;
using Point3d = Rhino.Geometry.Point3d;
using BoundingBox = Rhino.Geometry.BoundingBox;
using LayerTable = Rhino.DocObjects.Tables.LayerTable;
using Intersect = Rhino.Geometry.Intersect;
using Almetec.Rhino.Services.Analysis.TypeAnalyzers;
using Curve = Rhino.Geometry.Curve;
using Plane = Rhino.Geometry.Plane;
using PointContainment = Rhino.Geometry.PointContainment;
using Brep = Rhino.Geometry.Brep;
using Surface = Rhino.Geometry.Surface;
using Mesh = Rhino.Geometry.Mesh;
using Extrusion = Rhino.Geometry.Extrusion;
using Rhino.Geometry;

namespace Almetec.Rhino.Services.Analysis;

/// <summary>
/// Analyzes geometry from Rhino objects and produces detailed string representations
/// Compact but containing a lot of relevant information for most common types
/// </summary>
public static class GeometryAnalyzer
{
    // Analysis thresholds
    private const int FullDetailThreshold = 5;
    /// <summary>
    /// Counts from FullDetailThreshold + 1 up to this value get a type summary plus a few samples;
    /// larger counts get the summary only.
    /// </summary>
    private const int SampleDetailThreshold = 20;
    /// <summary>
    /// Number of leading objects FormatSampleDetail describes one by one; it takes the first ones
    /// in input order, not a spread sample.
    /// </summary>
    private const int MaxSampleCount = 3;
    /// <summary>
    /// Cap on created objects examined by both AnalyzeRelationship and AnalyzeContainment; longer
    /// lists are thinned by Sample.
    /// </summary>
    private const int MaxRelationshipSamples = 10;
    /// <summary>
    /// Used as a divisor for the vertex step in AddSampledVertices, so it must stay above zero.
    /// </summary>
    private const int MaxVertices = 50;

    /// <summary>
    /// Makes the string of the analysis of a collection of geometries from guids
    /// </summary>
    public static string Analyze(List<Guid> guids)
    {
        // Guids that no longer resolve to an object with geometry are dropped here, so the tiers
        // below are chosen by resolved objects, not by input guids.
        var objects = GetObjectsFromGuids(guids);
        if (objects == null || objects.Count == 0)
            return null;

        var objectCount = objects.Count;

        // Tiers: 1 to 5 objects get full detail, 6 to 20 get samples, 21 or more get a summary
        // only.
        if (objectCount <= FullDetailThreshold)
            return FormatFullDetail(objects);

        if (objectCount <= SampleDetailThreshold)
            return FormatSampleDetail(objects);

        return FormatSummaryOnly(objects);
    }

    /// <summary>
    /// Analyzes spatial relationship between the created objects and mentioned objects
    /// </summary>
    /// <param name="createdGuids">Guids of newly created objects</param>
    /// <param name="mentionedGuids">Guids of mentioned (registered) objects</param>
    /// <returns>Analysis result string with distance and category information</returns>
    public static string AnalyzeRelationship(List<Guid> createdGuids, List<Guid> mentionedGuids)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || IsEmpty(createdGuids) || IsEmpty(mentionedGuids))
            return null;

        // Unresolved mentioned guids are dropped; if none resolve there is nothing to measure
        // against, so the method returns null.
        var registeredGeometries = GetGeometriesFromGuids(mentionedGuids, doc);
        if (registeredGeometries.Count == 0)
            return null;

        var tol = doc.ModelAbsoluteTolerance;
        // Thresholds scale with the document tolerance: with tol 0.001, distances below 0.01 are
        // TOUCHING, below 0.1 NEAR, and all others FAR.
        var touchingThreshold = 10.0 * tol;
        var nearThreshold = 100.0 * tol;

        var sampledGuids = Sample(createdGuids, MaxRelationshipSamples);

        var results = new List<(int sampleIndex, Guid closestGuid, double distance, bool isValid)>();
        var sampleIndex = 0;

        foreach (var guid in sampledGuids)
        {
            // The sample index is 1-based and counts positions in the sampled list, not in
            // createdGuids, so with thinning sample 2 may be the third or later guid.
            sampleIndex++;
            var obj = doc.Objects.FindId(guid);
            if (obj?.Geometry == null)
            {
                // double.MaxValue acts as the "no distance" marker, which the isValid check below
                // rejects.
                results.Add((sampleIndex, Guid.Empty, double.MaxValue, false));
                continue;
            }

            var closest = FindClosestGeometry(obj.Geometry, registeredGeometries);

            var guidPart = closest.guid;
            var distancePart = closest.distance;
            // A sample is valid only if some mentioned object was found and the distance is not
            // the double.MaxValue marker that FindClosestGeometry returns for an invalid centroid.
            var isValid = guidPart != Guid.Empty && distancePart < double.MaxValue / 2;

            results.Add((sampleIndex, guidPart, distancePart, isValid));
        }

        return FormatRelationshipResults(results, sampledGuids.Count, tol, touchingThreshold, nearThreshold);
    }

    /// <summary>
    /// Analyzes containment of created objects relative to a boundary
    /// </summary>
    /// <param name="createdGuids">Guids of created objects to check</param>
    /// <param name="mentionedGuids">Guids of mentioned objects (first closed curve is used as boundary)</param>
    /// <returns>Analysis result string with containment categories</returns>
    public static string AnalyzeContainment(List<Guid> createdGuids, List<Guid> mentionedGuids)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || IsEmpty(createdGuids) || IsEmpty(mentionedGuids))
            return null;

        // The created guids are passed too, because the boundary is chosen by where the created
        // objects sit, not just by the order of the mentioned ones.
        var boundaryResult = FindBestBoundary(mentionedGuids, createdGuids, doc);
        if (boundaryResult.boundary == null)
            return null;

        var sampledGuids = Sample(createdGuids, MaxRelationshipSamples);

        var results = new List<(int sampleIndex, string category, int pointsInside, int pointsOutside)>();
        var fullyInsideCount = 0;
        var partialCount = 0;
        var outsideCount = 0;
        var sampleIndex = 0;

        foreach (var guid in sampledGuids)
        {
            sampleIndex++;
            var obj = doc.Objects.FindId(guid);
            if (obj?.Geometry == null)
            {
                results.Add((sampleIndex, "INVALID", 0, 0));
                continue;
            }

            // Every sample is tested against the single boundary chosen above, using the
            // document's absolute tolerance.
            var check = CheckContainment(obj.Geometry, boundaryResult.boundary, boundaryResult.plane, doc.ModelAbsoluteTolerance);
            results.Add((sampleIndex, check.category, check.pointsInside, check.pointsOutside));

            // INVALID results are added to the list but counted in none of the three totals.
            if (check.category == "FULLY_INSIDE")
                fullyInsideCount++;
            else if (check.category == "PARTIAL")
                partialCount++;
            else if (check.category == "OUTSIDE")
                outsideCount++;
        }

        return FormatContainmentResults(results, boundaryResult.boundaryGuid, fullyInsideCount, partialCount, outsideCount);
    }

    private static bool IsEmpty<T>(List<T> list)
    {
        return list == null || list.Count == 0;
    }

    private static List<T> Sample<T>(List<T> items, int maxCount)
    {
        // Short lists come back as the same list instance, not a copy.
        if (items.Count <= maxCount)
            return items;

        var sampledItems = new List<T>();
        // Uses a fractional step so picks spread over the whole list: 25 items with maxCount 10
        // give step 2.5 and indices 0, 2, 5, 7, 10, 12, 15, 17, 20, 22; the largest index stays
        // below Count.
        var step = (double)items.Count / maxCount;
        for (int i = 0; i < maxCount; i++)
        {
            sampledItems.Add(items[(int)(i * step)]);
        }
        return sampledItems;
    }

    /// <summary>
    /// Returns null for a null or empty guid list or when no document is active, but an empty list
    /// when guids are given and none resolve; Analyze treats both as no result.
    /// </summary>
    internal static List<(RhinoObject obj, GeometryBase geometry)> GetObjectsFromGuids(List<Guid> guids)
    {
        if (IsEmpty(guids))
            return null;

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
            return null;

        var objects = new List<(RhinoObject obj, GeometryBase geometry)>();

        foreach (var guid in guids)
        {
            var obj = doc.Objects.FindId(guid);
            if (obj?.Geometry != null)
            {
                objects.Add((obj, obj.Geometry));
            }
        }

        return objects;
    }

    private static List<(Guid guid, GeometryBase geometry)> GetGeometriesFromGuids(
        List<Guid> guids, RhinoDoc doc)
    {
        var geometries = new List<(Guid guid, GeometryBase geometry)>();

        foreach (var guid in guids)
        {
            var obj = doc.Objects.FindId(guid);
            if (obj?.Geometry != null)
            {
                // The caller's guid is stored with the geometry so FindClosestGeometry can report
                // which mentioned object was nearest.
                geometries.Add((guid, obj.Geometry));
            }
        }

        return geometries;
    }

    private static (Guid guid, double distance) FindClosestGeometry(
        GeometryBase createdGeo,
        List<(Guid guid, GeometryBase geometry)> registeredObjects)
    {
        // Distance is measured from a single point of the created geometry to each mentioned
        // geometry, not between the two geometries.
        var centroid = GeometryUtilities.GetCentroid(createdGeo);
        if (!centroid.IsValid)
            return (Guid.Empty, double.MaxValue);

        Guid closestGuid = Guid.Empty;
        double minDistance = double.MaxValue;

        foreach (var (guid, geometry) in registeredObjects)
        {
            var distance = GeometryUtilities.DistanceToGeometry(centroid, geometry);
            // Strict less-than keeps the first of equally distant objects; if the list is empty,
            // the result stays (Guid.Empty, double.MaxValue).
            if (distance < minDistance)
            {
                minDistance = distance;
                closestGuid = guid;
            }
        }

        return (closestGuid, minDistance);
    }

    private static string FormatRelationshipResults(
        List<(int sampleIndex, Guid closestGuid, double distance, bool isValid)> data,
        int sampleCount,
        double tol,
        double touchingThreshold,
        double nearThreshold)
    {
        // Statistics and category counts cover valid samples only; if none are valid, the report
        // holds just the header and the per-sample lines.
        var validDistances = data.Where(d => d.isValid).Select(d => d.distance).ToList();

        var lines = new List<string>
        {
            $"## Relationship to Mentioned Objects ({sampleCount} samples)"
        };

        if (validDistances.Count > 0)
        {
            var touchingCount = validDistances.Count(d => d < touchingThreshold);
            var nearCount = validDistances.Count(d => d >= touchingThreshold && d < nearThreshold);
            var farCount = validDistances.Count(d => d >= nearThreshold);
            var invalidCount = data.Count(d => !d.isValid);

            lines.Add($"Statistics (tol={GeometryUtilities.F(tol)}): min={GeometryUtilities.F(validDistances.Min())}, max={GeometryUtilities.F(validDistances.Max())}, avg={GeometryUtilities.F(validDistances.Average())}");
            lines.Add($"Categories: {touchingCount} TOUCHING, {nearCount} NEAR, {farCount} FAR{(invalidCount > 0 ? $", {invalidCount} INVALID" : "")}");
        }

        lines.Add("Samples:");
        foreach (var (sampleIndex, closestGuid, distance, isValid) in data)
        {
            if (!isValid)
            {
                lines.Add($"- sample {sampleIndex}: INVALID GEOMETRY");
            }
            else
            {
                // Uses the same thresholds as the counts above, so each sample's tag matches the
                // category totals.
                var category = distance < touchingThreshold ? "TOUCHING" :
                               distance < nearThreshold ? "NEAR" : "FAR";
                // Only the first 8 characters of the guid's default string form are shown, to keep
                // lines short.
                lines.Add($"- sample {sampleIndex} -> {closestGuid.ToString()[..8]}: {GeometryUtilities.F(distance)} [{category}]");
            }
        }

        return string.Join("\n", lines);
    }

    private static (Curve boundary, Plane plane, Guid boundaryGuid) FindBestBoundary(
        List<Guid> registeredGuids, List<Guid> createdGuids, RhinoDoc doc)
    {
        var closedCurves = new List<(Guid guid, Curve curve, Plane plane)>();

        // Candidates are closed curves in the mentioned set that also yield a plane from
        // TryGetPlane; closed non-planar curves are skipped.
        foreach (var guid in registeredGuids)
        {
            var obj = doc.Objects.FindId(guid);
            if (obj?.Geometry is Curve curve && curve.IsClosed)
            {
                var planeFound = curve.TryGetPlane(out var plane);
                if (!planeFound)
                    continue;

                closedCurves.Add((guid, curve, plane));
            }
        }

        if (closedCurves.Count == 0)
            return (null, Plane.Unset, Guid.Empty);

        // Choosing the boundary rests on one point for all created objects together.
        var createdCentroid = GetCombinedCentroid(createdGuids, doc);

        foreach (var (guid, curve, plane) in closedCurves)
        {
            // First pass: project the combined centroid onto each candidate's plane and return the
            // first curve, in mentioned order, that strictly contains it.
            var closestOnPlane = plane.ClosestPoint(createdCentroid);
            if (curve.Contains(closestOnPlane, plane, doc.ModelAbsoluteTolerance) == PointContainment.Inside)
            {
                return (curve, plane, guid);
            }
        }

        var closestDistance = double.MaxValue;
        var closestResult = (boundary: (Curve)null, plane: Plane.Unset, boundaryGuid: Guid.Empty);

        // Fallback when no curve encloses the centroid: take the curve whose nearest point is
        // closest in 3D. If ClosestPoint fails for every curve, the null boundary is returned and
        // AnalyzeContainment returns null.
        foreach (var (guid, curve, plane) in closedCurves)
        {
            var closestPointFound = curve.ClosestPoint(createdCentroid, out var t);
            if (closestPointFound)
            {
                var distOnCurve = createdCentroid.DistanceTo(curve.PointAt(t));
                if (distOnCurve < closestDistance)
                {
                    closestDistance = distOnCurve;
                    closestResult = (curve, plane, guid);
                }
            }
        }

        return closestResult;
    }

    private static Point3d GetCombinedCentroid(List<Guid> guids, RhinoDoc doc)
    {
        var centroids = new List<Point3d>();

        foreach (var guid in guids)
        {
            var obj = doc.Objects.FindId(guid);
            if (obj?.Geometry != null)
            {
                var c = GeometryUtilities.GetCentroid(obj.Geometry);
                if (c.IsValid)
                    centroids.Add(c);
            }
        }

        // With no valid centroid, the world origin stands in, so the boundary is then picked
        // relative to (0, 0, 0).
        if (centroids.Count == 0)
            return Point3d.Origin;

        // Plain unweighted mean of the per-object centroids: objects at x = 0 and x = 10 give x =
        // 5 whatever their sizes.
        return new Point3d(
            centroids.Average(p => p.X),
            centroids.Average(p => p.Y),
            centroids.Average(p => p.Z));
    }

    private static (string category, int pointsInside, int pointsOutside) CheckContainment(
        GeometryBase geo, Curve boundary, Plane plane, double tolerance)
    {
        // Curves are judged by endpoints plus crossings; other geometry is reduced to sample
        // points in GetVertices.
        if (geo is Curve curve)
        {
            return CheckCurveContainment(curve, boundary, plane, tolerance);
        }

        var vertices = GetVertices(geo);

        if (vertices.Count == 0)
            return ("INVALID", 0, 0);

        int pointsInside = 0;
        var pointsOutside = 0;

        foreach (var v in vertices)
        {
            // Each point is projected onto the boundary plane first, so height above the plane
            // does not matter.
            var projected = plane.ClosestPoint(v);
            var containment = boundary.Contains(projected, plane, tolerance);

            // Any result other than Inside, including points on the boundary curve, counts as
            // outside; for example 6 of 8 box corners inside gives PARTIAL (6, 2).
            if (containment == PointContainment.Inside)
                pointsInside++;
            else
                pointsOutside++;
        }

        if (pointsOutside == 0) return ("FULLY_INSIDE", pointsInside, pointsOutside);
        if (pointsInside == 0) return ("OUTSIDE", pointsInside, pointsOutside);
        return ("PARTIAL", pointsInside, pointsOutside);
    }

    private static (string category, int pointsInside, int pointsOutside) CheckCurveContainment(
        Curve curve, Curve boundary, Plane plane, double tolerance)
    {
        // The curve is flattened onto the boundary plane so its endpoints and crossings can be
        // tested in 2D.
        var projected = Curve.ProjectToPlane(curve, plane);
        if (projected == null)
            return ("INVALID", 0, 0);

        var startInside = boundary.Contains(projected.PointAtStart, plane, tolerance) == PointContainment.Inside;
        var endInside = boundary.Contains(projected.PointAtEnd, plane, tolerance) == PointContainment.Inside;

        // Crossings are checked because two inside endpoints do not prove the curve stays inside;
        // a curve that leaves and re-enters has both ends inside but intersects the boundary.
        var intersections = Intersect.Intersection.CurveCurve(projected, boundary, tolerance, tolerance);
        var hasIntersection = intersections != null && intersections.Count > 0;

        if (startInside && endInside && !hasIntersection)
            return ("FULLY_INSIDE", 2, 0);
        if (!startInside && !endInside && !hasIntersection)
            return ("OUTSIDE", 0, 2);
        // Counts here cover the two endpoints only: start inside and end outside gives (1, 1);
        // both inside with a crossing gives PARTIAL (2, 0).
        return ("PARTIAL", (startInside ? 1 : 0) + (endInside ? 1 : 0), 2 - ((startInside ? 1 : 0) + (endInside ? 1 : 0)));
    }

    private static List<Point3d> GetVertices(GeometryBase geo)
    {
        var vertices = new List<Point3d>();

        switch (geo)
        {
            case Brep brep:
                AddSampledVertices(vertices, brep.Vertices.Select(v => v.Location).ToList());
                break;
            case Extrusion ext:
                // Extrusions are converted to a Brep so their vertices come out the same way as
                // for breps; a failed conversion leaves no points, and the object is reported
                // INVALID.
                var conv = ext.ToBrep();
                if (conv != null)
                    AddSampledVertices(vertices, conv.Vertices.Select(v => v.Location).ToList());
                break;
            case Mesh mesh:
                AddSampledVertices(vertices, mesh.Vertices.Select(v => new Point3d(v)).ToList());
                break;
            case global::Rhino.Geometry.Point pt:
                vertices.Add(pt.Location);
                break;
            default:
                // Other types, such as surfaces, are represented by the 8 corners of their
                // accurate bounding box.
                var boundingBox = geo.GetBoundingBox(true);
                if (boundingBox.IsValid)
                    vertices.AddRange(boundingBox.GetCorners());
                break;
        }

        return vertices;
    }

    private static void AddSampledVertices(List<Point3d> target, List<Point3d> source)
    {
        if (source.Count <= MaxVertices)
        {
            target.AddRange(source);
        }
        else
        {
            // Integer step, so the number of points kept varies: 120 vertices give step 2 and
            // indices 0, 2, ..., 118, which is 60 points.
            var step = source.Count / MaxVertices;
            for (int i = 0; i < source.Count; i += step)
            {
                target.Add(source[i]);
            }
        }
    }

    private static string FormatContainmentResults(
        List<(int sampleIndex, string category, int pointsInside, int pointsOutside)> results,
        Guid boundaryGuid,
        int fullyInside, int partial, int outside)
    {
        var lines = new List<string>
        {
            $"## Containment Analysis (boundary: {boundaryGuid.ToString()[..8]})",
            $"Summary: {fullyInside} FULLY_INSIDE, {partial} PARTIAL, {outside} OUTSIDE"
        };

        // The Details block appears only when something is not fully inside, and it lists only
        // PARTIAL and OUTSIDE samples; INVALID samples appear in neither the summary nor the
        // details.
        if (partial > 0 || outside > 0)
        {
            lines.Add("Details:");
            foreach (var (sampleIndex, category, pointsInside, pointsOutside) in results)
            {
                if (category == "PARTIAL" || category == "OUTSIDE")
                {
                    lines.Add($"- sample {sampleIndex}: {category} ({pointsInside} inside, {pointsOutside} outside)");
                }
            }
        }

        return string.Join("\n", lines);
    }

    private static string FormatFullDetail(List<(RhinoObject obj, GeometryBase geometry)> objects)
    {
        var sections = new List<string>();

        // Block definition text, when BlockAnalyzer yields any, comes first as its own section,
        // separated from the geometry section by a blank line.
        var definitions = BlockAnalyzer.CollectDefinitions(objects);
        if (definitions.Count > 0)
        {
            var blockDef = BlockAnalyzer.FormatDefinitions(definitions);
            if (blockDef != null)
                sections.Add(blockDef);
        }

        var doc = RhinoDoc.ActiveDoc;
        var geoInfo = new List<string> { "## Geometry Analysis" };

        for (int i = 0; i < objects.Count; i++)
        {
            var (obj, geometry) = objects[i];
            var layerPath = GeometryUtilities.GetLayerFullPath(doc, obj);
            // The index is 1-based and the full object Id is printed, unlike the shortened guids
            // in the relationship and containment reports.
            geoInfo.Add($"### Object {i + 1}: {obj.Id}");
            if (!string.IsNullOrEmpty(layerPath))
                geoInfo.Add($"Layer: {layerPath}");
            // Full tier: every object gets the detailed form from TypeAnalyzerRegistry.
            geoInfo.Add(TypeAnalyzerRegistry.Analyze(geometry, detailed: true));
        }

        sections.Add(string.Join("\n", geoInfo));

        return string.Join("\n\n", sections);
    }

    private static string FormatSampleDetail(List<(RhinoObject obj, GeometryBase geometry)> objects)
    {
        var sections = new List<string>();

        var definitions = BlockAnalyzer.CollectDefinitions(objects);
        if (definitions.Count > 0)
        {
            var blockDef = BlockAnalyzer.FormatDefinitions(definitions);
            if (blockDef != null)
                sections.Add(blockDef);
        }

        var geoInfo = new List<string> { "## Geometry Analysis" };

        // GroupBy keeps the order in which each type name first appears, so the summary follows
        // the input order.
        var objectTypes = objects.GroupBy(o => GeometryUtilities.GetTypeName(o.geometry))
                                 .Select(g => $"{g.Count()} {g.Key}");
        var typeSummary = string.Join(", ", objectTypes);
        geoInfo.Add($"{objects.Count} objects: {typeSummary}");

        var boundingBox = GeometryUtilities.GetCombinedBoundingBox(objects.Select(o => o.geometry));
        if (boundingBox.IsValid)
        {
            geoInfo.Add($"Combined BBox: ({GeometryUtilities.F(boundingBox.Min.X)}, {GeometryUtilities.F(boundingBox.Min.Y)}, {GeometryUtilities.F(boundingBox.Min.Z)}) - ({GeometryUtilities.F(boundingBox.Max.X)}, {GeometryUtilities.F(boundingBox.Max.Y)}, {GeometryUtilities.F(boundingBox.Max.Z)})");
        }

        var doc = RhinoDoc.ActiveDoc;
        var sampleCount = Math.Min(MaxSampleCount, objects.Count);
        // The leading newline puts a blank line before the sample list within the same section.
        geoInfo.Add($"\nSample (first {sampleCount}):");
        for (int i = 0; i < sampleCount; i++)
        {
            var (obj, geometry) = objects[i];
            var layerPath = GeometryUtilities.GetLayerFullPath(doc, obj);
            var layerPart = !string.IsNullOrEmpty(layerPath) ? $", layer: {layerPath}" : "";
            // Sampled objects use the short form of TypeAnalyzerRegistry output (detailed: false),
            // so each fits on one line.
            geoInfo.Add($"- {obj.Id} ({GeometryUtilities.GetTypeName(geometry)}{layerPart}): {TypeAnalyzerRegistry.Analyze(geometry, detailed: false)}");
        }

        if (objects.Count > sampleCount)
        {
            geoInfo.Add($"... and {objects.Count - sampleCount} more");
        }

        sections.Add(string.Join("\n", geoInfo));

        return string.Join("\n\n", sections);
    }

    private static string FormatSummaryOnly(List<(RhinoObject obj, GeometryBase geometry)> objects)
    {
        var sections = new List<string>();

        var definitions = BlockAnalyzer.CollectDefinitions(objects);
        if (definitions.Count > 0)
        {
            var blockDef = BlockAnalyzer.FormatDefinitions(definitions);
            if (blockDef != null)
                sections.Add(blockDef);
        }

        var geoInfo = new List<string> { "## Geometry Analysis" };

        var objectTypes = objects.GroupBy(o => GeometryUtilities.GetTypeName(o.geometry))
                                 .Select(g => $"{g.Count()} {g.Key}");
        var typeSummary = string.Join(", ", objectTypes);
        geoInfo.Add($"{objects.Count} objects: {typeSummary}");

        var boundingBox = GeometryUtilities.GetCombinedBoundingBox(objects.Select(o => o.geometry));

        if (boundingBox.IsValid)
        {
            // Extent along each axis, taken from the difference of the box's max and min corners.
            var size = boundingBox.Max - boundingBox.Min;
            geoInfo.Add($"Combined BBox: ({GeometryUtilities.F(boundingBox.Min.X)}, {GeometryUtilities.F(boundingBox.Min.Y)}, {GeometryUtilities.F(boundingBox.Min.Z)}) - ({GeometryUtilities.F(boundingBox.Max.X)}, {GeometryUtilities.F(boundingBox.Max.Y)}, {GeometryUtilities.F(boundingBox.Max.Z)})");
            geoInfo.Add($"Total size: {GeometryUtilities.F(size.X)} x {GeometryUtilities.F(size.Y)} x {GeometryUtilities.F(size.Z)}");
        }

        // In the summary tier no object is described on its own; only counts and extents are
        // given.
        geoInfo.Add("\nNote: Too many objects for individual analysis. Use Console.WriteLine to inspect specific objects.");

        sections.Add(string.Join("\n", geoInfo));

        return string.Join("\n\n", sections);
    }
}
