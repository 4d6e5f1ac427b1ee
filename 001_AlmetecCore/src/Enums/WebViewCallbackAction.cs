/*
 * The kinds of action a web view callback can carry.
 */
namespace Almetec.Core.Enums;

public enum WebViewCallbackAction
{
    Copy,
    Feedback,
    Prompt,
    OpenUrl,
    TimelineRestore,
    AskUserSelection,
    BackgroundTaskCancel
}
