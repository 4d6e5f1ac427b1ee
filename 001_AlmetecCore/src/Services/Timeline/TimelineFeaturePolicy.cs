namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Timeline の実験的 UI と自動動作の可用性を決める方針です。
/// Debug ビルド以外では現段階の Timeline UI を非表示にします。
/// </summary>
public static class TimelineFeaturePolicy
{
    public static bool ShouldShowTimelineUi(bool isDebugBuild) => isDebugBuild;

    /// <summary>
    /// With no build flag, the UI is treated as a non-debug build and stays hidden.
    /// </summary>
    public static bool ShouldShowTimelineUi() => ShouldShowTimelineUi(isDebugBuild: false);

    /// <summary>
    /// 自動記録は有効化しません。常に false を返します。
    /// </summary>
    public static bool AutomaticTurnRecordingEnabled => false;
}
