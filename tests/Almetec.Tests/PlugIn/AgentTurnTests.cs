/*
 * Runs one agentic turn straight through IAgenticService, without the view model. It reports the
 * latest streamed text and the names of the tools called; the sign-in tests reuse it.
 */
using Almetec.Core.DI;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;
using Rhino;

namespace Almetec.Tests.PlugIn;

public class AgentTurnTests
{
    /// <summary>
    /// Every streamed event replaces reply rather than appending to it, so the result holds the
    /// last streamed text. Handlers are removed in finally because the service is shared by all
    /// tests. A null state starts a new conversation.
    /// </summary>
    internal static async Task<(string Reply, List<string> Tools)> RunTurn(string prompt, ConversationState? state = null, AttachmentSnapshot? attachments = null)
    {
        await PlugInHost.EnsureLoggedInAsync();
        var agent = ServiceContainer.Instance.Resolve<IAgenticService>();
        var reply = "";
        var tools = new List<string>();
        EventHandler<string> onStream = (_, text) => reply = text;
        EventHandler<Almetec.Core.Models.Events.ToolCallEventArgs> onTool = (_, e) => tools.Add(e.ToolName);
        agent.StreamingMessageReceived += onStream;
        agent.ToolCalled += onTool;
        try
        {
            state ??= new ConversationState { Id = ConversationState.NewId() };
            await agent.RunAsync(new RunRequest { Prompt = prompt, State = state, Mode = ConversationMode.Agentic, Attachments = attachments }, CancellationToken.None);
        }
        finally
        {
            agent.StreamingMessageReceived -= onStream;
            agent.ToolCalled -= onTool;
        }
        return (reply, tools);
    }

    [Fact]
    public async Task ExecuteCodeTurn_RunsTheCodeAndRepliesWithItsResult()
    {
        PlugInHost.EnsureLoaded();
        var before = RhinoDoc.ActiveDoc.Objects.Count();
        // The escaped JSON carries code that adds one point and prints a line. The test checks
        // both the document's count and that the printed text and a success flag appear in the
        // reply.
        var (reply, _) = await RunTurn("/tool execute_code {\"code\":\"doc.Objects.AddPoint(new Point3d(1,2,3)); Console.WriteLine(\\\"added one\\\");\"}");
        Assert.Equal(before + 1, RhinoDoc.ActiveDoc.Objects.Count());
        Assert.Contains("added one", reply);
        Assert.Contains("\"success\":true", reply);
    }
}
