namespace Almetec.Core.Models;

/// <summary>Object counts of the current document.</summary>
public record DocumentSummary(int ObjectCount, int SelectedCount);
