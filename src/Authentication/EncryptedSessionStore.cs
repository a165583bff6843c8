using System.Security.Cryptography;
using System.Text.Json;

namespace ZenDesktop.Core.Authentication;

/// <summary>
/// Thrown when the saved session cannot be written or deleted.
/// </summary>
public sealed class AuthenticationStorageException(Exception? innerException = null)
    : Exception("The sign-in session could not be stored.", innerException);

/// <summary>
/// Keeps the signed-in session on disk, encrypted with AES-GCM under a random key that is created
/// beside it on first save. The file holds the 12-byte nonce, the 16-byte tag, then the
/// ciphertext.
/// </summary>
public sealed class EncryptedSessionStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly string _sessionPath;
    private readonly string _keyPath;

    /// <summary>
    /// Without a folder, the files live in the user's local application-data folder under "The
    /// Inward Pioneer".
    /// </summary>
    public EncryptedSessionStore(string? directory = null)
    {
        directory ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "The Inward Pioneer");
        _sessionPath = Path.Combine(directory, "session.bin");
        _keyPath = Path.Combine(directory, "session.key");
    }

    /// <summary>
    /// A missing, damaged or undecryptable file reads as no session.
    /// </summary>
    public PersistedAuthenticationSession? Load()
    {
        try
        {
            if (!File.Exists(_sessionPath) || !File.Exists(_keyPath))
                return null;
            var data = File.ReadAllBytes(_sessionPath);
            if (data.Length < NonceSize + TagSize)
                return null;
            var plaintext = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(File.ReadAllBytes(_keyPath), TagSize);
            aes.Decrypt(
                data.AsSpan(0, NonceSize),
                data.AsSpan(NonceSize + TagSize),
                data.AsSpan(NonceSize, TagSize),
                plaintext);
            return JsonSerializer.Deserialize<PersistedAuthenticationSession>(plaintext);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    public void Save(PersistedAuthenticationSession session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
            if (!File.Exists(_keyPath))
                File.WriteAllBytes(_keyPath, RandomNumberGenerator.GetBytes(32));
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(session);
            var data = new byte[NonceSize + TagSize + plaintext.Length];
            RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
            using var aes = new AesGcm(File.ReadAllBytes(_keyPath), TagSize);
            aes.Encrypt(
                data.AsSpan(0, NonceSize),
                plaintext,
                data.AsSpan(NonceSize + TagSize),
                data.AsSpan(NonceSize, TagSize));
            File.WriteAllBytes(_sessionPath, data);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException)
        {
            throw new AuthenticationStorageException(exception);
        }
    }

    /// <summary>
    /// Deleting a session that is not there succeeds.
    /// </summary>
    public void Delete()
    {
        try
        {
            File.Delete(_sessionPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new AuthenticationStorageException(exception);
        }
    }
}
