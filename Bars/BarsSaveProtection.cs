using System;
using System.IO;
using System.Security.Cryptography;
using Bars.Gameplay;

namespace Bars
{
    /// <summary>
    /// Seals a save with AES-GCM under a key kept beside it in the save folder: the file is
    /// unreadable without the key, and a file changed by a single byte no longer opens
    /// (CryptographicException), so the store falls back to its last-good copy. Adds a 12-byte
    /// nonce and a 16-byte tag.
    /// </summary>
    public sealed class BarsSaveProtection : ISaveProtection
    {
        const int NonceBytes = 12, TagBytes = 16, KeyBytes = 32;
        readonly byte[] key;

        /// <summary>Uses the folder's key, making one the first time.</summary>
        public BarsSaveProtection(string directory)
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "career.key");
            if (!File.Exists(path))
            {
                using var created = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                created.Write(RandomNumberGenerator.GetBytes(KeyBytes));
            }
            key = File.ReadAllBytes(path);
            if (key.Length != KeyBytes) throw new CryptographicException("The save key is damaged.");
        }

        public byte[] Protect(byte[] plain)
        {
            var sealedBytes = new byte[NonceBytes + TagBytes + plain.Length];
            var nonce = sealedBytes.AsSpan(0, NonceBytes);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagBytes);
            aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceBytes + TagBytes), sealedBytes.AsSpan(NonceBytes, TagBytes));
            return sealedBytes;
        }

        public byte[] Unprotect(byte[] sealedBytes)
        {
            if (sealedBytes.Length < NonceBytes + TagBytes) throw new CryptographicException("The save is too short to be sealed.");
            var plain = new byte[sealedBytes.Length - NonceBytes - TagBytes];
            using var aes = new AesGcm(key, TagBytes);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceBytes), sealedBytes.AsSpan(NonceBytes + TagBytes), sealedBytes.AsSpan(NonceBytes, TagBytes), plain);
            return plain;
        }
    }
}
