/*
 * Minimal surface of a Grasshopper panel: its text, plus expiring its layout and solution.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;

namespace Almetec.Rhino.Services.Grasshopper;

internal interface IGrasshopperPanelTextTarget
{
    string UserText { get; set; }
    void ExpireLayout();
    void ExpireSolution(bool recompute);
}
