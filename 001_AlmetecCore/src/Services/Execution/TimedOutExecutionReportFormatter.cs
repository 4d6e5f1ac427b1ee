/*
 * Turns timed-out execution reports into a readable correction message and a JSON tool-result
 * payload. FormatToolResultContent builds the payload with FormatUserMessage for its text and
 * BuildError for the combined error, then serializes it with JsonDefaults.Options. Details such as
 * tool_use_id, timeout, stdout and analysis are copied only when there is exactly one report.
 * Changed objects from all reports are merged.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services.Execution;

public static class TimedOutExecutionReportFormatter
{
    public static string FormatUserMessage(IReadOnlyList<TimedOutExecutionReport> reports)
    {
        var builder = new StringBuilder();
        foreach (var report in reports)
        {
            // The separator goes before every report except the first. AppendReportMessage ends
            // with Append rather than AppendLine, so these two AppendLine calls leave exactly one
            // blank line between reports.
            if (builder.Length > 0)
                builder.AppendLine().AppendLine();

            AppendReportMessage(builder, report);
        }

        return builder.ToString();
    }

    public static string FormatToolResultContent(IReadOnlyList<TimedOutExecutionReport> reports)
    {
        // This assumes at least one report, because indexing an empty list throws here.
        var first = reports[0];
        // Success needs every report to succeed, but TimedOutAfterCommit is set if any report
        // changed the model. With two reports, ErrorType, OriginalToolUseId, Stdout and analysis
        // become null and TimeoutMs becomes 0.
        var payload = new ExecutionResultPayload
        {
            Success = reports.All(report => report.Success),
            UserMessage = FormatUserMessage(reports),
            Error = BuildError(reports),
            ErrorType = reports.Count == 1 ? first.ErrorType : null,
            TimedOutAfterCommit = reports.Any(report => report.HasModelChanges),
            OriginalToolUseId = reports.Count == 1 ? first.OriginalToolUseId : null,
            TimeoutMs = reports.Count == 1 ? first.TimeoutMs : 0,
            Stdout = reports.Count == 1 ? first.Stdout : null,
            ObjectsAdded = ToNullableList(reports.SelectMany(report => report.ObjectsAdded)),
            ObjectsModified = ToNullableList(reports.SelectMany(report => report.ObjectsModified)),
            ObjectsDeleted = ToNullableList(reports.SelectMany(report => report.ObjectsDeleted)),
            CreatedObjectsAnalysis = reports.Count == 1 ? first.CreatedObjectsAnalysis : null
        };

        return JsonSerializer.Serialize(payload, JsonDefaults.Options);
    }

    private static void AppendReportMessage(StringBuilder builder, TimedOutExecutionReport report)
    {
        builder.AppendLine("Timeout correction: a previous execute_code call timed out, then later completed.");
        builder.AppendLine($"Original tool_use_id: {report.OriginalToolUseId}");
        builder.AppendLine($"Timeout: {report.TimeoutMs}ms");
        builder.AppendLine($"Completion result: {(report.Success ? "success" : "failure")}");

        // Blank fields are skipped, and kept fields are trimmed so stray newlines don't break the
        // line layout.
        if (!string.IsNullOrWhiteSpace(report.Error))
            builder.AppendLine($"Error: {report.Error.Trim()}");

        if (report.ErrorType != null)
        {
            builder.AppendLine($"Error type: {ErrorTypeToText(report.ErrorType.Value)}");
        }

        builder.AppendLine($"Changed objects: {report.ChangedObjectCount}");
        AppendObjectIds(builder, "added", report.ObjectsAdded);
        AppendObjectIds(builder, "modified", report.ObjectsModified);
        AppendObjectIds(builder, "deleted", report.ObjectsDeleted);

        if (!string.IsNullOrWhiteSpace(report.Stdout))
            builder.AppendLine($"Stdout: {report.Stdout.Trim()}");

        if (!string.IsNullOrWhiteSpace(report.CreatedObjectsAnalysis))
            builder.AppendLine($"Analysis: {report.CreatedObjectsAnalysis.Trim()}");

        if (report.HasModelChanges)
            builder.Append("Do not retry the same geometry creation unless the user explicitly asks for duplicates.");
        else
            builder.Append("No model changes were detected from this timed-out execution.");
    }

    private static string? BuildError(IReadOnlyList<TimedOutExecutionReport> reports)
    {
        // Only failed reports with non-blank error text contribute, so a failure without a message
        // adds nothing.
        var failures = reports
            .Where(report => !report.Success && !string.IsNullOrWhiteSpace(report.Error))
            .Select(report => report.Error.Trim())
            .ToList();
        // Null rather than an empty string leaves the payload's Error unset when nothing failed
        // with a message.
        if (failures.Count == 0)
            return null;

        return string.Join("\n", failures);
    }

    private static string ErrorTypeToText(ExecutionErrorType errorType)
        => JsonSerializer.Serialize(errorType, JsonDefaults.Options).Trim('"');

    private static void AppendObjectIds(StringBuilder builder, string label, List<ObjectInfo> objects)
    {
        // An empty list writes no line at all.
        if (objects.Count == 0)
            return;

        builder.AppendLine($"Objects {label}: {string.Join(", ", objects.Select(item => item.Id))}");
    }

    private static List<ObjectInfo>? ToNullableList(IEnumerable<ObjectInfo> objects)
    {
        // Returning null for an empty list means the payload carries no empty object lists.
        var list = objects.ToList();
        return list.Count > 0 ? list : null;
    }
}
