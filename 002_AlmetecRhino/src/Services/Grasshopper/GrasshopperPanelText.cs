namespace Almetec.Rhino.Services.Grasshopper;

/// <summary>
/// Host-agnostic panel text update + recompute signalling.
/// </summary>
internal static class GrasshopperPanelText
{
    /// <summary>Seed text on a panel instance without triggering a solution pass.</summary>
    public static void SeedWithoutRecompute(IGrasshopperPanelTextTarget panel, string text)
    {
        ArgumentNullException.ThrowIfNull(panel);

        // Sets the text, then expires layout so the panel resizes, and expires the solution with
        // recompute false so no solution pass is started.
        panel.UserText = text;
        panel.ExpireLayout();
        panel.ExpireSolution(recompute: false);
    }
}

/// <summary>Adapts <see cref="global::Grasshopper.Kernel.Special.GH_Panel"/> to <see cref="IGrasshopperPanelTextTarget"/>.</summary>
internal sealed class GhPanelTextTarget : IGrasshopperPanelTextTarget
{
    private readonly global::Grasshopper.Kernel.Special.GH_Panel _panel;

    public GhPanelTextTarget(global::Grasshopper.Kernel.Special.GH_Panel panel)
        => _panel = panel ?? throw new ArgumentNullException(nameof(panel));

    public string UserText
    {
        get => _panel.UserText;
        set => _panel.UserText = value;
    }

    /// <summary>
    /// Attributes may be null, for example before the panel is placed, and in that case the layout
    /// step is skipped.
    /// </summary>
    public void ExpireLayout() => _panel.Attributes?.ExpireLayout();

    public void ExpireSolution(bool recompute) => _panel.ExpireSolution(recompute);
}
