/*
 * Fixed messages and descriptions for automatic Timeline commits: manual changes, and checkpoints
 * taken before a restore or a branch checkout.
 */
namespace Almetec.Rhino.Services.Timeline;

public static class RhinoTimelineCommitMessages
{
    public const string ManualChangeMessage = "Manual user change";
    public const string ManualChangeDescription = "Document changes made outside an Almetec turn, recorded automatically.";
    public const string BeforeRestoreMessage = "Before Timeline restore";
    /// <summary>
    /// Both prefixes end with a space, ready for the commit or branch name to be appended.
    /// </summary>
    public const string BeforeRestoreDescriptionPrefix = "Automatic checkpoint captured before restoring commit ";
    public const string BeforeCheckoutMessage = "Before Timeline branch checkout";
    public const string BeforeCheckoutDescriptionPrefix = "Automatic checkpoint captured before checking out branch ";
}
