/*
 * Exercises the agent's tools end to end against a loaded plug-in and the active Rhino document.
 * Most tests send one tool call through the container's IToolExecutor via Run and parse the JSON
 * text of the single result. Other tests drive a full agent turn through AgentTurnTests.RunTurn or
 * react to service events. The plug-in and the container are shared, so state such as allowed
 * folders, mentioned items and event handlers is put back once each test is done.
 */
using System.Text.Json;
using Almetec.Core.DI;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Models.Events;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;
using Almetec.Core.ViewModels;
using Almetec.Tests.PlugIn;
using Rhino;
using Rhino.Geometry;

namespace Almetec.Tests.Tools;

public class AgentToolTests
{
    /// <summary>
    /// Builds a tool call with a fresh toolu_ id and parsed JSON input, then runs it with a new
    /// Guid and a conversation id that defaults to a new one. Assert.Single fails the test unless
    /// exactly one result comes back.
    /// </summary>
    private static async Task<ToolResultBlock> Run(string name, string input, Guid? conversationId = null)
    {
        PlugInHost.EnsureLoaded();
        var tool = new ToolUseInfo { Id = "toolu_" + Guid.NewGuid().ToString("N"), Name = name, Input = JsonDocument.Parse(input).RootElement };
        var results = await ServiceContainer.Instance.Resolve<IToolExecutor>()
            .ExecuteToolsAsync([tool], Guid.NewGuid(), conversationId ?? Guid.NewGuid(), CancellationToken.None);
        return Assert.Single(results);
    }

    /// <summary>
    /// Produces the execute_code input as a JSON object with code and trusted fields, for example
    /// {"code":"...","trusted":false}.
    /// </summary>
    private static string Code(string code, bool trusted = false) =>
        JsonSerializer.Serialize(new { code, trusted });

    [Fact]
    public async Task ExecuteCode_ReportsAddedAndDeletedObjectsWithTheirAnalysis()
    {
        // A box from (0,0,0) to (1,2,3) measures 1 by 2 by 3, so its analysis should report volume
        // 6.0.
        var added = await Run("execute_code", Code("doc.Objects.AddBox(new Box(new BoundingBox(new Point3d(0,0,0), new Point3d(1,2,3))));"));
        Assert.False(added.IsError, added.Content);
        var payload = JsonDocument.Parse(added.Content).RootElement;
        var id = payload.GetProperty("objectsAdded")[0].GetProperty("id").GetString()!;
        Assert.Contains("volume 6.0", payload.GetProperty("createdObjectsAnalysis").GetString());

        // Deletes the box from the first step and adds a point in the same run, so one result must
        // list one deletion and one addition.
        var deleted = await Run("execute_code", Code($"doc.Objects.Delete(new Guid(\"{id}\"), true); doc.Objects.AddPoint(new Point3d(7,7,7));"));
        Assert.False(deleted.IsError, deleted.Content);
        payload = JsonDocument.Parse(deleted.Content).RootElement;
        Assert.Equal(id, payload.GetProperty("objectsDeleted")[0].GetProperty("id").GetString());
        Assert.Single(payload.GetProperty("objectsAdded").EnumerateArray());
        // The deleted id must also be gone from the live document, not only from the report.
        Assert.Null(RhinoDoc.ActiveDoc.Objects.FindId(new Guid(id)));
    }

    [Fact]
    public async Task ExecuteCode_BlockedApiIsRefusedUnlessTrusted_AndUnknownToolIsAnError()
    {
        // The Debug call is what the untrusted run should refuse; the Console output shows that
        // the trusted run really executed.
        const string code = "System.Diagnostics.Debug.WriteLine(\"x\"); Console.WriteLine(\"ran\");";
        var blocked = await Run("execute_code", Code(code));
        Assert.True(blocked.IsError);
        // A refusal is told apart from other errors by the errorType field set to security in the
        // result content.
        Assert.Contains("\"errorType\":\"security\"", blocked.Content);

        var trusted = await Run("execute_code", Code(code, trusted: true));
        Assert.False(trusted.IsError, trusted.Content);
        Assert.Contains("ran", trusted.Content);

        var unknown = await Run("no_such_tool", "{}");
        Assert.True(unknown.IsError);
        Assert.Equal("Unknown tool: no_such_tool", unknown.Content);
    }

