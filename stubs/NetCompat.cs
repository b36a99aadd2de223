/*
 * Stand-in for three .NET 8 members that the program's files call and that neither net48 nor
 * Polyfill holds: the Windows Forms start-up that the .NET SDK generates, the one-shot PBKDF2 call,
 * and AES-GCM, here handed to BouncyCastle's GCM (the Windows-only BCrypt one fails under Mono).
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace LANRERIA.WorkersComp
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace System.Security.Cryptography
{
    internal static class Rfc2898DeriveBytesCompat
    {
        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return derive.GetBytes(outputLength);
            }
        }
    }

    /// <summary>
    /// Unlike .NET's AesGcm, which rejects keys other than 16, 24 or 32 bytes, tags outside 12 to
    /// 16 bytes and nonces other than 12 bytes, this stub checks none of these itself.
    /// </summary>
    internal sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
    {
        private readonly byte[] key = (byte[])key.Clone();

        private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
            var output = new byte[gcm.GetOutputSize(input.Length)];
            // A tag mismatch gives a plain CryptographicException here, where .NET 8 throws its
            // subclass AuthenticationTagMismatchException.
            try { gcm.DoFinal(output, gcm.ProcessBytes(input, 0, input.Length, output, 0)); }
            catch (InvalidCipherTextException ex) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex); }
            return output;
        }

        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
        {
            var output = Run(true, nonce, plaintext.ToArray(), associatedData);
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length).CopyTo(tag);
        }

        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
        {
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input); tag.CopyTo(input.AsSpan(ciphertext.Length));
            Run(false, nonce, input, associatedData).CopyTo(plaintext);
        }

        public void Dispose() => CryptographicOperations.ZeroMemory(key);
    }
}
