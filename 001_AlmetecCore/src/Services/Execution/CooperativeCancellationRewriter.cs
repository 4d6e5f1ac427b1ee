using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Injects cooperative cancellation checks into generated script instrumentation.
/// </summary>
public sealed class CooperativeCancellationRewriter : CSharpSyntaxRewriter
{
    /// <summary>
    /// The fully qualified global:: form keeps injected calls resolving when script code declares a
    /// type or namespace with a clashing name.
    /// </summary>
    private const string CancellationTypeName = "global::Almetec.Core.Services.Execution.ExecutionCancellation";

    private readonly string _cancellationMessage;
    private readonly StatementSyntax _cancellationCheck;
    /// <summary>
    /// Marks rewritten Sleep calls so statements that already wait on cancellation do not also get
    /// a separate check in front of them.
    /// </summary>
    private readonly SyntaxAnnotation _embeddedCancellation = new("EmbeddedCancellation");

    /// <summary>
    /// Passing false to the base keeps trivia unvisited, so only nodes get rewritten.
    /// </summary>
    private CooperativeCancellationRewriter(string cancellationMessage) : base(false)
    {
        if (string.IsNullOrWhiteSpace(cancellationMessage))
            throw new ArgumentException("Cancellation message is required.", nameof(cancellationMessage));

        _cancellationMessage = cancellationMessage;
        // One check statement is built once and reused at every insertion point; syntax nodes are
        // immutable, so sharing it is allowed.
        _cancellationCheck = CreateCancellationCheck(cancellationMessage);
    }

    /// <summary>
    /// Rewrites the generated syntax tree so long-running operations can be cancelled cooperatively.
    /// </summary>
    /// <param name="tree">The generated syntax tree.</param>
    /// <param name="cancellationMessage">The message used when cancellation is raised.</param>
    public static SyntaxTree Rewrite(SyntaxTree tree, string cancellationMessage)
    {
        ArgumentNullException.ThrowIfNull(tree);

        // The constructor runs before any visiting, so a blank message throws ArgumentException
        // before the tree is touched.
        SyntaxNode root = new CooperativeCancellationRewriter(cancellationMessage).Visit(tree.GetRoot());

        return tree.WithRootAndOptions(root, tree.Options);
    }

    /// <summary>
    /// Adds a cancellation check to generated methods.
    /// </summary>
    /// <param name="node">The method declaration being visited.</param>
    public override SyntaxNode? VisitMethodDeclaration(MethodDeclarationSyntax node)
    {
        // Children are rewritten first, so the nested blocks and loops already carry their checks
        // before the method-entry check is added.
        var rewritten = (MethodDeclarationSyntax)base.VisitMethodDeclaration(node)!;

        // Block-bodied methods get the check as their first statement, and VisitBlock skips adding
        // a second one in front of the first operation.
        if (rewritten.Body is not null)
            return rewritten.WithBody(PrependCancellationCheck(rewritten.Body));

        // Abstract, extern and partial declarations have no body, so they are returned unchanged.
        if (rewritten.ExpressionBody is null)
            return rewritten;

        // Expression-bodied methods are converted to block bodies so the
        // cancellation check can run before the expression.
        return rewritten
            .WithBody(CreateBlockBody(rewritten.ReturnType, rewritten.Modifiers, rewritten.ExpressionBody, rewritten.SemicolonToken))
            .WithExpressionBody(null)
            .WithSemicolonToken(default);
    }

    /// <summary>
    /// Adds a cancellation check to local functions.
    /// </summary>
    /// <param name="node">The local function declaration being visited.</param>
    public override SyntaxNode? VisitLocalFunctionStatement(LocalFunctionStatementSyntax node)
    {
        var rewritten = (LocalFunctionStatementSyntax)base.VisitLocalFunctionStatement(node)!;

        if (rewritten.Body is not null)
            return rewritten.WithBody(PrependCancellationCheck(rewritten.Body));

        if (rewritten.ExpressionBody is null)
            return rewritten;

        // Keep expression-bodied helpers interruptible by converting them to
        // block bodies first.
        return rewritten
            .WithBody(CreateBlockBody(rewritten.ReturnType, rewritten.Modifiers, rewritten.ExpressionBody, rewritten.SemicolonToken))
            .WithExpressionBody(null)
            .WithSemicolonToken(default);
    }

    /// <summary>
    /// Avoids rewriting finally blocks that must execute after cancellation.
    /// </summary>
    /// <param name="node">The finally clause being visited.</param>
    public override SyntaxNode? VisitFinallyClause(FinallyClauseSyntax node) => node;

    /// <summary>
    /// Adds embedded cancellation checks to <c>Thread.Sleep</c> calls.
    /// </summary>
    /// <param name="node">The invocation expression being visited.</param>
    public override SyntaxNode? VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        var rewritten = (InvocationExpressionSyntax)base.VisitInvocationExpression(node)!;

        // The match runs on the original node, because the rewritten one may already have a
        // different expression.
        if (!IsThreadSleep(node))
            return rewritten;

