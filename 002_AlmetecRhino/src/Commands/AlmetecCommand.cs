/*
 * Toggles the main panel: running the command closes it when it is visible and opens it otherwise.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System.Runtime.InteropServices;
using Almetec.Rhino.UI;

namespace Almetec.Rhino.Commands;

[Guid("F3A1B2C4-D5E6-4789-AB01-CD2345EF6789")]
public class AlmetecCommand : Command
{
    public override string EnglishName => "Almetec";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var id = MainPanel.PanelId;
        if (Panels.IsPanelVisible(id))
            Panels.ClosePanel(id);
        else
            Panels.OpenPanel(id);

        // Both branches end here, so the toggle always reports success.
        return Result.Success;
    }
}
