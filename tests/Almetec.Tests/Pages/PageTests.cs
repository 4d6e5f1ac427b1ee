/*
 * Checks that the web pages and the C# views that drive them agree, by reading both as text.
 * Function names the chat view calls through ExecuteScript must be defined in the chat page, and
 * actions the pages post must parse and have a matching case in the view. The code viewer check
 * makes sure its template placeholders are filled and the code is embedded.
 */
using System.Text.RegularExpressions;
using Almetec.Core.Enums;
using Almetec.Core.Helpers;
using Almetec.Core.Services.Timeline;
using Almetec.Rhino.UI.Chat;

namespace Almetec.Tests.Pages;

public class PageTests
{
    /// <summary>
    /// Walks up from the test output folder until it finds Almetec.sln, then reads the path
    /// relative to that folder.
    /// </summary>
    private static string Source(string relativePath)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Almetec.sln")))
            root = Path.GetDirectoryName(root)!;
        return File.ReadAllText(Path.Combine(root, relativePath));
    }

    /// <summary>
    /// Returns the first capture group of each match, with duplicates removed.
    /// </summary>
    private static IEnumerable<string> Matches(string text, string pattern) =>
        Regex.Matches(text, pattern).Select(m => m.Groups[1].Value).Distinct();

    [Fact]
    public void ChatPage_DefinesWhatTheViewCallsAndPostsWhatItHandles()
    {
        var page = HtmlTemplateHelper.LoadChatTemplateWithTheme();
        Assert.DoesNotContain("/*BODY_CLASS*/", page);

        var view = Source("002_AlmetecRhino/src/UI/Chat/ChatWebView.cs");
        // Collects names called as ExecuteScript("name( or ExecuteScript($"name(; more than 20 are
        // expected, and each must be defined in the page.
        var called = Matches(view, "ExecuteScript\\(\\$?\"(\\w+)\\(").ToList();
        Assert.True(called.Count > 20);
        Assert.All(called, name => Assert.Contains($"function {name}(", page));

        // Both go('x' and go2('x' calls count; each action must parse as a WebViewCallbackAction,
        // ignoring case.
        var hosts = Matches(page, "go2?\\('(\\w+)'").ToList();
        Assert.True(hosts.Count >= 6);
        Assert.All(hosts, host =>
        {
            Assert.True(Enum.TryParse<WebViewCallbackAction>(host, true, out var action), host);
            Assert.Contains($"case WebViewCallbackAction.{action}:", view);
        });
    }

    [Fact]
    public void TimelinePage_DefinesRenderAndPostsEveryHandledAction()
    {
        var page = TimelineWebTemplate.Load(isDark: true);
        Assert.DoesNotContain("/*BODY_CLASS*/", page);
        Assert.Contains("function renderTimeline(", page);

        var view = Source("002_AlmetecRhino/src/UI/Timeline/TimelineWebView.cs");
        // Posted actions come from act('x') and from the second argument of withText; equal counts
        // mean the page posts every handled action.
        var posted = Matches(page, "act\\('(\\w+)'").Concat(Matches(page, "withText\\('\\w+', *'(\\w+)'")).ToHashSet();
        var handled = Matches(view, "case TimelineWebAction\\.(\\w+):").ToHashSet();
        foreach (var action in posted)
        {
            Assert.True(TimelineWebSerializer.TryParseCallback(new Uri($"almetec://timeline?action={action}&commitId=c1"), out var callback), action);
            Assert.Contains(callback!.Action.ToString(), handled);
        }
        Assert.Equal(handled.Count, posted.Count);
    }

    [Fact]
    public void CodeViewer_EmbedsHighlightJsAndTheCode()
    {
        // The sample holds quotes and a closing script tag so the embedding of awkward code is
        // exercised.
        var html = CodeHighlighter.GenerateHtml("var answer = 42; // \"quoted\" </script>");
        Assert.DoesNotContain("{{HIGHLIGHT_JS}}", html);
        Assert.DoesNotContain("{{CSHARP_JS}}", html);
        Assert.Contains("hljs", html);
        Assert.Contains("answer = 42", html);
    }
}
