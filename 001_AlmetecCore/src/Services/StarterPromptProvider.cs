/*
 * Returns one of three fixed sets of three starter prompts. The selection set is used when the
 * summary reports selected objects, the model set when it reports objects, and the empty-document
 * set otherwise, which includes a null summary.
 */
using Almetec.Core.Enums;
using Almetec.Core.Models;

namespace Almetec.Core.Services;

/// <summary>
/// Starter prompts for an empty chat, chosen from what the open document holds.
/// </summary>
public static class StarterPromptProvider
{
    public static List<StarterPrompt> GetPrompts(Platform platform, DocumentSummary? summary)
    {
        // The enum name of the platform appears only in the empty-document subtitle.
        var app = platform.ToString();
        // The property pattern is false for a null summary. The selection set wins whenever
        // SelectedCount is positive, whatever the object count.
        if (summary is { SelectedCount: > 0 })
        {
            return
            [
                new("Describe the selection", $"{summary.SelectedCount} selected object(s)", "Describe the selected objects: their types, sizes and layers."),
                new("Array the selection", "Copy it along a line", "Make 5 copies of the selected objects spaced 10 units apart along the X axis."),
                new("Save as a command", "Reuse what you do here", "Write a command that moves the selected objects to a new layer named 'Archive'."),
            ];
        }

        // This is reached with no selection. For example, SelectedCount 0 and ObjectCount 7 gives
        // the model set, with the subtitle "7 object(s) in the document".
        if (summary is { ObjectCount: > 0 })
        {
            return
            [
                new("Summarize the model", $"{summary.ObjectCount} object(s) in the document", "Summarize this model: object counts by type and by layer."),
                new("Organize layers", "Sort objects by type", "Put every object on a layer named after its object type."),
                new("Measure", "Bounding box and sizes", "Report the bounding box of all objects in the document."),
            ];
        }

        return
        [
            new("Start with a box", $"An empty {app} document", "Create a 10 x 10 x 10 box at the origin."),
            new("Draw a grid", "Points in rows and columns", "Create a 5 by 5 grid of points spaced 2 units apart."),
            new("Build a stair", "A parametric example", "Create a straight stair of 12 steps, each 0.3 deep and 0.18 high, 1 wide."),
        ];
    }
}
