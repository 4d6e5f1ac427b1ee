/*
 * Immutable records describe a schedule's fields and filters, and a filter refers to its field by
 * FieldIndex rather than holding the field.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Nullable flags and widths let a setting be absent rather than false or zero, and the two
/// percentage indexes point at other fields by index.
/// </summary>
public sealed record ScheduleFieldDefinition(
	int FieldIndex,
	string FieldType,
	RevitTimelineElementIdRef Parameter,
	string Name,
	string ColumnHeading,
	bool? IsHidden,
	bool? IsCalculated,
	bool? IsCombinedParameter,
	bool? IsCustomField,
	string DisplayType,
	string HorizontalAlignment,
	string VerticalAlignment,
	string HeadingOrientation,
	double? GridColumnWidth,
	double? SheetColumnWidth,
	string MultipleValuesDisplayType,
	string MultipleValuesCustomText,
	int? PercentageByFieldIndex,
	int? PercentageOfFieldIndex,
	bool? TotalByAssemblyType,
	ScheduleFormatOptions FormatOptions);

/// <summary>
/// The four value parameters are optional and default to null, so a filter can carry any one of
/// them next to ValueKind.
/// </summary>
public sealed record ScheduleFilterDefinition(
	int FieldIndex,
	RevitTimelineFilterOperatorKind Operator,
	RevitTimelineScheduleFilterValueKind ValueKind,
	string StringValue = null,
	double? DoubleValue = null,
	int? IntegerValue = null,
	RevitTimelineElementIdRef ElementIdValue = null);
