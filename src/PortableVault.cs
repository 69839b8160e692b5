using System.Security.Cryptography;
using System.Text.Json;

namespace EvvoRio.Tryghed;

/// <summary>
/// The encrypted backup of the logins that can be restored on another computer or Windows
/// account, unlike the DPAPI-bound Vault. Layout: magic header, salt, nonce, tag, ciphertext.
/// </summary>
internal static class PortableVault
{
    private static readonly byte[] Magic = "EVVAULT1"u8.ToArray();
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    // A high PBKDF2 count makes guessing the backup password from a stolen file slow.
    private const int Iterations = 600_000;
    private static readonly int HeaderSize = Magic.Length + SaltSize + NonceSize + TagSize;

    internal static byte[] Export(IReadOnlyList<Credential> items, string password)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(items);
        try
        {
            byte[] file = new byte[HeaderSize + json.Length];
            Magic.CopyTo(file, 0);
            var salt = file.AsSpan(Magic.Length, SaltSize);
            var nonce = file.AsSpan(Magic.Length + SaltSize, NonceSize);
            var tag = file.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize);
            RandomNumberGenerator.Fill(salt);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key(password, salt), TagSize);
            aes.Encrypt(nonce, json, file.AsSpan(HeaderSize), tag);
            return file;
        }
        // The plaintext JSON is wiped whether or not encryption succeeded, as Vault.Save does.
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>
    /// A wrong password or a changed byte fails AesGcm's tag check and throws its
    /// AuthenticationTagMismatchException, a CryptographicException.
    /// </summary>
    internal static IReadOnlyList<Credential> Import(byte[] file, string password)
    {
        if (file.Length < HeaderSize || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException();
        var salt = file.AsSpan(Magic.Length, SaltSize);
        var nonce = file.AsSpan(Magic.Length + SaltSize, NonceSize);
        var tag = file.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize);
        byte[] json = new byte[file.Length - HeaderSize];
        try
        {
            using var aes = new AesGcm(Key(password, salt), TagSize);
            aes.Decrypt(nonce, file.AsSpan(HeaderSize), tag, json);
            return JsonSerializer.Deserialize<Credential[]>(json) ?? Array.Empty<Credential>();
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    private static byte[] Key(string password, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
}