    [Fact]
    public async Task ReadFile_OnlyInsideAFolderAllowedInTheAttachments()
    {
        var home = Environment.GetEnvironmentVariable("HOME")!;
        var folder = Directory.CreateDirectory(Path.Combine(home, "allowed")).FullName;
        var inside = Path.Combine(folder, "notes.txt");
        File.WriteAllText(inside, "allowed text");
        // This sibling folder's path begins with the allowed folder's path as a string, so reading
        // from it checks that a shared prefix does not grant access.
        var outside = Path.Combine(Directory.CreateDirectory(folder + "-other").FullName, "secret.txt");
        File.WriteAllText(outside, "hidden text");

        PlugInHost.EnsureLoaded();
        var attachments = ServiceContainer.Instance.Resolve<AttachmentsViewModel>();
        attachments.AddAllowedFolder(folder);
        try
        {
            var read = await Run("read_file", JsonSerializer.Serialize(new { path = inside }));
            Assert.False(read.IsError, read.Content);
            Assert.Contains("allowed text", read.Content);
            var list = await Run("list_files", JsonSerializer.Serialize(new { path = folder }));
            Assert.Contains("notes.txt", list.Content);

            var refused = await Run("read_file", JsonSerializer.Serialize(new { path = outside }));
            Assert.True(refused.IsError);
            Assert.DoesNotContain("hidden text", refused.Content);
        }
        finally
        {
            // The folder is removed in finally so the shared view model does not keep it for other
            // tests.
            attachments.RemoveAllowedFolder(folder);
        }
        // Once the folder is removed, the same file that was read before must be refused.
        Assert.True((await Run("read_file", JsonSerializer.Serialize(new { path = inside }))).IsError);
    }

    [Fact]
    public async Task SaveCommand_RaisesTheDraft()
    {
        PlugInHost.EnsureLoaded();
        var agent = ServiceContainer.Instance.Resolve<IAgenticService>();
        CodeGeneratedEventArgs? draft = null;
        // The handler is kept in a variable so that the same delegate can be detached in finally.
        EventHandler<CodeGeneratedEventArgs> onCode = (_, e) => draft = e;
        agent.CodeGenerated += onCode;
        try
        {
            var (reply, _) = await AgentTurnTests.RunTurn("/tool save_command {\"name\":\"MakeDot\",\"code\":\"doc.Objects.AddPoint(Point3d.Origin);\"}");
            Assert.Contains("COMMAND_DRAFT_READY:MakeDot", reply);
        }
        finally
        {
            agent.CodeGenerated -= onCode;
        }
        Assert.NotNull(draft);
        // The draft must be marked for history, and its ParamCode must match the code field of the
        // save_command input exactly.
        Assert.True(draft!.TrackInHistory);
        Assert.Equal("doc.Objects.AddPoint(Point3d.Origin);", draft.Code.ParamCode);
    }

    [Fact]
    public async Task Mention_SendsTheSelectedObjectsAnalysisWithThePrompt()
    {
        PlugInHost.EnsureLoaded();
        var doc = RhinoDoc.ActiveDoc;
        // A 2 by 2 by 2 box, so the reply should state volume 8.0.
        var id = doc.Objects.AddBox(new Box(new BoundingBox(new Point3d(0, 0, 0), new Point3d(2, 2, 2))));
        var attachments = ServiceContainer.Instance.Resolve<AttachmentsViewModel>();
        var obj = doc.Objects.FindId(id);
        // Only the mentioned object's id, type and layer name are attached; the reply's volume
        // figure shows that its analysis was worked out from these.
        attachments.SetMentionedItems([new MentionedObject { Guid = id.ToString(), Type = obj.ObjectType.ToString(), Layer = doc.Layers[obj.Attributes.LayerIndex]?.Name }]);

        var (reply, _) = await AgentTurnTests.RunTurn("what is this?", attachments: attachments.TakeSnapshot());
        Assert.Contains("volume 8.0", reply);
        Assert.Contains(id.ToString(), reply);
        attachments.ClearTransient();
    }

    [Fact]
    public async Task UndoOfAnAgentStep_IsReportedForItsConversation()
    {
        await PlugInHost.EnsureLoggedInAsync();
        var doc = RhinoDoc.ActiveDoc;
        var id = doc.Objects.AddPoint(new Point3d(3, 3, 3));
        var conversation = Guid.NewGuid();
        var step = await Run("execute_code", Code($"var o = doc.Objects.FindId(new Guid(\"{id}\")); o.Attributes.Name = \"renamed\"; o.CommitChanges();"), conversation);
        Assert.Contains("objectsModified", step.Content);

        // Undo reverts the rename, and the point had no name before, so Name is null again.
        Assert.True(doc.Undo());
        Assert.Null(doc.Objects.FindId(id).Name);
        using var http = new HttpClient();
        // Polls the stub's records up to 50 times, 100 ms apart (about 5 seconds), until an undo
        // record for this conversation shows up.
        for (var i = 0; i < 50 && !(await http.GetStringAsync(PlugInHost.ApiUrl + "/stub/records")).Contains($"/undo/{conversation}"); i++)
            await Task.Delay(100);
        Assert.Contains($"/undo/{conversation}", await http.GetStringAsync(PlugInHost.ApiUrl + "/stub/records"));
    }
}
