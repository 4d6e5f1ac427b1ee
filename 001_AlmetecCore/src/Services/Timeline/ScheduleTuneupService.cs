namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Immutable settings for sorting/grouping a Schedule by one field.
/// </summary>
/// <param name="FieldIndex">Zero-based field index in the schedule.</param>
/// <param name="SortOrder">Sort order name.</param>
/// <param name="ShowHeader">Whether to display the group header row.</param>
/// <param name="ShowFooter">Whether to display the group footer row.</param>
/// <param name="ShowFooterTitle">Whether to display the footer title (group name).</param>
/// <param name="ShowFooterCount">Whether to display the footer count.</param>
/// <param name="ShowBlankLine">Whether to show a blank line after this group.</param>
public sealed record ScheduleSortGroupDefinition(
    int FieldIndex,
    string SortOrder,
    bool ShowHeader,
    bool ShowFooter,
    bool ShowFooterTitle,
    bool ShowFooterCount,
    bool ShowBlankLine);

/// <summary>
/// Formatting configuration for a numeric Schedule field.
/// Encapsulates unit type, symbol, rounding, accuracy, and suppression settings.
/// </summary>
/// <param name="UseDefault">When true, use the project default formatting.</param>
/// <param name="UnitTypeId">Unit type ID.</param>
/// <param name="SymbolTypeId">Symbol type ID.</param>
/// <param name="RoundingMethod">Rounding method name.</param>
/// <param name="Accuracy">Rounding accuracy; null to skip.</param>
/// <param name="UseDigitGrouping">Whether to use digit grouping (e.g., 1,234.56); null to skip.</param>
/// <param name="UsePlusPrefix">Whether to show a plus sign prefix for positive values; null to skip.</param>
/// <param name="SuppressSpaces">Whether to suppress spaces in the formatted value; null to skip.</param>
/// <param name="SuppressLeadingZeros">Whether to suppress leading zeros; null to skip.</param>
/// <param name="SuppressTrailingZeros">Whether to suppress trailing zeros; null to skip.</param>
public sealed record ScheduleFormatOptions(
    bool UseDefault,
    string? UnitTypeId,
    string? SymbolTypeId,
    string? RoundingMethod,
    double? Accuracy,
    bool? UseDigitGrouping,
    bool? UsePlusPrefix,
    bool? SuppressSpaces,
    bool? SuppressLeadingZeros,
    bool? SuppressTrailingZeros);
