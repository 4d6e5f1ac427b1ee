/*
 * Exercises sign-in against the backend's test accounts: a wrong password, a good login with
 * profile and usage, refresh of a token the settings treat as expired, and logout. The second test
 * signs in the unpaid account and expects a turn to report the usage limit through
 * MessageReceived.
 */
using Almetec.Core.DI;
using Almetec.Core.Services;

namespace Almetec.Tests.PlugIn;

public class SignInTests
{
    [Fact]
    public async Task LoginRefusesAWrongPasswordThenLogsIn_RefreshesAnExpiredToken_LogsOut()
    {
        PlugInHost.EnsureLoaded();
        var auth = ServiceContainer.Instance.Resolve<IAuthService>();
        var settings = ServiceContainer.Instance.Resolve<IAlmetecSettings>();
        await auth.LogoutAsync();

        var refused = await auth.LoginAsync(PlugInHost.Email, "wrong");
        Assert.False(refused.Success);
        Assert.Contains("Invalid email or password", refused.ErrorMessage);
        Assert.False(auth.IsLoggedIn);

        Assert.True((await auth.LoginAsync(PlugInHost.Email, PlugInHost.Password)).Success);
        Assert.True(auth.IsLoggedIn);
        Assert.Equal(PlugInHost.Email, (await auth.GetProfileAsync())!.Email);
        // The balance of 1000 is the value PlugInHost.EnsureLoaded posts for this account before
        // the plug-in loads.
        Assert.Equal(1000, (await auth.GetUsageAsync())!.CreditBalance);

        var oldToken = settings.AccessToken;
        // Re-storing the same tokens with these values leaves the settings reporting logged out.
        // EnsureAuthenticatedAsync must then refresh and get a different access token.
        settings.SetTokens(settings.AccessToken, settings.RefreshToken, 0, 3600);
        Assert.False(settings.IsLoggedIn);
        Assert.True(await auth.EnsureAuthenticatedAsync());
        Assert.True(settings.IsLoggedIn);
        Assert.NotEqual(oldToken, settings.AccessToken);

        await auth.LogoutAsync();
        Assert.False(auth.IsLoggedIn);
        // After logout there is no token left to refresh, so EnsureAuthenticatedAsync returns
        // false.
        Assert.False(await auth.EnsureAuthenticatedAsync());
    }

    [Fact]
    public async Task AnUnpaidAccountsTurnEndsWithTheUsageLimitMessage()
    {
        PlugInHost.EnsureLoaded();
        var auth = ServiceContainer.Instance.Resolve<IAuthService>();
        await auth.LogoutAsync();
        Assert.True((await auth.LoginAsync(PlugInHost.UnpaidEmail, PlugInHost.Password)).Success);
        var agent = ServiceContainer.Instance.Resolve<Almetec.Core.Services.Execution.IAgenticService>();
        var messages = new List<string>();
        EventHandler<Almetec.Core.Models.Events.MessageEventArgs> onMessage = (_, e) => messages.Add(e.ErrorCode + ": " + e.Message);
        agent.MessageReceived += onMessage;
        try
        {
            // The turn runs under the unpaid account; its error arrives as a message event whose
            // code and text are joined for the check.
            await AgentTurnTests.RunTurn("hello");
        }
        finally
        {
            agent.MessageReceived -= onMessage;
            // Logging out in finally matters because EnsureLoggedInAsync signs in only when nobody
            // is signed in. Later tests would otherwise run under the unpaid account.
            await auth.LogoutAsync();
        }
        Assert.Contains(messages, m => m.StartsWith("USAGE_LIMIT_EXCEEDED") && m.Contains("No credits left"));
    }
}
