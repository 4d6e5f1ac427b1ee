/*
 * Turns a snippet of user C# into an in-memory DLL for a Rhino script run. Compile wraps the
 * snippet as the body of Script.Run(RhinoDoc) and parses it. It then passes the tree through
 * CooperativeCancellationRewriter and compiles against a reference set. That set is built once per
 * process and kept in a static field. A failed emit returns error text whose line numbers are
 * shifted by the header length so they point at the caller's own lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Almetec.Core.Services.Execution;

namespace Almetec.Rhino.Services.CodeExecution
{
    /// <summary>
    /// Roslyn compiler host: wraps user code with usings/namespace, injects cooperative
    /// cancellation checks, and emits the script assembly bytes. On failure it returns the
    /// compiler errors with line numbers mapped back to the original user code.
    /// </summary>
    public static class RhinoCodeCompiler
    {
        /// <summary>
        /// Passed to the rewriter as the text the injected cancellation checks report.
        /// </summary>
        private const string CancellationMessage = "Execution cancelled due to timeout or object limit";
        /// <summary>
        /// Stays null until the first compile, then holds the reference set that every later
        /// compile reuses.
        /// </summary>
        private static MetadataReference[]? _cachedReferences;
        /// <summary>
        /// Each of these is always emitted as a using, ahead of any caller-supplied namespaces.
        /// </summary>
        private static readonly string[] BaseUsings =
        {
            "System",
            "System.Collections.Generic",
            "System.Linq",
            "Rhino",
            "Rhino.Geometry",
            "Rhino.DocObjects"
        };

        /// <summary>
        /// Compiles user code into an emitted assembly. Returns dll bytes on success or an error
        /// string formatted with original (pre-wrapping) line numbers on compilation failure.
        /// </summary>
        public static (byte[]? dllBytes, string? error) Compile(
            string codeBody,
            IEnumerable<string>? additionalUsings)
        {
            // lineOffset is how many lines the generated header takes before the first user line.
            var (wrappedCode, lineOffset) = AssembleCode(codeBody, additionalUsings);

            var syntaxTree = CSharpSyntaxTree.ParseText(wrappedCode);
            // The rewriter works on the wrapped tree, so the injected checks are part of what gets
            // compiled.
            syntaxTree = CooperativeCancellationRewriter.Rewrite(syntaxTree, CancellationMessage);

            var references = GetMetadataReferences();

            // The GUID suffix gives each compilation its own assembly name, so repeated compiles
            // do not share an identity. checkOverflow makes overflowing arithmetic throw at run
            // time.
            var compilation = CSharpCompilation.Create(
                $"AlmetecScript_{Guid.NewGuid():N}",
                new[] { syntaxTree },
                references,
                new CSharpCompilationOptions(
                    OutputKind.DynamicallyLinkedLibrary,
                    checkOverflow: true,
                    optimizationLevel: OptimizationLevel.Debug));

            using var ms = new MemoryStream();
            var result = compilation.Emit(ms);

            // On failure the stream's contents are discarded and no bytes are returned.
            if (!result.Success)
            {
                // The split matches the one in AssembleCode, so a mapped index picks out the same
                // user line.
                var lines = codeBody.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                var errors = FormatCompilationErrors(result.Diagnostics, lines, lineOffset);
                return (null, errors);
            }

            return (ms.ToArray(), null);
        }

        /// <summary>
        /// Builds the full wrapped source and reports the line offset where user lines begin in it.
        /// Extra usings append after the base set (deduped).
        /// </summary>
        private static (string wrappedCode, int lineOffset) AssembleCode(
            string codeBody,
            IEnumerable<string>? additionalUsings)
        {
            var usings = new List<string>(BaseUsings);
            // The lookup set only ever holds the base namespaces, so extras are checked against
            // those alone. Blank entries are dropped.
            var usingSet = new HashSet<string>(BaseUsings);
            if (additionalUsings != null)
            {
                foreach (var ns in additionalUsings)
                {
                    if (!string.IsNullOrWhiteSpace(ns) && !usingSet.Contains(ns))
                    {
                        usings.Add(ns);
                    }
                }
            }

            // Usings are joined with "\n" while the scaffold uses "\r\n". Counting '\n' below
            // treats both as one line each.
            var header = string.Join("\n", usings.Select(ns => $"using {ns};"))
                + "\r\n\r\nnamespace AlmetecScript\r\n{\r\n    public class Script\r\n    {\r\n        public void Run(RhinoDoc doc)\r\n        {\r\n";
            var headerLineCount = header.Count(c => c == '\n');

            // Each user line gets twelve spaces of indent. Indentation adds characters but no
            // lines, so the offset stays valid.
            var indentedUserCode = string.IsNullOrEmpty(codeBody)
                ? ""
                : string.Join("\n", codeBody.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(line => "            " + line));

            var wrapped = header + indentedUserCode + "\r\n        }\r\n    }\r\n}";
            return (wrapped, headerLineCount);
        }

        private static MetadataReference[] GetMetadataReferences()
        {
            // Later calls return the first result without probing assemblies again.
            if (_cachedReferences != null)
            {
                return _cachedReferences;
            }

            var references = new List<MetadataReference>();
            var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Deduplicates by the reference's Display text, falling back to the assembly's simple
            // name.
            void AddAssembly(Assembly assembly)
            {
                var reference = CreateFromAssembly(assembly);
                if (reference == null)
                {
                    return;
                }

                var key = reference.Display ?? assembly.GetName().Name ?? "";
                if (loaded.Add(key))
                {
                    references.Add(reference);
                }
            }

            // Files are keyed by their path and added only if they exist on disk.
            void AddAssemblyByPath(string path)
            {
                if (File.Exists(path) && loaded.Add(path))
                {
                    references.Add(MetadataReference.CreateFromFile(path));
                }
            }

            AddAssembly(typeof(object).Assembly);
            AddAssembly(typeof(Console).Assembly);
            AddAssembly(typeof(Enumerable).Assembly);
            AddAssembly(typeof(System.Text.Json.JsonSerializer).Assembly);
            AddAssembly(typeof(System.Buffers.ReadOnlySequence<byte>).Assembly);
            AddAssembly(typeof(RhinoExecutionRunner).Assembly);
            AddAssembly(typeof(Almetec.Core.DI.ServiceContainer).Assembly);
            // This explicitly adds the Almetec.Core.dll file that sits next to the runner
            // assembly. It falls back to the app base directory when the location gives no
            // directory.
            AddAssemblyByPath(Path.Combine(
                Path.GetDirectoryName(typeof(RhinoExecutionRunner).Assembly.Location) ?? AppContext.BaseDirectory,
                "Almetec.Core.dll"));
            AddAssembly(typeof(global::Rhino.RhinoApp).Assembly);

            // Adds the facade assemblies from the runtime folder, which compiled code may need to
            // resolve core types.
            var runtimeDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);
            if (!string.IsNullOrEmpty(runtimeDirectory))
            {
                foreach (var runtimeAssembly in new[] { "System.Runtime.dll", "netstandard.dll" })
                {
                    var path = Path.Combine(runtimeDirectory, runtimeAssembly);
                    if (File.Exists(path) && loaded.Add(path))
                    {
                        references.Add(MetadataReference.CreateFromFile(path));
                    }
                }
            }

            // Brings in RhinoCommon's own dependencies. An assembly that fails to load is skipped
            // silently and is left out of the reference set.
            foreach (var assemblyName in typeof(global::Rhino.RhinoApp).Assembly.GetReferencedAssemblies())
            {
                try
                {
                    AddAssembly(Assembly.Load(assemblyName));
                }
                catch
                {
                }
            }

            _cachedReferences = references.ToArray();
            return _cachedReferences;
        }

        private static MetadataReference? CreateFromAssembly(Assembly assembly)
        {
            // Assemblies loaded from byte arrays have an empty Location, so the loaded process
            // modules are searched for a file with the same name instead.
            if (!string.IsNullOrEmpty(assembly.Location))
            {
                return MetadataReference.CreateFromFile(assembly.Location);
            }

            var fileName = assembly.GetName().Name;
            if (fileName == null)
            {
                return null;
            }

            var dllName = fileName + ".dll";
            foreach (System.Diagnostics.ProcessModule module in System.Diagnostics.Process.GetCurrentProcess().Modules)
            {
                if (string.Equals(module.ModuleName, dllName, StringComparison.OrdinalIgnoreCase) && module.FileName != null)
                {
                    return MetadataReference.CreateFromFile(module.FileName);
                }
            }

            // Null means no file was found, and AddAssembly then leaves the assembly out.
            return null;
        }

        private static string FormatCompilationErrors(
            IEnumerable<Diagnostic> diagnostics,
            string[] codeLines,
            int lineOffset)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Compilation Failed:");

            // Only errors are listed; warnings and info diagnostics are dropped.
            foreach (var diagnostic in diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
            {
                var lineSpan = diagnostic.Location.GetLineSpan();
                var adjustedLine = lineSpan.StartLinePosition.Line - lineOffset;
                builder.AppendLine($"  {diagnostic.Id}: {diagnostic.GetMessage()} (line {adjustedLine + 1})");

                // Errors inside the generated header give a negative index. They keep their
                // message but get no echoed source line.
                if (adjustedLine >= 0 && adjustedLine < codeLines.Length)
                {
                    builder.AppendLine($"  >> {codeLines[adjustedLine].Trim()}");
                }
            }

            return builder.ToString();
        }
    }
}
