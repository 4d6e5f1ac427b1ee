/*
 * Checks three core rules without the UI: the SSE stream parser, the code security validator and
 * the file-backed command store. The parser tests feed a whole stream from memory and inspect both
 * the events seen and the turn result. The store test writes to a fresh temporary folder and
 * reopens it with new store instances, so every check reads what reached disk.
 */
using System.Text;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Services;
using Almetec.Core.Services.Security;
using Almetec.Core.Services.SSE;

namespace Almetec.Tests.Core;

public class CoreRulesTests
{
    /// <summary>
    /// Wraps the text in a UTF-8 memory stream and records each event the parser reports through
    /// the callback.
    /// </summary>
    private static Task<TurnResult> Parse(string sse, List<SSEEvent> seen) =>
        SSEEventParser.ParseStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes(sse)), seen.Add, CancellationToken.None);

    [Fact]
    public async Task SseParser_TurnsAToolRoundIntoToolUses()
    {
        var seen = new List<SSEEvent>();
        // The ": ping" comment line and the closing turn_complete are fed in too; the assert below
        // expects neither among the reported events.
        var result = await Parse(
            "event: message_created\ndata: {\"message_id\":\"m1\"}\n\n" +
            ": ping\n\n" +
            "event: stream_delta\ndata: {\"delta\":\"Hi\"}\n\n" +
            "event: tool_use_end\ndata: {\"assistant_message\":{\"role\":\"assistant\",\"content\":[]}," +
            "\"tool_uses\":[{\"id\":\"t1\",\"name\":\"execute_code\",\"input\":{\"code\":\"x\"}}],\"agent_name\":\"modeler\"}\n\n" +
            "event: turn_complete\ndata: {}\n\n", seen);

        Assert.Equal(new[] { SSEEventType.MessageCreated, SSEEventType.StreamDelta, SSEEventType.ToolUseEnd }, seen.Select(e => e.Type));
        // A tool_use_end carrying tool uses marks the turn as needing tool execution, and its
        // agent_name "modeler" becomes AgentName.Modeler.
        Assert.True(result.NeedsToolExecution);
        var tool = Assert.Single(result.ToolUses);
        Assert.Equal(("t1", "execute_code", "x"), (tool.Id, tool.Name, tool.Input.GetProperty("code").GetString()));
        Assert.Equal(AgentName.Modeler, result.AgentName);
    }

    [Fact]
    public async Task SseParser_ReportsErrorsAndStreamsThatEndEarly()
    {
        var error = await Parse("event: error\ndata: {\"error_code\":\"USAGE_LIMIT_EXCEEDED\",\"message\":\"no credit\"}\n\n", []);
        Assert.True(error.IsError);
        Assert.Equal("USAGE_LIMIT_EXCEEDED", error.ErrorCode);

        // A stream that stops without turn_complete is reported with the error code
        // "stream_ended".
        var cut = await Parse("event: stream_delta\ndata: {\"delta\":\"Hi\"}\n\n", []);
        Assert.Equal("stream_ended", cut.ErrorCode);
    }

    /// <summary>
    /// The cases reach for HTTP, process start and running Rhino commands from script.
    /// </summary>
    [Theory]
    [InlineData("using System.Net.Http;\nvar c = new HttpClient();")]
    [InlineData("System.Diagnostics.Process.Start(\"sh\");")]
    [InlineData("RhinoApp.RunScript(\"_Line\", false);")]
    public void SecurityValidator_RefusesBlockedApis(string code)
    {
        var validator = new CodeSecurityValidator(PlatformNamespaces.GetRhinoNamespaces());
        var result = validator.Validate(code);
        Assert.False(result.IsAllowed);
        Assert.False(string.IsNullOrEmpty(result.Reason));
    }

    [Fact]
    public void SecurityValidator_PassesPlainCode()
    {
        var validator = new CodeSecurityValidator(PlatformNamespaces.GetRhinoNamespaces());
        // This overload takes the namespaces the code may use along with the code itself.
        Assert.True(validator.Validate(new[] { "System", "System.Linq" }, "var xs = new[] { 1, 2 }.Select(x => x * 2).ToList();").IsAllowed);
    }

    [Fact]
    public void CommandStore_SavesRenamesAndDeletesACommand()
    {
        // A fresh folder per run keeps stored commands apart; it is deleted at the end.
        var dir = Path.Combine(Path.GetTempPath(), "almetec-commands-" + Guid.NewGuid());
        var store = new CommandStore(dir);
        var state = CommandConversationState.CreateNew("MakeBox");
        state.CodePair = CodePair.Single("doc.Objects.AddPoint(new Point3d(0,0,0));");
        Assert.True(store.Save(state.Id, state.Serialize()));

        // A new store over the same folder proves that Save wrote to disk.
        var reloaded = new CommandStore(dir);
        var summary = Assert.Single(reloaded.LoadAll());
        Assert.Equal((state.Id, "MakeBox"), (summary.Id, summary.Name));
        Assert.Equal(state.CodePair.ParamCode, CommandConversationState.Deserialize(reloaded.LoadState(state.Id)!).CodePair.ParamCode);
        // Name lookup ignores case, and a taken name gets " (2)" appended.
        Assert.True(reloaded.NameExists("makebox"));
        Assert.Equal("MakeBox (2)", reloaded.GenerateUniqueName("MakeBox"));

        Assert.True(reloaded.Rename(state.Id, "BigBox"));
        Assert.Equal("BigBox", new CommandStore(dir).Load(state.Id)!.Name);
        Assert.True(reloaded.Delete(state.Id));
        Assert.Empty(new CommandStore(dir).LoadAll());
        Directory.Delete(dir, true);
    }
}
