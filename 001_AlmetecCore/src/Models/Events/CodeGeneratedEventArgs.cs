/*
 * Event data for generated code, its usings, and whether history tracks it.
 */
namespace Almetec.Core.Models.Events;

public class CodeGeneratedEventArgs : EventArgs
{
    public CodePair Code { get; set; } = CodePair.Empty;
    public List<string> Usings { get; set; } = [];
    public bool TrackInHistory { get; set; }
}
