/*
 * Runs scripts through RhinoCodeExecutor on a newly created document and checks its result fields:
 * output, added objects, and error types for blocked, uncompilable and throwing code. The created
 * object ids are then passed to RhinoObjectAnalyzer to check its text.
 */
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Rhino.Services;
using Almetec.Rhino.Services.Analysis;
using Rhino;

namespace Almetec.Tests.Rhino;

[Collection("RhinoDoc")]
public class RhinoExecutionTests
{
    private static Task<CodeExecutionResult> Run(string code) =>
        new RhinoCodeExecutor().ExecuteAsync(new CodeExecutionRequest { Code = code, TimeoutMs = 20000 }, CancellationToken.None);

    [Fact]
    public async Task Executor_RunsAScriptAndAnalyzerReportsItsObjects()
    {
        // The script refers to doc, and the assertions count objects on this newly created
        // document.
        var doc = RhinoDoc.Create(null);
        var result = await Run(
            "doc.Objects.AddBox(new Box(new BoundingBox(new Point3d(0,0,0), new Point3d(2,3,4))));\n" +
            "doc.Objects.AddPolyline(new[] { new Point3d(0,0,0), new Point3d(3,0,0), new Point3d(3,4,0) });\n" +
            "Console.WriteLine(\"made two\");");

        Assert.True(result.Success, result.Error);
        Assert.Contains("made two", result.Stdout);
        Assert.Equal(2, result.ObjectsAdded.Count);
        Assert.Equal(2, doc.Objects.Count());

        var analysis = new RhinoObjectAnalyzer().AnalyzeCreated(result.ObjectsAdded.Select(o => o.Id).ToList(), []);
        // The box spans 2 by 3 by 4, so its volume is 24. The polyline runs 3 along x and then 4
        // along y, so its length is 7.
        Assert.Contains("volume 24.0", analysis);
        Assert.Contains("length 7.00", analysis);
    }

    [Fact]
    public async Task Executor_RefusesBlockedCodeAndReportsCompileAndRuntimeErrors()
    {
        var doc = RhinoDoc.Create(null);
        // The security check refuses the code, so nothing is deleted or started and the error type
        // is Security.
        var blocked = await Run("System.IO.File.Delete(\"/tmp/x\"); System.Diagnostics.Process.Start(\"sh\");");
        Assert.Equal(ExecutionErrorType.Security, blocked.ErrorType);

        var compile = await Run("int x = \"text\";");
        Assert.Equal(ExecutionErrorType.Compilation, compile.ErrorType);

        var runtime = await Run("doc.Objects.AddPoint(new Point3d(1,1,1)); throw new InvalidOperationException(\"boom\");");
        Assert.Equal(ExecutionErrorType.Runtime, runtime.ErrorType);
        Assert.Contains("boom", runtime.Error);
        // The point added before the throw is not left in the document, so a failed run leaves no
        // partial objects.
        Assert.Empty(doc.Objects);

        // An expression-bodied local function that throws must still be reported as a runtime
        // error carrying its message.
        var throwBodied = await Run("int Later() => throw new NotImplementedException(\"later\");\nLater();");
        Assert.Equal(ExecutionErrorType.Runtime, throwBodied.ErrorType);
        Assert.Contains("later", throwBodied.Error);
    }
}
