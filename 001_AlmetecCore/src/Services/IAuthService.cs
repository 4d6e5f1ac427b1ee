using System.Threading.Tasks;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services;

/// <summary>
/// Authentication facade: login, logout, token refresh.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Exposes login state and the user's email.
    /// </summary>
    bool IsLoggedIn { get; }
    string UserEmail { get; }
    bool CanRefresh { get; }
    /// <summary>
    /// Returns a bool for success instead of throwing.
    /// </summary>
    Task<bool> EnsureAuthenticatedAsync();
    Task<LoginResult> LoginAsync(string email, string password);
    Task LogoutAsync();
    /// <summary>
    /// Attempt to refresh the access token.
    /// Returns false if refresh fails.
    /// </summary>
    Task<bool> RefreshTokenAsync();
    /// <summary>
    /// Null when no profile is available.
    /// </summary>
    Task<UserProfile?> GetProfileAsync();
    Task<UsageResponse?> GetUsageAsync();
    /// <summary>
    /// Indicates the login state has changed (logged in to logged out, or vice versa).
    /// </summary>
    event System.EventHandler? AuthStateChanged;
}
