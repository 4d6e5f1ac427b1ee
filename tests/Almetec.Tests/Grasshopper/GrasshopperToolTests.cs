/*
 * Exercises the Grasshopper tools through the dispatcher the plug-in resolves from its container.
 * Run prepares an operation from a tool kind and JSON input and invokes it, and Ok asserts success
 * and parses the content as JSON. Most tests build a slider wired into a Series component on a new
 * document, then read, edit or save it and check the solved output on the active canvas. Other
 * tests search the component catalog, wait for the catalog cache file and call the local HTTP
 * server with its bearer secret.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Almetec.Core.DI;
using Almetec.Core.Services.Execution;
using Grasshopper.Kernel;

namespace Almetec.Tests.Grasshopper;

public class GrasshopperToolTests
{
    /// <summary>
    /// TryPrepare checks the input for the given kind and yields either an operation or an error
    /// result, whose content becomes the assert message.
    /// </summary>
    private static async Task<GrasshopperToolResult> Run(GrasshopperToolKind kind, string json)
    {
        PlugInHost.EnsureLoaded();
        var dispatcher = ServiceContainer.Instance.Resolve<GrasshopperToolDispatcher>();
        Assert.True(dispatcher.TryPrepare(kind, JsonDocument.Parse(json).RootElement, out var op, out var error), error?.Content);
        return await op.InvokeAsync(CancellationToken.None);
    }

    private static JsonElement Ok(GrasshopperToolResult result)
    {
        Assert.False(result.IsError, result.Content);
        return JsonDocument.Parse(result.Content).RootElement;
    }

    // Builds slider -> Series(Count) on a new document and returns the slider's and the series' instance ids.
    private static async Task<(string Slider, string Series)> CreateSliderSeries(double count)
    {
        Ok(await Run(GrasshopperToolKind.NewDocument, "{}"));
        // "s" and "c" are local node ids; the result's "instances" maps them to the instance guids
        // that are returned. The slider's range is 0 to 20.
        var created = Ok(await Run(GrasshopperToolKind.CreateDefinition, $$"""
            {"nodes":[{"id":"s","component":"Number Slider","kind":"slider","value":{{count}},"min":0,"max":20,"position":[0,0]},
                      {"id":"c","component":"Series","position":[250,0]}],
             "edges":[{"from":{"node":"s"},"to":{"node":"c","port":"Count"} }] }
            """));
        Assert.False(string.IsNullOrEmpty(created.GetProperty("canvasImage").GetString()));
        var ids = created.GetProperty("instances");
        return (ids.GetProperty("s").GetString()!, ids.GetProperty("c").GetString()!);
    }

    private static int SeriesCount(string seriesId)
    {
        var series = (IGH_Component)global::Grasshopper.Instances.ActiveCanvas!.Document!.FindObject(Guid.Parse(seriesId), true)!;
        // Counts every item across all branches of the series' first output; a Count of 4 gives 4
        // items.
        return series.Params.Output[0].VolatileData.AllData(true).Count();
    }

    [Fact]
    public async Task Search_FindsACatalogComponentByName()
    {
        var result = await Run(GrasshopperToolKind.SearchComponents, """{"query":"construct point"}""");
        Assert.False(result.IsError, result.Content);
        Assert.Contains("Construct Point", result.Content);
    }

    [Fact]
    public async Task CreateThenRead_ReturnsTheWiredGraph()
    {
        var (slider, series) = await CreateSliderSeries(4);
        var snapshot = Ok(await Run(GrasshopperToolKind.ReadCanvas, "{}"));
        // Inverts the instances map so that graph node ids can be looked up by instance guid.
        var instances = snapshot.GetProperty("instances").EnumerateObject().ToDictionary(p => p.Value.GetString()!, p => p.Name);
        var nodes = snapshot.GetProperty("graph").GetProperty("nodes");
        Assert.Equal(2, nodes.GetArrayLength());
        var sliderNode = nodes.EnumerateArray().Single(n => n.GetProperty("id").GetString() == instances[slider]);
        Assert.Equal("slider", sliderNode.GetProperty("kind").GetString());
        Assert.Equal(4, sliderNode.GetProperty("value").GetDouble());
        var edge = Assert.Single(snapshot.GetProperty("graph").GetProperty("edges").EnumerateArray());
        Assert.Equal(instances[slider], edge.GetProperty("from").GetProperty("node").GetString());
        Assert.Equal(instances[series], edge.GetProperty("to").GetProperty("node").GetString());
        Assert.Equal("Count", edge.GetProperty("to").GetProperty("port").GetString());
        Assert.Equal(4, SeriesCount(series));
    }

    [Fact]
    public async Task Edit_SliderValueDrivesTheSolvedOutput_AndAnUnknownNodeFails()
    {
        var (slider, series) = await CreateSliderSeries(4);
        // Setting the slider to 7 must resolve the document so the series holds 7 items.
        Ok(await Run(GrasshopperToolKind.EditDefinition, $$"""{"updateNodes":[{"instanceGuid":"{{slider}}","value":7 }] }"""));
        Assert.Equal(7, SeriesCount(series));

        var missing = Guid.NewGuid();
        // An unknown guid fails as an execution error naming the guid, and the check after it
        // expects the series still at 7, so the earlier value stays in place.
        var failed = await Run(GrasshopperToolKind.EditDefinition, $$"""{"updateNodes":[{"instanceGuid":"{{missing}}","value":1 }] }""");
        Assert.Equal(GrasshopperFailureKind.Execution, failed.FailureKind);
        Assert.Contains($"No object with InstanceGuid '{missing}'", failed.Content);
        Assert.Equal(7, SeriesCount(series));
    }

    [Fact]
    public async Task SaveThenOpen_RoundTripsTheDocument()
    {
        var (slider, series) = await CreateSliderSeries(3);
        var path = Path.Combine(Path.GetTempPath(), $"gh-{Guid.NewGuid():N}.gh");
        Ok(await Run(GrasshopperToolKind.SaveDocument, JsonSerializer.Serialize(new { path })));
        // A copy, so open reads the archive instead of activating the still registered document.
        var copy = Path.ChangeExtension(path, ".ghx");
        File.Copy(path, copy);
        Ok(await Run(GrasshopperToolKind.NewDocument, "{}"));
        // The new document must start empty, so anything found after opening came from the file.
        Assert.Empty(global::Grasshopper.Instances.ActiveCanvas!.Document!.Objects);

        Ok(await Run(GrasshopperToolKind.OpenDocument, JsonSerializer.Serialize(new { path = copy })));
        var document = global::Grasshopper.Instances.ActiveCanvas!.Document!;
        // The slider keeps its instance guid after reopening, and a count of 3 shows the
        // definition is solved again.
        Assert.Equal(copy, document.FilePath);
        Assert.NotNull(document.FindObject(Guid.Parse(slider), true));
        Assert.Equal(3, SeriesCount(series));
    }

    [Fact]
    public async Task Prebuild_WritesTheCatalogCache()
    {
        PlugInHost.EnsureLoaded();
        // The cache lives under the application-data folder; the loop waits up to 60 times 500 ms,
        // about 30 seconds, for it to appear.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Almetec", "grasshopper-catalog.json");
        for (var i = 0; i < 60 && !File.Exists(cache); i++)
            await Task.Delay(500);
        Assert.Contains("Number Slider", File.ReadAllText(cache));
    }

    [Fact]
    public async Task LocalServer_RunsAGrasshopperOpWithTheSecret()
    {
        PlugInHost.EnsureLoaded();
        // The registry entry for the plug-in's local port supplies the port and the secret that
        // goes in the Bearer header.
        var entry = InstanceRegistry.FindByPort(PlugInHost.LocalPort)!;
        using var http = new HttpClient();
        // Posts the search op with its input; the reply carries is_error and content fields.
        var body = new StringContent("""{"op":"search","input":{"query":"division"}}""", Encoding.UTF8, "application/json");
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{entry.Port}/grasshopper") { Content = body };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", entry.Secret);
        var response = await http.SendAsync(request);
        var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.False(reply.GetProperty("is_error").GetBoolean(), reply.ToString());
        Assert.Contains("Division", reply.GetProperty("content").GetString());
    }
}
