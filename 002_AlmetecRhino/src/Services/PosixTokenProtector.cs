/*
 * Encrypts strings with AES-CBC under a 32-byte key read from the file at the constructor's path,
 * creating that file on first use. Protect and Unprotect each read the key again, so that file
 * must stay in place between calls. Output is "v1:" followed by base64 of a random IV and the
 * ciphertext. Migrate re-encrypts unprefixed values after decrypting them with a key derived from
 * the current user's name and profile folder.
 */
using System.Security.Cryptography;
using System.Text;

namespace Almetec.Rhino.Services;

internal sealed class PosixTokenProtector(string machineKeyFilePath)
{
    /// <summary>
    /// Marks values in the current layout. Unprotect rejects anything without this prefix, and
    /// Migrate treats prefixed values as already converted.
    /// </summary>
    internal const string CurrentFormatPrefix = "v1:";

    private const int MachineKeySizeBytes = 32;
    private const int IvSizeBytes = 16;
    private const UnixFileMode MachineKeyFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    internal string Protect(string plainText)
    {
        // A fresh IV on each call means protecting the same text twice gives different outputs.
        var iv = RandomNumberGenerator.GetBytes(IvSizeBytes);
        using var aes = CreateAes(GetOrCreateMachineKey());
        var cipherBytes = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv, PaddingMode.PKCS7);
        var payload = new byte[iv.Length + cipherBytes.Length];

        // The IV goes first so Unprotect can split it off by fixed length. For "abc", 3 bytes pad
        // to one 16-byte block, giving a 32-byte payload.
        Buffer.BlockCopy(iv, 0, payload, 0, iv.Length);
        Buffer.BlockCopy(cipherBytes, 0, payload, iv.Length, cipherBytes.Length);

        return CurrentFormatPrefix + Convert.ToBase64String(payload);
    }

    internal string Unprotect(string encryptedText)
    {
        if (!encryptedText.StartsWith(CurrentFormatPrefix, StringComparison.Ordinal))
            throw new CryptographicException("Unsupported token encryption format.");

        var payload = Convert.FromBase64String(encryptedText[CurrentFormatPrefix.Length..]);
        // Requires at least one cipher block after the IV, and whole blocks only: 32 or 48 bytes
        // pass, while 16 or 40 throw before decryption.
        if (payload.Length <= IvSizeBytes || (payload.Length - IvSizeBytes) % IvSizeBytes != 0)
            throw new CryptographicException("Invalid encrypted token payload.");

        var iv = payload[..IvSizeBytes];
        var cipherBytes = payload[IvSizeBytes..];
        using var aes = CreateAes(GetOrCreateMachineKey());
        var plainBytes = aes.DecryptCbc(cipherBytes, iv, PaddingMode.PKCS7);
        return Encoding.UTF8.GetString(plainBytes);
    }

    internal string Migrate(string encryptedText)
    {
        // Null, empty and already-prefixed values come back unchanged, so repeated calls leave a
        // value as it is.
        if (string.IsNullOrEmpty(encryptedText) || encryptedText.StartsWith(CurrentFormatPrefix, StringComparison.Ordinal))
            return encryptedText;

        return Protect(UnprotectLegacy(encryptedText));
    }

    private byte[] GetOrCreateMachineKey()
    {
        if (!File.Exists(machineKeyFilePath))
        {
            CreateMachineKeyFile();
        }

        // The mode is reset to owner read and write on every call, including for a key file
        // created elsewhere.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(machineKeyFilePath, MachineKeyFileMode);
        }

        var key = File.ReadAllBytes(machineKeyFilePath);
        if (key.Length != MachineKeySizeBytes)
            throw new CryptographicException("Invalid token encryption key.");

        return key;
    }

    private void CreateMachineKeyFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(machineKeyFilePath)
            ?? throw new InvalidOperationException("The token encryption key path has no directory."));

        // Writing a uniquely named temp file and then moving it into place means the real path
        // never holds a partly written key.
        var tempPath = $"{machineKeyFilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            var key = RandomNumberGenerator.GetBytes(MachineKeySizeBytes);
            var options = new FileStreamOptions
            {
                Access = FileAccess.Write,
                Mode = FileMode.CreateNew,
                Share = FileShare.None
            };

            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = MachineKeyFileMode;
            }

            using (var stream = new FileStream(tempPath, options))
            {
                stream.Write(key);
                stream.Flush(flushToDisk: true);
            }

            try
            {
                // If another process created the key first, its key is kept and this one is
                // removed by the finally block.
                File.Move(tempPath, machineKeyFilePath);
            }
            catch (IOException) when (File.Exists(machineKeyFilePath))
            {
                // Another process created the key between our file check and move.
            }
        }
        finally
        {
            // After a successful move the temp path no longer exists, and File.Delete does nothing
            // for a missing file.
            File.Delete(tempPath);
        }
    }

    private static Aes CreateAes(byte[] key)
    {
        var aes = Aes.Create();
        aes.Key = key;
        return aes;
    }

    private static string UnprotectLegacy(string encryptedText)
    {
        var saltSource = Environment.UserName + ":"
            + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + ":almetec-salt";
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(saltSource));
        var iv = new byte[IvSizeBytes];

        using var aes = CreateAes(key);
        var cipherBytes = Convert.FromBase64String(encryptedText);
        var plainBytes = aes.DecryptCbc(cipherBytes, iv, PaddingMode.PKCS7);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
