using Almetec.Core.Models.Api;
using Almetec.Core.Services;

namespace Almetec.Rhino.Services.Analysis
{
    /// <summary>
    /// Builds the text summaries for mentioned and created objects by passing their ids to
    /// GeometryAnalyzer.
    /// </summary>
    public class RhinoObjectAnalyzer : IObjectAnalyzer
    {
        /// <summary>
        /// Analyzes objects mentioned by the user (pre-execution).
        /// </summary>
        public string AnalyzeMentioned(List<MentionedItem> items)
        {
            // Guid.Parse throws on an id that is not a valid GUID, so one bad id fails the whole
            // call.
            var ids = items.Select(i => Guid.Parse(i.Id)).ToList();
            return GeometryAnalyzer.Analyze(ids);
        }

        /// <summary>
        /// Analyzes objects created/modified by Python code (post-execution).
        /// Includes relationship analysis for mentioned vs created objects.
        /// </summary>
        public string AnalyzeCreated(List<string> createdIds, List<MentionedItem> mentionedItems)
        {
            var ids = createdIds.Select(Guid.Parse).ToList();
            var analysis = GeometryAnalyzer.Analyze(ids);

            // If there were mentioned objects, analyze relationships
            if (mentionedItems != null && mentionedItems.Count > 0)
            {
                var mentionedIds = mentionedItems.Select(i => Guid.Parse(i.Id)).ToList();

                // Analyze spatial relationships
                var relationshipAnalysis = GeometryAnalyzer.AnalyzeRelationship(ids, mentionedIds);
                if (relationshipAnalysis != null)
                {
                    analysis += "\n\n" + relationshipAnalysis;
                }

                // Analyze containment
                var containmentAnalysis = GeometryAnalyzer.AnalyzeContainment(ids, mentionedIds);
                if (containmentAnalysis != null)
                {
                    analysis += "\n\n" + containmentAnalysis;
                }
            }

            // The fallback message is used only when nothing was created and the analysis text is
            // empty.
            if (string.IsNullOrEmpty(analysis) && createdIds.Count == 0)
                return "No objects were created or modified.";

            return analysis;
        }
    }
}
