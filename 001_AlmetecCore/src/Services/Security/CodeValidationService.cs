using System.Collections.Generic;

namespace Almetec.Core.Services.Security
{
    /// <summary>
    /// Static class providing namespace allowlists per CAD platform.
    /// </summary>
    public static class PlatformNamespaces
    {
        /// <summary>
        /// Base namespaces allowed regardless of platform.
        /// </summary>
        public static readonly IReadOnlyList<string> Common = new[]
        {
            "System",
            "System.Collections",
            "System.Collections.Generic",
            "System.Linq",
            "System.Text",
            "System.IO",
            "System.IO.Compression",
            "System.Drawing",
            "System.Drawing.Imaging",
            "System.Text.RegularExpressions",
            "System.Globalization",
            "System.ComponentModel",
            "System.Numerics",
            "UUIDNext"
        };

        /// <summary>
        /// Namespaces allowed in Rhino Python and RhinoCommon C# scripts.
        /// </summary>
        public static readonly IReadOnlyList<string> Rhino = new[]
        {
            "Rhino",
            "Rhino.Geometry",
            "Rhino.DocObjects",
            "Rhino.Commands",
            "Rhino.Display",
            "Rhino.Input",
            "Rhino.Render",
            "Rhino.FileIO",
            "Rhino.UI",
            "AlmetecPlugin"
        };

        /// <summary>
        /// Namespaces allowed in Revit Dynamo and Revit C# scripts.
        /// </summary>
        public static readonly IReadOnlyList<string> Revit = new[]
        {
            "Autodesk.Revit",
            "Revit.IFC",
            "AlmetecScript"
        };

        /// <summary>
        /// Gets all allowed namespaces for Rhino scripts (Common + Rhino-specific).
        /// </summary>
        public static IEnumerable<string> GetRhinoNamespaces()
        {
            // Common entries come first, so a caller that stops at the first match sees the shared
            // namespaces before the Rhino ones; a name present in both lists is yielded twice.
            foreach (var ns in Common)
                yield return ns;
            // The result is lazy, so each enumeration walks the two static arrays again and no
            // combined list is cached.
            foreach (var ns in Rhino)
                yield return ns;
        }

        /// <summary>
        /// Gets all allowed namespaces for Revit scripts (Common + Revit-specific).
        /// </summary>
        public static IEnumerable<string> GetRevitNamespaces()
        {
            // Same order rule as the Rhino list: Common first, then the Revit-specific entries,
            // with no de-duplication.
            foreach (var ns in Common)
                yield return ns;
            foreach (var ns in Revit)
                yield return ns;
        }
    }

    /// <summary>
    /// Result of a validation check.
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// The setters are private init, so a result can only be built through Allowed or Blocked
        /// and stays unchanged afterwards.
        /// </summary>
        public bool IsAllowed { get; private init; }
        /// <summary>
        /// Reason is null for an allowed result; a blocked one always carries the "Security: "
        /// prefix ahead of the caller's text.
        /// </summary>
        public string? Reason { get; private init; }

        /// <summary>
        /// The private constructor forces every caller through the two factories, so IsAllowed and
        /// Reason can never disagree.
        /// </summary>
        private ValidationResult()
        {
        }

        /// <summary>
        /// Creates a successful validation result.
        /// </summary>
        public static ValidationResult Allowed() => new()
        {
            IsAllowed = true
        };

        /// <summary>
        /// Creates a failed validation result with a reason.
        /// </summary>
        public static ValidationResult Blocked(string reason) => new()
        {
            IsAllowed = false,
            Reason = $"Security: {reason}"
        };
    }

}
