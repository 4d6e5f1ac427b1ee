/*
 * These tests call the loopback HTTP server that the plug-in starts on PlugInHost.LocalPort. A
 * request carries a bearer secret, read from the instances.json registry under the application
 * data folder for the matching port. They cover authorization, code execution, refusal while
 * execution is busy, the other routes, and binding to the next port when the chosen one is taken.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Almetec.Core.DI;
using Almetec.Core.Services.Execution;
using Rhino;
using Rhino.Geometry;

namespace Almetec.Tests.PlugIn;

public class LocalServerTests
{
    private static HttpClient Client(bool withToken)
    {
        PlugInHost.EnsureLoaded();
        var registry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Almetec", "instances.json");
        // First throws if no registry entry has the server's port, which fails the test before any
        // request is sent.
        var entry = JsonDocument.Parse(File.ReadAllText(registry)).RootElement.EnumerateArray()
            .First(e => e.GetProperty("port").GetInt32() == PlugInHost.LocalPort);
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{PlugInHost.LocalPort}") };
        if (withToken)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", entry.GetProperty("secret").GetString());
        return http;
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task Execute_NeedsTheSecret_RunsCode_AndAnswers409WhileBusy()
    {
        PlugInHost.EnsureLoaded();
        var before = RhinoDoc.ActiveDoc.Objects.Count();
        var body = "{\"code\":\"doc.Objects.AddPoint(new Point3d(5,5,5)); Console.WriteLine(\\\"via http\\\");\"}";
        // Without the Authorization header the server answers 401 and runs nothing; the object
        // count is checked only after the authorized call.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(false).PostAsync("/execute", Json(body))).StatusCode);

        var ok = await Client(true).PostAsync("/execute", Json(body));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Contains("via http", await ok.Content.ReadAsStringAsync());
        Assert.Equal(before + 1, RhinoDoc.ActiveDoc.Objects.Count());

        // Holding the execution gate from the test makes the server treat execution as busy.
        // SpinUntil retries TryAcquire for up to 2000 ms.
        var gate = ServiceContainer.Instance.Resolve<ExecutionGate>();
        Assert.True(SpinWait.SpinUntil(gate.TryAcquire, 2000)); // the server frees the gate just after answering
        try
        {
            Assert.Equal(HttpStatusCode.Conflict, (await Client(true).PostAsync("/execute", Json(body))).StatusCode);
        }
        finally
        {
            // The gate is released in finally so that later executions are not refused with 409.
            gate.Release();
        }
    }

    [Fact]
    public async Task OtherRoutes_SaveCommandDraft_Clear_Preflight_NotFound()
    {
        var http = Client(true);
        // A body with tool_name save_command answers with a draft-ready marker that carries the
        // command name.
        var draft = await http.PostAsync("/execute", Json("{\"tool_name\":\"save_command\",\"name\":\"HttpBox\",\"code\":\"doc.Objects.AddPoint(Point3d.Origin);\"}"));
        Assert.Contains("COMMAND_DRAFT_READY:HttpBox", await draft.Content.ReadAsStringAsync());

        RhinoDoc.ActiveDoc.Objects.AddPoint(new Point3d(1, 1, 1));
        // The point added just before /clear makes the empty-document check meaningful.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/clear", null)).StatusCode);
        Assert.Empty(RhinoDoc.ActiveDoc.Objects);

        // A preflight OPTIONS request to /execute is expected to answer 204, and an unknown path
        // 404.
        Assert.Equal(HttpStatusCode.NoContent, (await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/execute"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/nowhere")).StatusCode);
    }

    [Fact]
    public void ASecondServerOnATakenPortBindsTheNextOne()
    {
        PlugInHost.EnsureLoaded();
        // PlugInHost.LocalPort is already bound by the plug-in's own server, so this one must take
        // a higher port. Disposing it through using frees that port again.
        using var second = LocalCodeExecutionServer.StartOnAvailablePort(
            PlugInHost.LocalPort, ServiceContainer.Instance.Resolve<ICodeExecutor>(), _ => { });
        Assert.NotNull(second);
        Assert.True(second!.Port > PlugInHost.LocalPort);
    }
}
