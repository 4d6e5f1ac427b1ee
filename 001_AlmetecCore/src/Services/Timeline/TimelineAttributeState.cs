/*
 * Immutable positional record of one object's attributes. Its generated equality compares
 * GroupNames and UserStrings by reference, whereas TimelineAttributeComparer compares them by
 * content and ignores their order.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineAttributeState(
    string LayerFullPath,
    string Name,
    string Url,
    bool Visible,
    bool CastsShadows,
    bool ReceivesShadows,
    string Mode,
    string ColorSource,
    int ObjectColorArgb,
    string PlotColorSource,
    int PlotColorArgb,
    string PlotWeightSource,
    double PlotWeight,
    string LinetypeSource,
    string LinetypeName,
    double LinetypePatternScale,
    string MaterialSource,
    string MaterialName,
    int DisplayOrder,
    int WireDensity,
    string ObjectDecoration,
    string Space,
    IReadOnlyList<string> GroupNames,
    IReadOnlyList<TimelineAttributeUserString> UserStrings);
