/*
 * Decides whether a C# script may run by checking the namespaces it uses and its parsed syntax
 * against fixed deny tables and a caller-supplied allow list, returning the first block found.
 * Validate checks the caller's usings, then the usings parsed from the code text, testing each
 * against the blocked set before the allowed set. Only when all of them pass does it parse the
 * code into a Roslyn syntax tree and run three scans in order: CAD modal API calls, qualified
 * names and member-access chains, then reflection calls with string literals. One alias map, built
 * from `using X = Y;` directives, is shared by the first two scans so that aliased names are
 * resolved back to full names. Code that is empty or throws while parsing passes the tree scans.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Almetec.Core.Services.Security;

/// <summary>
/// Validates script code for blocked namespaces BEFORE execution.
/// Scans both using statements AND code body for blocked namespace patterns.
/// </summary>
public class CodeSecurityValidator
{
    /// <summary>
    /// Per-instance allow list, matched case-insensitively. A using passes if it equals an entry or
    /// starts with the entry plus a dot, and only after it has cleared the blocked set.
    /// </summary>
    private readonly HashSet<string> _allowedNamespaces;
    private readonly Action<string>? _debugLogger;

    /// <summary>
    /// Matched as an exact name or a dotted prefix, ignoring case. "System.Net" therefore already
    /// covers every System.Net.* entry below, and also names such as "System.Net.Http.Headers".
    /// </summary>
    private static readonly HashSet<string> BlockedNamespaces = new(StringComparer.OrdinalIgnoreCase)
    {
        "System.Net",
        "System.Net.Http",
        "System.Net.Sockets",
        "System.Diagnostics",
        "System.Reflection.Emit",
        "System.Runtime.InteropServices",
        "Microsoft.Win32",
        "System.Net.WebSockets",
        "System.Security.Cryptography",
        "System.IO.Pipes",
        "System.Management",
        "System.ServiceProcess"
    };

    /// <summary>
    /// Compared ordinally, so case matters, and only against the final invoked name whatever the
    /// receiver. Any method called Load or GetType whose first argument is a string literal is
    /// examined.
    /// </summary>
    private static readonly HashSet<string> ReflectionLoadMethods = new(StringComparer.Ordinal)
    {
        "GetType",
        "Load",
        "LoadFrom",
        "LoadFile",
        "LoadWithPartialName"
    };

    /// <summary>
    /// Each entry matches a resolved invocation chain that equals it or ends with a dot plus it,
    /// ignoring case. For example, "this.doc.Import" matches "doc.Import", but
    /// "app.ActiveDoc.Import" does not, because no dot comes before "Doc". The first matching entry
    /// in table order supplies the reason and the kind.
    /// </summary>
    private static readonly BlockedCadApiPattern[] BlockedCadModalApis =
    {
        new("RhinoApp.RunScript",
            "Known native modal API not allowed: RhinoApp.RunScript can start blocking UI commands. Use supported Almetec tools instead.",
            BlockedCadApiKind.AlwaysBlock),
        new("RhinoDoc.ActiveDoc.Import",
            "Known native modal API not allowed: Rhino document import can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.AlwaysBlock),
        new("RhinoDoc.Import",
            "Known native modal API not allowed: Rhino document import can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.AlwaysBlock),
        new("doc.Import",
            "Known native modal API not allowed: CAD document import can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.BlockUnlessImportOptionsArgument),
        new("document.Import",
            "Known native modal API not allowed: CAD document import can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.BlockUnlessImportOptionsArgument),
        new("Document.Import",
            "Known native modal API not allowed: Revit Document.Import can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.BlockUnlessImportOptionsArgument),
        new("doc.Link",
            "Known native modal API not allowed: Revit document link can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.AlwaysBlock),
        new("document.Link",
            "Known native modal API not allowed: Revit document link can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.AlwaysBlock),
        new("Document.Link",
            "Known native modal API not allowed: Revit Document.Link can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.AlwaysBlock),
        new("ImportInstance.Create",
            "Known native modal API not allowed: Revit ImportInstance.Create can show blocking native import dialogs. Use load_model instead.",
            BlockedCadApiKind.AlwaysBlock)
    };

    private sealed class BlockedCadApiPattern
    {
        public BlockedCadApiPattern(
            string invocationSuffix,
            string reason,
            BlockedCadApiKind kind = BlockedCadApiKind.AlwaysBlock)
        {
            InvocationSuffix = invocationSuffix;
            Reason = reason;
            Kind = kind;
        }

        public string InvocationSuffix { get; }
        public string Reason { get; }
        public BlockedCadApiKind Kind { get; }
    }

    private enum BlockedCadApiKind
    {
        AlwaysBlock,
        /// <summary>
        /// The call is blocked only when no argument after position 0 looks like an import-options
        /// value.
        /// </summary>
        BlockUnlessImportOptionsArgument
    }

    public CodeSecurityValidator(
        IEnumerable<string> allowedNamespaces,
        Action<string>? debugLogger = null)
    {
        // Copies the allow list once into a case-insensitive set, so later changes to the caller's
        // sequence have no effect. A null sequence makes the HashSet constructor throw.
        _allowedNamespaces = new HashSet<string>(allowedNamespaces, StringComparer.OrdinalIgnoreCase);
        _debugLogger = debugLogger;
    }

    /// <summary>
    /// Validates usings AND scans code body for blocked namespace patterns.
    /// </summary>
    public ValidationResult Validate(IEnumerable<string> usings, string code)
    {
        // The caller's usings are checked first, and a blocked or unlisted one returns
        // immediately.
        var usingCheck = ValidateNamespaces(usings);
        if (!usingCheck.IsAllowed)
            return usingCheck;

        // Adds the target names of all using directives found in the code, including alias, static
        // and namespace-nested ones, so the code can't import namespaces the caller never listed.
        var inlineUsings = ExtractUsings(code);
        if (inlineUsings.Count > 0)
        {
            var inlineCheck = ValidateNamespaces(inlineUsings);
            if (!inlineCheck.IsAllowed)
                return inlineCheck;
        }

        // The tree scans run only after every using has passed.
        return ValidateCodeTree(code);
    }

    public ValidationResult Validate(string code)
    {
        // The usings are taken from the code itself, so the inline check in the overload below
        // re-checks the same list.
        var usings = ExtractUsings(code);
        return Validate(usings, code);
    }

    private ValidationResult ValidateCadModalApis(string code)
    {
        var root = ParseRoot(code);
        if (root is null)
            return ValidationResult.Allowed();

        var aliases = CollectAliases(root);
        return ScanBlockedCadModalApis(root, aliases);
    }

    /// <summary>
    /// Parses the code once and runs all AST scans against the same syntax tree.
    /// </summary>
    private ValidationResult ValidateCodeTree(string code)
    {
        // Parses once and shares the root and alias map across all three scans. A null root, from
        // empty code or a parse exception, counts as allowed.
        var root = ParseRoot(code);
        if (root is null)
            return ValidationResult.Allowed();

        var aliases = CollectAliases(root);

        // The CAD scan runs first, so its specific reason wins over the generic namespace message
        // when both would fire.
        var cadRes = ScanBlockedCadModalApis(root, aliases);
        if (!cadRes.IsAllowed)
            return cadRes;

        var fqnRes = ScanQualifiedNames(root, aliases);
        if (!fqnRes.IsAllowed)
            return fqnRes;

        return ScanReflectionStrings(root);
    }

    private static SyntaxNode? ParseRoot(string code)
    {
        if (string.IsNullOrEmpty(code))
            return null;
        try
        {
            // Roslyn reports syntax errors as diagnostics rather than exceptions, so malformed
            // code still produces a tree to scan.
            var tree = CSharpSyntaxTree.ParseText(code);
            return tree.GetRoot();
        }
        catch { return null; }
    }

    private static Dictionary<string, string> CollectAliases(SyntaxNode root)
    {
        // Maps an alias name to its target's text, e.g. `using N = System.Net;` gives "N" to
        // "System.Net". The keys are ordinal to match C#'s case-sensitive identifiers, and a later
        // duplicate alias overwrites an earlier one.
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var u in root.DescendantNodes().OfType<UsingDirectiveSyntax>())
        {
            if (u.Alias is not null && u.Name is not null)
                aliases[u.Alias.Name.Identifier.Text] = u.Name.ToString();
        }
        return aliases;
    }

    // ── Scan 1: blocked CAD modal API invocations ─────────────────────────

    private ValidationResult ScanBlockedCadModalApis(
        SyntaxNode root,
        IReadOnlyDictionary<string, string> aliases)
    {
        var staticImports = CollectStaticImports(root, aliases);

        // Visits every invocation in the tree, nested ones included, and returns on the first
        // chain that is both matched and not exempted.
        foreach (var invocation in root.DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            foreach (var chain in ExtractInvocationChains(invocation, aliases, staticImports))
            {
                var match = MatchBlockedCadModalApi(chain);
                if (match is null)
                    continue;

                // A matching pattern can still be exempted when the call passes an import-options
                // argument. The loop then moves on to the next candidate chain.
                if (!ShouldBlockCadModalApi(match, invocation))
                    continue;

                LogDebug($"[Security] Blocked native modal API: {chain}");
                return ValidationResult.Blocked(match.Reason);
            }
        }
        return ValidationResult.Allowed();
    }

    private static List<string> CollectStaticImports(
        SyntaxNode root,
        IReadOnlyDictionary<string, string> aliases)
    {
        var list = new List<string>();
        foreach (var u in root.DescendantNodes().OfType<UsingDirectiveSyntax>())
        {
            if (!u.StaticKeyword.IsKind(SyntaxKind.StaticKeyword) || u.Name is null)
                continue;
            // Static import targets are alias-resolved so they can be prefixed onto bare method
            // calls later.
            list.Add(ResolveAlias(u.Name.ToString(), aliases));
        }
        return list;
    }

    private static List<string> ExtractInvocationChains(
        InvocationExpressionSyntax invocation,
        IReadOnlyDictionary<string, string> aliases,
        IReadOnlyList<string> staticImports)
    {
        var chains = new List<string>();
        // The chain as written, with its first segment alias-resolved, is the first candidate.
        var baseChain = ExtractInvocationChain(invocation);
        if (baseChain is not null)
            chains.Add(ResolveAlias(baseChain, aliases));

        // A bare call may come from a `using static` import, so one candidate is added per import.
        // With `using static Foo.Bar;`, `Baz()` yields "Baz" and "Foo.Bar.Baz".
        if (invocation.Expression is IdentifierNameSyntax id)
        {
            foreach (var staticType in staticImports)
                chains.Add($"{staticType}.{id.Identifier.Text}");
        }

        return chains;
    }

    private static string? ExtractInvocationChain(InvocationExpressionSyntax invocation)
    {
        return invocation.Expression switch
        {
            MemberAccessExpressionSyntax mae => ExtractChainFromMemberAccess(mae),
            MemberBindingExpressionSyntax mb when invocation.Parent is ConditionalAccessExpressionSyntax cond =>
                AppendMemberName(ExtractChainFromExpression(cond.Expression), mb.Name.Identifier.Text),
            IdentifierNameSyntax id => id.Identifier.Text,
            _ => null
        };
    }

    /// <summary>
    /// A null prefix means the receiver couldn't be turned into a chain, and the whole chain is
    /// then dropped.
    /// </summary>
    private static string? AppendMemberName(string? prefix, string memberName) =>
        prefix is null ? null : $"{prefix}.{memberName}";

    private static BlockedCadApiPattern? MatchBlockedCadModalApi(string chain)
    {
        foreach (var blocked in BlockedCadModalApis)
        {
            if (chain.Equals(blocked.InvocationSuffix, StringComparison.OrdinalIgnoreCase)
                || chain.EndsWith("." + blocked.InvocationSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return blocked;
            }
        }
        return null;
    }

    private static bool ShouldBlockCadModalApi(
        BlockedCadApiPattern pattern,
        InvocationExpressionSyntax invocation)
    {
        return pattern.Kind switch
        {
            BlockedCadApiKind.AlwaysBlock => true,
            BlockedCadApiKind.BlockUnlessImportOptionsArgument => !HasImportOptionsArgument(invocation),
            _ => true
        };
    }

    private static bool HasImportOptionsArgument(InvocationExpressionSyntax invocation)
    {
        // Instance imports require a non-null options argument.
        // Extension-method imports also accept the receiver as argument 0.
        var args = invocation.ArgumentList.Arguments;
        // Starts at index 1, so the first argument never counts. `doc.Import(path, importOptions)`
        // is exempt because "importOptions" ends with "Options", while `doc.Import(path, opts)` is
        // blocked.
        for (var i = 1; i < args.Count; i++)
        {
            if (ExpressionIndicatesImportOptions(args[i].Expression))
                return true;
        }
        return false;
    }

    private static bool ExpressionIndicatesImportOptions(ExpressionSyntax expression)
    {
        // Judges by name only. It checks identifier text, the type text of `new`, casts and
        // `default`, or the final member name. Parentheses and the `!` operator are unwrapped
        // first.
        switch (expression)
        {
            case IdentifierNameSyntax id:
                return IsImportOptionsName(id.Identifier.Text);
            case ObjectCreationExpressionSyntax creation when creation.Type is not null:
                return IsImportOptionsName(creation.Type.ToString());
            case CastExpressionSyntax cast:
                return IsImportOptionsName(cast.Type.ToString());
            case DefaultExpressionSyntax def:
                return IsImportOptionsName(def.Type.ToString());
            case MemberAccessExpressionSyntax member:
                return IsImportOptionsName(member.Name.Identifier.Text);
            case ParenthesizedExpressionSyntax paren:
                return ExpressionIndicatesImportOptions(paren.Expression);
            case PostfixUnaryExpressionSyntax postfix when postfix.IsKind(SyntaxKind.SuppressNullableWarningExpression):
                return ExpressionIndicatesImportOptions(postfix.Operand);
            default:
                // Any other expression is judged by its full text. "MakeImportOptions()" passes
                // through the contains test, but "GetOptions()" fails because the parentheses stop
                // it from ending with "Options", and `null` also fails.
                return IsImportOptionsName(expression.ToString());
        }
    }

    /// <summary>
    /// Three tests ignoring case: the exact name "options", any name ending in "Options", or any
    /// name containing "ImportOptions".
    /// </summary>
    private static bool IsImportOptionsName(string name) =>
        name.Equals("options", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("Options", StringComparison.OrdinalIgnoreCase)
        || name.IndexOf("ImportOptions", StringComparison.OrdinalIgnoreCase) >= 0;

    // ── Scan 2: qualified-name / member-access chains (covers aliased usings) ─

    private ValidationResult ScanQualifiedNames(SyntaxNode root, IReadOnlyDictionary<string, string> aliases)
    {
        foreach (var node in root.DescendantNodes())
        {
            string? chain = null;

            // Only the outermost node of each name or member-access chain is taken, so a chain is
            // checked once at full length, and prefix matching covers its shorter heads.
            if (node is QualifiedNameSyntax qn && node.Parent is not QualifiedNameSyntax)
                chain = ExtractChainFromQualifiedName(qn);
            else if (node is MemberAccessExpressionSyntax mae && node.Parent is not MemberAccessExpressionSyntax)
                chain = ExtractChainFromMemberAccess(mae);

            if (chain is null)
                continue;

            // `using N = System.Net;` followed by `N.Dns.GetHostName()` gives "N.Dns.GetHostName",
            // which resolves to "System.Net.Dns.GetHostName" and is blocked by the "System.Net."
            // prefix.
            var resolved = ResolveAlias(chain, aliases);
            if (IsBlockedFqn(resolved))
            {
                LogDebug($"[Security] Blocked FQN in code body: {resolved}");
                return ValidationResult.Blocked($"Namespace not allowed: {resolved}");
            }
        }
        return ValidationResult.Allowed();
    }

    private static string? ExtractChainFromQualifiedName(QualifiedNameSyntax qn) => ExtractChainFromName(qn);

    private static string? ExtractChainFromName(NameSyntax name)
    {
        var parts = new Stack<string>();
        var current = name;
        // Walks leftward, pushing each right-hand identifier. Enumerating the Stack pops them back
        // in left-to-right order.
        while (current is QualifiedNameSyntax qns)
        {
            parts.Push(qns.Right.Identifier.Text);
            current = qns.Left;
        }
        switch (current)
        {
            // For `global::System.Net` only "System" is kept, so the alias qualifier never hides a
            // blocked namespace.
            case AliasQualifiedNameSyntax alias:
                parts.Push(alias.Name.Identifier.Text);
                return string.Join(".", parts);
            // A generic name contributes only its identifier, and its type arguments are dropped.
            case SimpleNameSyntax simple:
                parts.Push(simple.Identifier.Text);
                return string.Join(".", parts);
            default:
                return null;
        }
    }

    private static string? ExtractChainFromMemberAccess(MemberAccessExpressionSyntax mae)
    {
        var parts = new Stack<string>();
        ExpressionSyntax current = mae;
        while (current is MemberAccessExpressionSyntax outer)
        {
            parts.Push(outer.Name.Identifier.Text);
            current = outer.Expression;
        }
        // The head must reduce to a name. A call result such as `Get().Foo` gives null, and the
        // whole chain is then skipped.
        var head = ExtractChainFromExpression(current);
        if (head is null) return null;
        parts.Push(head);
        return string.Join(".", parts);
    }

    private static string? ExtractChainFromExpression(ExpressionSyntax expression) => expression switch
    {
        IdentifierNameSyntax id => id.Identifier.Text,
        NameSyntax name => ExtractChainFromName(name),
        MemberAccessExpressionSyntax mae => ExtractChainFromMemberAccess(mae),
        ParenthesizedExpressionSyntax paren => ExtractChainFromExpression(paren.Expression),
        PostfixUnaryExpressionSyntax postfix when postfix.IsKind(SyntaxKind.SuppressNullableWarningExpression) =>
            ExtractChainFromExpression(postfix.Operand),
        _ => null
    };

    private static string ResolveAlias(string chain, IReadOnlyDictionary<string, string> aliases)
    {
        // Only the first segment is looked up, e.g. "N.Dns" with N to System.Net gives
        // "System.Net.Dns". An alias in a later segment is left as it is.
        var firstDot = chain.IndexOf('.');
        var firstSegment = firstDot < 0 ? chain : chain[..firstDot];
        if (aliases.TryGetValue(firstSegment, out var resolved))
            return firstDot >= 0 ? resolved + chain[firstDot..] : resolved;
        return chain;
    }

    private static bool IsBlockedFqn(string chain)
    {
        // A chain with no dot is never treated as a namespace, so a bare identifier can't match.
        // The trailing dot in the prefix test keeps "System.NetworkX" from matching "System.Net".
        if (chain.IndexOf('.') < 0)
            return false;
        return BlockedNamespaces.Any(blocked =>
            chain.Equals(blocked, StringComparison.OrdinalIgnoreCase)
            || chain.StartsWith(blocked + ".", StringComparison.OrdinalIgnoreCase));
    }

    // ── Scan 3: System.Type.GetType / Assembly.Load with constant string blocked namespace ─

    private ValidationResult ScanReflectionStrings(SyntaxNode root)
    {
        foreach (var inv in root.DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            var name = GetInvokedMethodName(inv);
            if (name is null || !ReflectionLoadMethods.Contains(name))
                continue;
            // Calls with no arguments are skipped before the first argument is read.
            if (inv.ArgumentList.Arguments.Count == 0)
                continue;
            // Only a plain string literal in the first position is examined. Any other expression
            // is skipped.
            if (inv.ArgumentList.Arguments[0].Expression is not LiteralExpressionSyntax lit
                || !lit.IsKind(SyntaxKind.StringLiteralExpression))
            {
                continue;
            }

            // ValueText is the unescaped content, so verbatim and regular literals compare the
            // same.
            var value = lit.Token.ValueText;
            if (string.IsNullOrEmpty(value)) continue;

            // Type.GetType("System.Net.Http.HttpClient, System.Net.Http") – strip assembly qualifier.
            var typePart = value.Split(',')[0].Trim();
            if (string.IsNullOrEmpty(typePart)) continue;

            // "System.Net.Http.HttpClient, System.Net.Http" is trimmed to
            // "System.Net.Http.HttpClient" and is blocked under "System.Net".
            if (IsBlockedFqn(typePart))
            {
                LogDebug($"[Security] Blocked reflection string: {typePart}");
                return ValidationResult.Blocked($"Namespace not allowed via reflection: {typePart}");
            }
        }
        return ValidationResult.Allowed();
    }

    /// <summary>
    /// Takes only the final name, whether it is reached through `.`, `?.` or a bare call.
    /// </summary>
    private static string? GetInvokedMethodName(InvocationExpressionSyntax invocation) => invocation.Expression switch
    {
        MemberAccessExpressionSyntax mae => mae.Name.Identifier.Text,
        MemberBindingExpressionSyntax mb => mb.Name.Identifier.Text,
        IdentifierNameSyntax id => id.Identifier.Text,
        _ => null
    };

    // ── using extraction ────────────────────────────────────────────────────

    private static List<string> ExtractUsings(string code)
    {
        // Collects the target name of every using directive. Code that is empty or throws while
        // parsing yields an empty list, so nothing extra is checked.
        var usings = new List<string>();
        if (string.IsNullOrEmpty(code))
            return usings;

        try
        {
            var tree = CSharpSyntaxTree.ParseText(code);
            var root = tree.GetRoot();
            foreach (var u in root.DescendantNodes().OfType<UsingDirectiveSyntax>())
            {
                var name = u.Name?.ToString();
                if (!string.IsNullOrEmpty(name))
                    usings.Add(name);
            }
        }
        catch
        {
        }
        return usings;
    }

    private ValidationResult ValidateNamespaces(IEnumerable<string>? usings)
    {
        if (usings is null) return ValidationResult.Allowed();
        foreach (var u in usings)
        {
            if (string.IsNullOrWhiteSpace(u)) continue;
            // The blocked test comes before the allow test, so allowing a parent such as "System"
            // can't admit "System.Net.Http".
            if (IsBlockedNamespace(u))
            {
                LogDebug($"[Security] Blocked namespace: {u}");
                return ValidationResult.Blocked($"Namespace not allowed: {u}");
            }
            // Every nonblank using must also appear on the allow list, so a using that is neither
            // blocked nor listed is still rejected.
            if (!IsAllowedNamespace(u))
            {
                LogDebug($"[Security] Unknown namespace: {u}");
                return ValidationResult.Blocked($"Namespace not allowed: {u}");
            }
        }
        return ValidationResult.Allowed();
    }

    private static bool IsBlockedNamespace(string ns) =>
        BlockedNamespaces.Any(blocked =>
            ns.Equals(blocked, StringComparison.OrdinalIgnoreCase)
            || ns.StartsWith(blocked + ".", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Allowing "System" admits "System.Text" but not "SystemX".
    /// </summary>
    private bool IsAllowedNamespace(string ns) =>
        _allowedNamespaces.Any(allowed =>
            ns.Equals(allowed, StringComparison.OrdinalIgnoreCase)
            || ns.StartsWith(allowed + ".", StringComparison.OrdinalIgnoreCase));

    private void LogDebug(string message)
    {
    }
}
