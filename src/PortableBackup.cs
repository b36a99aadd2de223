/*
 * Encrypts text into a portable backup with a password and decrypts it again. The layout is an
 * 8-byte magic value, a 16-byte salt and a 12-byte nonce (the 36-byte header), then the ciphertext
 * and a 16-byte AES-GCM tag. The key comes from PBKDF2-SHA256 over the salt with 600,000
 * iterations. The whole header is passed as associated data, so a change to the magic, salt or
 * nonce makes authentication fail.
 */
using System.Security.Cryptography;
using System.Text;

namespace LANRERIA.WorkersComp;

internal static class PortableBackup
{
    private static readonly byte[] Magic = "ERICHWC1"u8.ToArray();
    internal const int MaxFile = 50_000_000;
    private const int Header = 36, Tag = 16, Iterations = 600_000;

    private static byte[] Key(string password, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt.ToArray(), Iterations, HashAlgorithmName.SHA256, 32);
    internal static byte[] Encode(string text, string password)
    {
        if (password.Length is < 12 or > 256) throw new ArgumentException("Use a backup password of 12 to 256 characters.");
        var plain = Encoding.UTF8.GetBytes(text);
        // The whole file must fit within MaxFile, so plaintext can be at most 50,000,000 - 52 =
        // 49,999,948 bytes.
        if (plain.Length > MaxFile - Header - Tag)
        {
            CryptographicOperations.ZeroMemory(plain);
            throw new IOException("Records exceed the portable backup size limit.");
        }
        var output = new byte[Header + plain.Length + Tag];
        Magic.CopyTo(output, 0);
        // Fills the salt (bytes 8–23) and the nonce (bytes 24–35) in one call.
        RandomNumberGenerator.Fill(output.AsSpan(8, 28));
        var key = Key(password, output.AsSpan(8, 16));
        try
        {
            using var aes = new AesGcm(key, Tag);
            aes.Encrypt(output.AsSpan(24, 12), plain, output.AsSpan(Header, plain.Length), output.AsSpan(Header + plain.Length, Tag), output.AsSpan(0, Header));
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }
    internal static string Decode(byte[] bytes, string password)
    {
        if (bytes.Length < Header + Tag || bytes.Length > MaxFile || !bytes.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("Not a supported portable backup.");
        if (password.Length is < 12 or > 256) throw new ArgumentException("Enter the original backup password.");
        var plain = new byte[bytes.Length - Header - Tag];
        var key = Key(password, bytes.AsSpan(8, 16));
        try
        {
            using var aes = new AesGcm(key, Tag);
            aes.Decrypt(bytes.AsSpan(24, 12), bytes.AsSpan(Header, plain.Length), bytes.AsSpan(Header + plain.Length, Tag), plain, bytes.AsSpan(0, Header));
            // The throwing decoder rejects invalid UTF-8 instead of replacing it.
            return new UTF8Encoding(false, true).GetString(plain);
        }
        catch (CryptographicException)
        {
            // Under GCM a wrong password and damaged data both fail the same way, so one message
            // covers both.
            throw new InvalidDataException("Incorrect backup password or damaged backup. Existing records have not changed.");
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }
}
