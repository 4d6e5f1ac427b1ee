/*
 * Reads the user-editable value of a number slider, panel, boolean toggle or number parameter and
 * returns an action that later writes that value back. Any other object gets an action that does
 * nothing. Values are read at capture time, while the action keeps a reference to the object
 * itself.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;

namespace Almetec.Rhino.Services.Grasshopper;

internal static class ValueSnapshot
{
    public static System.Action Capture(IGH_DocumentObject obj)
    {
        switch (obj)
        {
            case GH_NumberSlider slider:
            {
                var min = slider.Slider.Minimum;
                var max = slider.Slider.Maximum;
                var value = slider.Slider.Value;
                return () =>
                {
                    // The captured range is put back before the value.
                    slider.Slider.Minimum = min;
                    slider.Slider.Maximum = max;
                    slider.SetSliderValue(value);
                };
            }
            case GH_Panel panel:
            {
                var text = panel.UserText;
                return () =>
                {
                    // Panel text is restored through GrasshopperPanelText.SeedWithoutRecompute
                    // rather than by assigning UserText.
                    GrasshopperPanelText.SeedWithoutRecompute(new GhPanelTextTarget(panel), text);
                };
            }
            case GH_BooleanToggle toggle:
            {
                var flag = toggle.Value;
                return () =>
                {
                    toggle.Value = flag;
                };
            }
            case global::Grasshopper.Kernel.Parameters.Param_Number paramNumber:
            {
                var data = new List<double>();
                // Only GH_Number items from all branches are kept, flattened into one list. Branch
                // paths are not recorded, and the restore appends every number back without one.
                foreach (var n in paramNumber.PersistentData.AllData(true).OfType<GH_Number>())
                    data.Add(n.Value);
                return () =>
                {
                    // Clearing first keeps the restore from adding the numbers on top of existing
                    // data.
                    paramNumber.PersistentData.Clear();
                    foreach (var d in data)
                        paramNumber.PersistentData.Append(new GH_Number(d));
                };
            }
            default:
                return () => { };
        }
    }
}
