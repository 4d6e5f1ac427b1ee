/*
 * Login settings: base URL, email, and access and refresh tokens with expiry times. SetTokens
 * takes token lifetimes in seconds, while the expiry properties are DateTime values.
 */
using System;

namespace Almetec.Core.Services;

public interface IAlmetecSettings
{
    string ApiBaseUrl { get; set; }
    string AccessToken { get; }
    string RefreshToken { get; }
    DateTime AccessTokenExpiry { get; }
    DateTime RefreshTokenExpiry { get; }
    string UserEmail { get; set; }
    bool IsLoggedIn { get; }
    bool CanRefresh { get; }
    void Save();
    void SetTokens(string accessToken, string refreshToken, int expiresInSeconds, int refreshExpiresInSeconds);
    void ClearTokens();
}
