// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: the encryption the client and the service share, written here from the
// description at the top of src/CryptoHelper.cs (same algorithm, own code):
//   Encrypt (key, data) = IV || AES-128-CBC (key, IV, data + PKCS#7), IV = first 16 bytes of HMAC-SHA256 (key, data)
//   Decrypt checks the length, the padding and the IV; any failure is a CryptographicException.
//   SERVER_AES_KEY = ASCII "Selbevio-server!"; shared secret = lower-case hex HMAC-SHA256 (UTF-8 user key, UTF-8 device id).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Selbevio.Server
{
    public static class ServerCrypto
    {
        public const int KeySize = 16;
        const int IV_SIZE = 16;

        public static readonly byte [] SERVER_AES_KEY = Encoding.ASCII.GetBytes ("Selbevio-server!");

        public static byte [] Encrypt (byte [] key, byte [] data)
        {
            var iv = MakeIV (key, data);
            using (var aes = Aes.Create ()) {
                aes.Key = key;
                var cipher = aes.EncryptCbc (data, iv, PaddingMode.PKCS7);
                var result = new byte [IV_SIZE + cipher.Length];
                Buffer.BlockCopy (iv, 0, result, 0, IV_SIZE);
                Buffer.BlockCopy (cipher, 0, result, IV_SIZE, cipher.Length);
                return result;
            }
        }

        public static byte [] Decrypt (byte [] key, byte [] blob)
        {
            if (key == null || key.Length != KeySize) {
                throw new CryptographicException ("Bad key");
            }
            if (blob == null || blob.Length < IV_SIZE + 16 || (blob.Length - IV_SIZE) % 16 != 0) {
                throw new CryptographicException ("Encrypted data has a bad length");
            }

            var iv = new byte [IV_SIZE];
            Buffer.BlockCopy (blob, 0, iv, 0, IV_SIZE);

            byte [] plain;
            using (var aes = Aes.Create ()) {
                aes.Key = key;
                plain = aes.DecryptCbc (new ReadOnlySpan<byte> (blob, IV_SIZE, blob.Length - IV_SIZE), iv, PaddingMode.PKCS7);
            }

            if (!CryptographicOperations.FixedTimeEquals (iv, MakeIV (key, plain))) {
                throw new CryptographicException ("Encrypted data does not match its key");
            }
            return plain;
        }

        // What the client sends as "secret" in registerDevice's descriptor
        public static string SharedSecret (string deviceId, string userKey)
        {
            var hash = HMACSHA256.HashData (Encoding.UTF8.GetBytes (userKey ?? String.Empty),
                Encoding.UTF8.GetBytes (deviceId ?? String.Empty));
            return Convert.ToHexStringLower (hash);
        }

        // A 16-byte key derived from a secret and a label (playback keys of tracks)
        public static byte [] DeriveKey (string secret, string label)
        {
            var hash = HMACSHA256.HashData (Encoding.UTF8.GetBytes (secret), Encoding.UTF8.GetBytes (label));
            var key = new byte [KeySize];
            Buffer.BlockCopy (hash, 0, key, 0, KeySize);
            return key;
        }

        // Lower-case hex HMAC-SHA256 (signatures of audio URLs)
        public static string Sign (string secret, string text)
        {
            return Convert.ToHexStringLower (HMACSHA256.HashData (Encoding.UTF8.GetBytes (secret), Encoding.UTF8.GetBytes (text)));
        }

        public static string NewToken (int bytes = 24)
        {
            return Convert.ToHexStringLower (RandomNumberGenerator.GetBytes (bytes));
        }

        static byte [] MakeIV (byte [] key, byte [] data)
        {
            var iv = new byte [IV_SIZE];
            Buffer.BlockCopy (HMACSHA256.HashData (key, data), 0, iv, 0, IV_SIZE);
            return iv;
        }
    }
}
