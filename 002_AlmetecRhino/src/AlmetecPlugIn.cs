using Rhino.PlugIns;
using Rhino.UI;
using Almetec.Rhino.DI;
using Almetec.Rhino.UI;
using Almetec.Rhino.UI.Timeline;

namespace Almetec.Rhino;

/// <summary>
/// The plug-in's start class: the host creates it, calls its load hook at start-up and its
/// shutdown hook on exit.
/// </summary>
public class AlmetecPlugIn : PlugIn
{
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        ServiceBootstrap.Initialize();
        Panels.RegisterPanel(this, typeof(MainPanel), "Almetec", null);
        Panels.RegisterPanel(this, typeof(TimelineWebView), "Timeline", null);
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown() => ServiceBootstrap.Shutdown();
}