        // The message is appended after the caller's arguments, so Thread.Sleep(100) becomes
        // ExecutionCancellation.Sleep(100, "msg"), matching both Sleep overloads.
        var arguments = rewritten.ArgumentList.Arguments.Add(SyntaxFactory.Argument(CreateStringLiteral(_cancellationMessage)));
        // Copying the trivia from the old expression keeps the surrounding formatting and comments
        // in place.
        var fullName = SyntaxFactory.ParseExpression($"{CancellationTypeName}.Sleep").WithTriviaFrom(rewritten.Expression);

        return rewritten
            .WithExpression(fullName)
            .WithArgumentList(rewritten.ArgumentList.WithArguments(arguments))
            .WithAdditionalAnnotations(_embeddedCancellation);
    }

    /// <summary>
    /// Rewrites generated blocks and adds cancellation checks to eligible statements.
    /// </summary>
    /// <param name="node">The block being visited.</param>
    public override SyntaxNode? VisitBlock(BlockSyntax node)
    {
        var rewritten = (BlockSyntax)base.VisitBlock(node)!;
        // The parent is read from the original node, because the rewritten block is detached from
        // its parent.
        var includeCancellationAtEntry = HasCancellationAtBlockEntry(node.Parent);

        // Parents that already put a check at entry (method, local function, loop body) let the
        // first operation in the block go without one.
        return rewritten.WithStatements(AddSequenceChecks(rewritten.Statements, includeCancellationAtEntry));
    }

    /// <summary>
    /// Rewrites switch section bodies with cancellation checks.
    /// </summary>
    /// <param name="node">The switch section being visited.</param>
    public override SyntaxNode? VisitSwitchSection(SwitchSectionSyntax node)
    {
        var rewritten = (SwitchSectionSyntax)base.VisitSwitchSection(node)!;

        // Switch sections get no entry check, so the first operation in a section is always
        // preceded by one.
        return rewritten.WithStatements(AddSequenceChecks(rewritten.Statements, cancellationAtEntry: false));
    }

    /// <summary>
    /// Ensures every iteration of a for loop checks cancellation.
    /// </summary>
    /// <param name="node">The for statement being visited.</param>
    public override SyntaxNode? VisitForStatement(ForStatementSyntax node)
    {
        var rewritten = (ForStatementSyntax)base.VisitForStatement(node)!;

        // A body that is a single statement gets wrapped in a new block so the check runs on every
        // iteration.
        return rewritten.WithStatement(PrependCancellationCheck(rewritten.Statement));
    }

    /// <summary>
    /// Ensures every iteration of a foreach loop checks cancellation.
    /// </summary>
    /// <param name="node">The foreach statement being visited.</param>
    public override SyntaxNode? VisitForEachStatement(ForEachStatementSyntax node)
    {
        var rewritten = (ForEachStatementSyntax)base.VisitForEachStatement(node)!;

        return rewritten.WithStatement(PrependCancellationCheck(rewritten.Statement));
    }

    /// <summary>
    /// Ensures deconstructing foreach loops check cancellation on each iteration.
    /// </summary>
    /// <param name="node">The foreach variable statement being visited.</param>
    public override SyntaxNode? VisitForEachVariableStatement(ForEachVariableStatementSyntax node)
    {
        var rewritten = (ForEachVariableStatementSyntax)base.VisitForEachVariableStatement(node)!;

        return rewritten.WithStatement(PrependCancellationCheck(rewritten.Statement));
    }

    /// <summary>
    /// Ensures every iteration of a while loop checks cancellation.
    /// </summary>
    /// <param name="node">The while statement being visited.</param>
    public override SyntaxNode? VisitWhileStatement(WhileStatementSyntax node)
    {
        var rewritten = (WhileStatementSyntax)base.VisitWhileStatement(node)!;

        return rewritten.WithStatement(PrependCancellationCheck(rewritten.Statement));
    }

    /// <summary>
    /// Ensures every iteration of a do loop checks cancellation.
    /// </summary>
    /// <param name="node">The do statement being visited.</param>
    public override SyntaxNode? VisitDoStatement(DoStatementSyntax node)
    {
        var rewritten = (DoStatementSyntax)base.VisitDoStatement(node)!;

        return rewritten.WithStatement(PrependCancellationCheck(rewritten.Statement));
    }

    private BlockSyntax CreateBlockBody(TypeSyntax returnType, SyntaxTokenList modifiers, ArrowExpressionClauseSyntax expressionBody, SyntaxToken semicolonToken)
    {
        // void methods, and async methods returning a plain Task or ValueTask, cannot use return
        // with a value, so the expression becomes a plain statement.
        StatementSyntax body = expressionBody.Expression is ThrowExpressionSyntax throwExpression
            ? SyntaxFactory.ThrowStatement(throwExpression.Expression)
            : ReturnsNoValue(returnType, modifiers)
            ? SyntaxFactory.ExpressionStatement(expressionBody.Expression)
            : SyntaxFactory.ReturnStatement(expressionBody.Expression);

        return SyntaxFactory.Block(_cancellationCheck, body)
            .WithTrailingTrivia(semicolonToken.TrailingTrivia);
    }

    private SyntaxList<StatementSyntax> AddSequenceChecks(SyntaxList<StatementSyntax> statements, bool cancellationAtEntry)
    {
        // Capacity is set for the worst case where every statement gets a check, which doubles the
        // count.
        var rewritten = new List<StatementSyntax>(statements.Count * 2);
        var needsCheck = false;

        foreach (var statement in statements)
        {
            var containsOperation = ContainsPotentiallyLongOperation(statement);

            // When the parent already checked at entry, the first operation is skipped; later
            // operations each get a check once any earlier statement has done work.
            if (containsOperation && !ContainsEmbeddedCancellation(statement) && (!cancellationAtEntry || needsCheck))
                rewritten.Add(_cancellationCheck);

            rewritten.Add(statement);
            // needsCheck stays true once any operation has been seen; it is never reset within
            // this statement list.
            needsCheck |= containsOperation;
        }

        return SyntaxFactory.List(rewritten);
    }

    private StatementSyntax PrependCancellationCheck(StatementSyntax statement)
    {
        if (statement is BlockSyntax block)
            return PrependCancellationCheck(block);

        return SyntaxFactory.Block(_cancellationCheck, statement);
    }

    private BlockSyntax PrependCancellationCheck(BlockSyntax block) => block.WithStatements(block.Statements.Insert(0, _cancellationCheck));

    private static StatementSyntax CreateCancellationCheck(string cancellationMessage) => SyntaxFactory.ExpressionStatement(
        SyntaxFactory.InvocationExpression(SyntaxFactory.ParseExpression($"{CancellationTypeName}.ThrowIfCancellationRequested"),
            SyntaxFactory.ArgumentList(SyntaxFactory.SingletonSeparatedList(SyntaxFactory.Argument(CreateStringLiteral(cancellationMessage))))));

    private bool ContainsEmbeddedCancellation(StatementSyntax statement) => statement.GetAnnotatedNodes(_embeddedCancellation).Any();

    private static bool ContainsPotentiallyLongOperation(StatementSyntax statement)
    {
        if (statement is LocalFunctionStatementSyntax)
            return false;

        // Keep cancellation checks between operations without adding them after
        // arithmetic/property assignments that make up most generated geometry.
        return statement.DescendantNodes().Any(node => node is InvocationExpressionSyntax or BaseObjectCreationExpressionSyntax &&
            IsSynchronousPartOfStatement(node, statement));
    }

    /// <summary>
    /// This is true only if no lambda, local function or finally clause lies between the operation
    /// and the statement; code inside those runs at another time or must not be interrupted.
    /// </summary>
    private static bool IsSynchronousPartOfStatement(SyntaxNode operation, StatementSyntax statement)
    {
        foreach (var ancestor in operation.Ancestors())
        {
            if (ReferenceEquals(ancestor, statement))
                return true;

            // A nested local function is checked separately when its own body is visited.
            if (ancestor is AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax or FinallyClauseSyntax)
                return false;
        }

        return false;
    }

    private static bool HasCancellationAtBlockEntry(SyntaxNode? parent) => parent is MethodDeclarationSyntax or LocalFunctionStatementSyntax or
        ForStatementSyntax or ForEachStatementSyntax or ForEachVariableStatementSyntax or WhileStatementSyntax or DoStatementSyntax;

    /// <summary>
    /// The match is by syntax only, so Thread.Sleep and any X.Thread.Sleep form qualify; an alias
    /// or a using static import does not.
    /// </summary>
    private static bool IsThreadSleep(InvocationExpressionSyntax invocation) => invocation.Expression is MemberAccessExpressionSyntax
    {
        Name.Identifier.ValueText: "Sleep",
        Expression: IdentifierNameSyntax { Identifier.ValueText: "Thread" } or
            MemberAccessExpressionSyntax { Name.Identifier.ValueText: "Thread" }
    };

    private static bool ReturnsNoValue(TypeSyntax returnType, SyntaxTokenList modifiers)
    {
        if (returnType is PredefinedTypeSyntax { Keyword.RawKind: (int)SyntaxKind.VoidKeyword })
            return true;

        return modifiers.Any(SyntaxKind.AsyncKeyword) && IsNonGenericTaskLike(returnType);
    }

    private static bool IsNonGenericTaskLike(TypeSyntax returnType)
    {
        // Only the last name segment counts, so Task<T> (a GenericNameSyntax) is left out and
        // keeps its return.
        var typeName = returnType switch
        {
            IdentifierNameSyntax identifier => identifier,
            QualifiedNameSyntax { Right: IdentifierNameSyntax qualifiedName } => qualifiedName,
            AliasQualifiedNameSyntax { Name: IdentifierNameSyntax aliasedName } => aliasedName,
            _ => null,
        };

        return typeName?.Identifier.ValueText is "Task" or "ValueTask";
    }

    private static LiteralExpressionSyntax CreateStringLiteral(string value) => SyntaxFactory.LiteralExpression(SyntaxKind.StringLiteralExpression, SyntaxFactory.Literal(value));
}
