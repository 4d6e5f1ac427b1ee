/*
 * These tests drive the chat view model, resolved from the shared service container, against the
 * backend that PlugInHost starts, much as the panel would: they set InputText and execute Send.
 * Each test first waits until no agent run from an earlier test is still open, then starts a fresh
 * conversation. Until polls a condition every 50 ms and fails the test once its deadline passes.
 * Prompts of the form "/tool name {json}" make a turn call that tool, so a test can hold a turn
 * open, raise a question or start background work at a known point.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Almetec.Core.DI;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;
using Almetec.Core.ViewModels;

namespace Almetec.Tests.PlugIn;

public class AgentChatTests
{
    /// <summary>
    /// Waiting for OpenRuns to reach zero keeps a run left over from an earlier test from writing
    /// into the conversation created here.
    /// </summary>
    private static async Task<AgentViewModel> ViewModel()
    {
        await PlugInHost.EnsureLoggedInAsync();
        await Until(() => PlugInHost.OpenRuns == 0);
        var vm = ServiceContainer.Instance.Resolve<AgentViewModel>();
        vm.CreateNewConversation();
        return vm;
    }

    /// <summary>
    /// The condition is checked before any delay, so a condition that already holds returns at
    /// once. The failure text is built on every poll, so describe runs each time round the loop,
    /// not only on timeout.
    /// </summary>
    internal static async Task Until(Func<bool> condition, int seconds = 30, Func<string>? describe = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out; " + describe?.Invoke());
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// A turn adds the user's message first, so a higher count alone is not enough. The wait also
    /// needs the last message to come from someone other than the user, no open runs and
    /// IsProcessing false. With wait false the caller can act while the turn is still running.
    /// </summary>
    private static async Task Send(AgentViewModel vm, string text, bool wait = true)
    {
        var count = vm.DisplayMessages.Count;
        vm.InputText = text;
        vm.Send.Execute(null);
        if (wait)
            await Until(() => PlugInHost.OpenRuns == 0 && !vm.IsProcessing && vm.DisplayMessages.Count > count && vm.DisplayMessages.Last().Role != MessageRole.User, 30,
                () => string.Join(" | ", vm.DisplayMessages.Select(m => m.Role + ": " + m.Content)));
    }

    /// <summary>
    /// Last throws InvalidOperationException when the conversation has no assistant message yet.
    /// </summary>
    private static string LastReply(AgentViewModel vm) =>
        vm.DisplayMessages.Last(m => m.Role == MessageRole.Assistant).Content;

    /// <summary>
    /// The busy loop keeps a tool call running for about four seconds, which gives a test time to
    /// act while the turn or background task is still active.
    /// </summary>
    private const string SlowCode = "/tool execute_code {\"code\":\"var end = DateTime.Now.AddSeconds(4); while (DateTime.Now < end) { }\"}";

    [Fact]
    public async Task StreamedTurn_ThenSwitchAndReloadConversations()
    {
        using var vm = await ViewModel();
        await Send(vm, "hello stand-in");
        Assert.Contains("Stand-in reply to \"hello stand-in\"", LastReply(vm));
        var first = vm.CurrentConversationId;

        // A new conversation shows no messages, so the assertion after selecting the first one
        // proves that its history was restored rather than still on screen.
        vm.CreateNewConversation();
        Assert.Empty(vm.DisplayMessages);
        vm.OnConversationSelected(first);
        Assert.Contains("hello stand-in", LastReply(vm));

        // A second manager built on the same store reads only what was persisted, so it confirms
        // that both the messages and the active conversation id were saved.
        var reloaded = new ConversationManager(ServiceContainer.Instance.Resolve<IConversationStore>());
        reloaded.Initialize();
        Assert.Equal(first, reloaded.ActiveId);
        Assert.Contains(reloaded.ActiveState.DisplayMessages, m => m.Content.Contains("hello stand-in"));
        Assert.True(vm.DeleteCurrentConversation());
        Assert.DoesNotContain(vm.ConversationList, c => c.Id == first);
    }

    [Fact]
    public async Task CancelStopsATurn_AndTextTypedDuringATurnGoesAsGuidance()
    {
        using var vm = await ViewModel();
        var agent = ServiceContainer.Instance.Resolve<IAgenticService>();
        // Sending without waiting and then waiting for HasActiveTurn makes sure the next text
        // arrives during the turn rather than after it.
        await Send(vm, SlowCode, wait: false);
        await Until(() => agent.HasActiveTurn);
        await Send(vm, "use red please", wait: false);
        await Until(() => PlugInHost.OpenRuns == 0);
        // Guidance is checked in the raw JSON of the API messages, because that is where the typed
        // text is expected as a "[User Guidance]: " entry instead of a new user turn.
        var api = ServiceContainer.Instance.Resolve<ConversationManager>().ActiveState.Messages.Select(m => m.ToJsonElement().GetRawText());
        Assert.Contains(api, m => m.Contains("[User Guidance]: use red please"));

        await Send(vm, SlowCode, wait: false);
        await Until(() => agent.HasActiveTurn);
        // Cancelling must end the active turn within 10 seconds, well before the four-second loop
        // could matter, and leave IsProcessing cleared.
        vm.Cancel.Execute(null);
        await Until(() => !agent.HasActiveTurn, 10);
        Assert.False(vm.IsProcessing);
    }

    [Fact]
    public async Task ManualCompaction_AddsTheMarker()
    {
        using var vm = await ViewModel();
        // Two completed turns give the conversation some history before compaction is asked for.
        await Send(vm, "first prompt");
        await Send(vm, "second prompt");
        await vm.CompactCurrentConversation();
        Assert.Equal(DisplayMessageKind.CompactionMarker, vm.DisplayMessages.Last().Kind);
    }

    [Fact]
    public async Task AskUser_AnsweredByTypedText_ContinuesTheTurn()
    {
        using var vm = await ViewModel();
        AskUserRequest? asked = null;
        // The handler records the request that the ask_user tool raises, so the test can see the
        // question before it answers.
        vm.AskUserRequested += r => asked = r;
        await Send(vm, "/tool ask_user {\"questions\":[{\"question\":\"Which color?\",\"header\":\"Color\",\"options\":[{\"label\":\"Red\"},{\"label\":\"Blue\"}]}]}", wait: false);
        await Until(() => asked != null);
        Assert.Equal("Which color?", asked!.Questions[0].Question);
        // The answer is typed like any other message, and Send waits for the turn to resume and
        // reply.
        await Send(vm, "Blue");
        Assert.Contains("Blue", LastReply(vm));
    }

    [Fact]
    public async Task Feedback_IsSentForTheConversation()
    {
        using var vm = await ViewModel();
        await Send(vm, "rate me");
        // Negative feedback is expected to reach the backend, where the records listing is polled
        // until the conversation id shows up.
        vm.HandleFeedback(false);
        using var http = new HttpClient();
        await Until(() => http.GetStringAsync(PlugInHost.ApiUrl + "/stub/records").Result.Contains(vm.CurrentConversationId.ToString()));
    }

    [Fact]
    public async Task BackgroundTask_IsListedAndCancelled()
    {
        using var vm = await ViewModel();
        var agent = ServiceContainer.Instance.Resolve<IAgenticService>();
        // The delegated task runs the slow code, so its background task is still listed when the
        // test cancels it.
        var task = JsonSerializer.Serialize(new { subagent_type = "modeler", task = SlowCode });
        await Send(vm, "/tool delegate " + task);
        var snapshot = Assert.Single(agent.GetBackgroundTaskSnapshots(vm.CurrentConversationId));
        Assert.True(await vm.CancelBackgroundTaskAsync(snapshot.TaskId));
        await Until(() => agent.GetBackgroundTaskSnapshots(vm.CurrentConversationId).Single().Status == BackgroundTaskStatus.Cancelled);
    }

    [Fact]
    public async Task BackgroundTask_TakesGuidanceAndItsEndWakesATurnThatReportsIt()
    {
        using var vm = await ViewModel();
        var agent = ServiceContainer.Instance.Resolve<IAgenticService>();
        await Send(vm, "/tool delegate " + JsonSerializer.Serialize(new { subagent_type = "modeler", task = SlowCode }));
        var taskId = Assert.Single(agent.GetBackgroundTaskSnapshots(vm.CurrentConversationId)).TaskId;
        await Send(vm, "/tool send_to_subagent " + JsonSerializer.Serialize(new { task_id = taskId, message = "also paint it red" }));
        Assert.Contains("Delivered to background task", LastReply(vm));

        await Until(() => agent.GetBackgroundTaskSnapshots(vm.CurrentConversationId).Single().Status == BackgroundTaskStatus.Completed);
        // Three assistant messages are expected: the reply to delegate, the reply to
        // send_to_subagent, and the turn woken when the task completes. The last of them reports
        // the task id and the guidance.
        await Until(() => vm.DisplayMessages.Count(m => m.Role == MessageRole.Assistant) >= 3 && !vm.IsProcessing);
        Assert.Contains($"completed. task_id={taskId}", LastReply(vm));
        Assert.Contains("also paint it red", LastReply(vm));
    }

    [Fact]
    public async Task SelectedObjectsAreUploadedOnMessageCreated_AndErrorsEndTheTurn()
    {
        using var vm = await ViewModel();
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        // A point is added and selected so that the next message has a selection to send with it.
        doc.Objects.Find(doc.Objects.AddPoint(new global::Rhino.Geometry.Point3d(7, 8, 9)))!.Select(true);
        await Send(vm, "what is selected?");
        using var http = new HttpClient();
        await Until(() => http.GetStringAsync(PlugInHost.ApiUrl + "/stub/records").Result.Contains("selection-context"));

        // Arguments that do not parse as a JSON object end the turn with an error message instead
        // of running code.
        await Send(vm, "/tool execute_code {not json");
        Assert.Contains("must be a JSON object", vm.DisplayMessages.Last().Content);
        var settings = ServiceContainer.Instance.Resolve<IAlmetecSettings>();
        var url = settings.ApiBaseUrl;
        // The API URL is pointed at a loopback address the test expects to refuse connections. The
        // finally block restores it so that later tests still reach the backend even if Send
        // fails.
        settings.ApiBaseUrl = "http://127.0.0.1:9";
        try
        {
            await Send(vm, "anyone there?");
        }
        finally
        {
            settings.ApiBaseUrl = url;
        }
        Assert.Contains("Connection refused", vm.DisplayMessages.Last().Content);
    }
}
