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
        Assert.Equal(0, (await auth.GetUsageAsync())!.CreditBalance);

        var oldToken = settings.AccessToken;
        settings.SetTokens(settings.AccessToken, settings.RefreshToken, 0, 3600);
        Assert.False(settings.IsLoggedIn);
        Assert.True(await auth.EnsureAuthenticatedAsync());
        Assert.True(settings.IsLoggedIn);
        Assert.NotEqual(oldToken, settings.AccessToken);

        await auth.LogoutAsync();
        Assert.False(auth.IsLoggedIn);
        Assert.False(await auth.EnsureAuthenticatedAsync());
    }
}
