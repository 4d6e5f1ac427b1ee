/*
 * Wraps an IAlmetecClient for sign-in, sign-out, token refresh and account queries, and reads
 * login state from IAlmetecSettings. LoginAsync and RefreshTokenAsync raise AuthStateChanged only
 * when the client call succeeds, while LogoutAsync always raises it. Profile and usage requests
 * pass straight to the client without raising it.
 */
using System.Threading.Tasks;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services;

public class AuthService : IAuthService
{
    private readonly IAlmetecClient _client;
    private readonly IAlmetecSettings _settings;

    public AuthService(IAlmetecClient client, IAlmetecSettings settings)
    {
        _client = client;
        _settings = settings;
    }

    public bool IsLoggedIn => _settings.IsLoggedIn;

    public string UserEmail => _settings.UserEmail;

    public bool CanRefresh => _settings.CanRefresh;

    public event System.EventHandler? AuthStateChanged;

    /// <summary>
    /// Returns true without a client call when already logged in, and false when no refresh is
    /// possible. Otherwise it tries a refresh, and any exception from that is swallowed and
    /// reported as false.
    /// </summary>
    public async Task<bool> EnsureAuthenticatedAsync()
    {
        if (IsLoggedIn)
            return true;

        if (!CanRefresh)
            return false;

        try
        {
            return await RefreshTokenAsync();
        }
        catch
        {
            return false;
        }
    }

    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        LoginResult result = await _client.LoginAsync(email, password);
        if (result.Success)
            AuthStateChanged?.Invoke(this, System.EventArgs.Empty);
        return result;
    }

    public Task LogoutAsync()
    {
        _client.Logout();
        AuthStateChanged?.Invoke(this, System.EventArgs.Empty);
        return Task.CompletedTask;
    }

    public async Task<bool> RefreshTokenAsync()
    {
        bool success = await _client.RefreshTokenAsync();
        if (success)
            AuthStateChanged?.Invoke(this, System.EventArgs.Empty);
        return success;
    }

    public Task<UserProfile?> GetProfileAsync()
    {
        return _client.GetProfileAsync();
    }

    public Task<UsageResponse?> GetUsageAsync()
    {
        return _client.GetUsageAsync();
    }
}
