/*
 * Keeps the plugin's persisted settings and login tokens as indented JSON in an Almetec folder
 * under the user's application data. Load reads that file, or starts from defaults when it is
 * missing or unreadable, then migrates older token encryption on non-Windows systems, and finally
 * sets the API address from the environment. Save writes every public, non-ignored property back.
 * Tokens are held in encrypted form, through DPAPI on Windows and a key-file protector elsewhere,
 * and the login checks decrypt them on every read.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Almetec.Core.Services;

namespace Almetec.Rhino.Services;

/// <summary>
/// Rhino-specific settings implementation using JSON file storage
/// </summary>
public class RhinoSettings : IAlmetecSettings
{
    private const string ProductionApiUrl = "https://api.service.example";
    private const string LocalApiUrl = "http://localhost:8000";

    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Almetec");

    private static readonly string SettingsFilePath = Path.Combine(SettingsDirectory, "settings.json");
    private static readonly string MachineKeyFilePath = Path.Combine(SettingsDirectory, "token.key");
    /// <summary>
    /// A single static protector, tied to the key file beside the settings file, serves Encrypt,
    /// Decrypt and the migration in Load.
    /// </summary>
    private static readonly PosixTokenProtector TokenProtector = new(MachineKeyFilePath);

    /// <summary>
    /// Serialized on Save, but Load always overwrites it, so any stored value has no effect.
    /// </summary>
    public string ApiBaseUrl { get; set; } = ProductionApiUrl;
    public string EncryptedAccessToken { get; set; } = "";
    public string EncryptedRefreshToken { get; set; } = "";
    /// <summary>
    /// DateTime.MinValue always compares as expired, so fresh or cleared settings are logged out.
    /// </summary>
    public DateTime AccessTokenExpiry { get; set; } = DateTime.MinValue;
    public DateTime RefreshTokenExpiry { get; set; } = DateTime.MinValue;
    public string? UserEmail { get; set; }
    /// <summary>
    /// JsonIgnore keeps the decrypted values out of the serialized JSON; only the Encrypted
    /// properties are written.
    /// </summary>
    [JsonIgnore]
    string IAlmetecSettings.AccessToken => Decrypt(EncryptedAccessToken);

    [JsonIgnore]
    string IAlmetecSettings.RefreshToken => Decrypt(EncryptedRefreshToken);
    [JsonIgnore]
    public bool IsLoggedIn => !string.IsNullOrEmpty(Decrypt(EncryptedAccessToken)) &&
                              AccessTokenExpiry > DateTime.UtcNow;
    [JsonIgnore]
    public bool CanRefresh => !string.IsNullOrEmpty(Decrypt(EncryptedRefreshToken)) &&
                              RefreshTokenExpiry > DateTime.UtcNow;

    public static RhinoSettings Load()
    {
        RhinoSettings? settings = null;
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                // A corrupt file or a null result leaves settings null, and the defaults below
                // take over.
                settings = JsonSerializer.Deserialize<RhinoSettings>(json);
            }
        }
        catch
        {
            // Ignore load errors
        }

        settings ??= new RhinoSettings();

        // Migrate legacy-encrypted tokens on macOS/Linux and persist them if anything changed.
        if (!OperatingSystem.IsWindows() && settings.MigratePosixTokens(TokenProtector))
            settings.Save();
        // ApiBaseUrl is the production API unless ALMETEC_API_URL points elsewhere (the backend
        // stand-in on this machine); the persisted value is ignored on load.
        settings.ApiBaseUrl = Environment.GetEnvironmentVariable("ALMETEC_API_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : ProductionApiUrl;

        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // Write failures are swallowed, so the in-memory settings stay changed even when the
            // file is not.
            File.WriteAllText(SettingsFilePath, json);
        }
        catch
        {
            // Ignore save errors
        }
    }

    public void SetTokens(string accessToken, string refreshToken, int expiresInSeconds, int refreshExpiresInSeconds)
    {
        EncryptedAccessToken = Encrypt(accessToken);
        EncryptedRefreshToken = Encrypt(refreshToken);
        // Expiry is recorded 60 seconds early: an expiresInSeconds of 3600 stores now plus 3540
        // seconds, and a value under 60 is already expired.
        AccessTokenExpiry = DateTime.UtcNow.AddSeconds(expiresInSeconds - 60);
        RefreshTokenExpiry = DateTime.UtcNow.AddSeconds(refreshExpiresInSeconds - 60);
    }

    public void ClearTokens()
    {
        EncryptedAccessToken = "";
        EncryptedRefreshToken = "";
        AccessTokenExpiry = DateTime.MinValue;
        RefreshTokenExpiry = DateTime.MinValue;
    }

    // Uses DPAPI on Windows; elsewhere, the file-keyed token protector.
    private static string Encrypt(string plainText)
    {
        // An empty token stays empty, which IsLoggedIn and CanRefresh read as no token.
        if (string.IsNullOrEmpty(plainText)) return "";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var data = System.Text.Encoding.UTF8.GetBytes(plainText);
                var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                    data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            }

            return TokenProtector.Protect(plainText);
        }
        catch
        {
            // A failed encryption stores an empty string, so the token is dropped rather than
            // stored unprotected.
            return "";
        }
    }

    private static string Decrypt(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText)) return "";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var data = Convert.FromBase64String(encryptedText);
                var decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                    data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }

            return TokenProtector.Unprotect(encryptedText);
        }
        catch
        {
            return "";
        }
    }

    // Re-encrypts legacy tokens in place and returns true if anything changed.
    // Tokens that cannot be migrated are cleared, so the user must log in again.
    internal bool MigratePosixTokens(PosixTokenProtector protector)
    {
        try
        {
            var newAccess = protector.Migrate(EncryptedAccessToken);
            var newRefresh = protector.Migrate(EncryptedRefreshToken);
            // Returns false when neither value changed, so Load skips the save.
            if (newAccess == EncryptedAccessToken && newRefresh == EncryptedRefreshToken) return false;
            EncryptedAccessToken = newAccess;
            EncryptedRefreshToken = newRefresh;
            return true;
        }
        catch
        {
            // After clearing, true is returned so Load persists the cleared tokens.
            ClearTokens();
            return true;
        }
    }
}
