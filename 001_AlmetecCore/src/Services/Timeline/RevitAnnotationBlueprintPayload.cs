/*
 * Versioned record describing one annotation for the timeline. It holds the kind, creation kind,
 * view and type references, parameters and restore fidelity, plus an optional limitation. Its
 * Definition offers separate optional slots for dimension, tag and text-note content.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record RevitAnnotationDefinition(
    RevitDimensionAnnotation? Dimension = null,
    RevitIndependentTagAnnotation? Tag = null,
    RevitTextNoteAnnotation? TextNote = null
);

/// <summary>
/// Versioned annotation payload. Definition geometry is inside this blueprint; it must never be
/// collapsed into ParameterBag.
/// </summary>
public sealed record RevitAnnotationBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    RevitTimelineAnnotationKind AnnotationKind,
    RevitTimelineAnnotationCreationKind CreationKind,
    string ViewRef,
    string TypeRef,
    RevitAnnotationDefinition Definition,
    ParameterBag Parameters,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null
) {
    /// <summary>
    /// Format embeds version=1 in its media type, matching this constant, so both need to change
    /// together.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const string Format =
        "application/vnd.almetec.timeline.revit-annotation+json;version=1";
}

/// <summary>
/// Tags and text notes carry only optional text.
/// </summary>
public sealed record RevitIndependentTagAnnotation(string? Text = null);

public sealed record RevitTextNoteAnnotation(string? Text = null);
