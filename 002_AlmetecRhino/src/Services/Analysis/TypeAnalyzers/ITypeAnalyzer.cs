/*
 * Per-geometry analyzers: CanAnalyze selects geometry, and Analyze returns text, optionally
 * detailed.
 */
using Rhino.Geometry;

namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers;

public interface ITypeAnalyzer
{
    bool CanAnalyze(GeometryBase geo);
    string Analyze(GeometryBase geo, bool detailed);
}
