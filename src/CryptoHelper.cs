// The encryption shared by the client and the music service (the server must do the same).
//
// Keys: AES-128, 16 bytes. MakeKey () = 16 bytes from a cryptographic random generator.
//
// Encrypt (key, data) = IV || C, where
//   IV = the first 16 bytes of HMAC-SHA256 (HMAC key = key, message = data)
//   C  = AES-128-CBC (key, IV, data padded with PKCS#7); PKCS#7 always adds 1-16 bytes
//   so the length is 16 + 16 * (data.Length / 16 + 1): a 16-byte key gives 48 bytes.
//   (The IV depends on key and data only: the same data under the same key encrypts the same.)
//
// Decrypt (key, blob): IV = blob [0..16), data = AES-128-CBC decryption of blob [16..) with
//   PKCS#7 removed, then the IV is computed again from data and compared. A wrong key, a blob
//   shorter than 32 bytes or not 16 + n * 16 long, bad padding or an IV that does not match
//   throws CryptographicException.
//
// DecryptStream (key, stream): reads the 16-byte IV at the stream's current position and
//   returns a read-only stream of the AES-128-CBC decryption of the rest (padding removed at
//   its end). The IV is not checked against the data (that needs the whole data first).
//   Used for the encrypted audio ("mp3-enc"): the server sends Encrypt (playbackKey, audio).
//   Offline track files are Encrypt (userKey, playbackKey) (48 bytes) followed by that body.
//
// GetSharedSecret (value, key) = lower-case hex of HMAC-SHA256 (HMAC key = UTF-8 of
//   key.ToString (), message = UTF-8 of value): 64 characters.
//
// SERVER_AES_KEY = the 16 ASCII bytes of "Selbevio-server!"
//   (53 65 6c 62 65 76 69 6f 2d 73 65 72 76 65 72 21).
//   registerDevice sends base64 (Encrypt (SERVER_AES_KEY, userKey) || Encrypt (userKey, descriptor JSON)),
//   the first part 48 bytes long; its reply keyResponse is base64 (Encrypt (userKey, X)) where
//   X ends with 4 zero bytes.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Selbevio.Data;

namespace Selbevio
{
    public static class CryptoHelper
    {
        const int KEY_SIZE = 16;
        const int IV_SIZE = 16;

        public static readonly byte [] SERVER_AES_KEY = Encoding.ASCII.GetBytes ("Selbevio-server!");

        public static byte [] MakeKey ()
        {
            return RandomNumberGenerator.GetBytes (KEY_SIZE);
        }

        public static byte [] Encrypt (byte [] key, byte [] data)
        {
            // The IV is derived from the plaintext before encryption, so Decrypt can recompute and
            // verify it.
            var iv = MakeIV (key, data);
            using (var aes = CreateAes (key)) {
                var cipher = aes.EncryptCbc (data, iv, PaddingMode.PKCS7);
                var result = new byte [IV_SIZE + cipher.Length];
                Buffer.BlockCopy (iv, 0, result, 0, IV_SIZE);
                Buffer.BlockCopy (cipher, 0, result, IV_SIZE, cipher.Length);
                return result;
            }
        }

        public static byte [] Decrypt (byte [] key, byte [] data)
        {
            // The shortest valid blob is the IV plus one padded block: 16 + 16 = 32 bytes, which
            // is what empty data encrypts to.
            if (data.Length < IV_SIZE + 16) {
                throw new CryptographicException ("Encrypted data is too short");
            }

            var iv = new byte [IV_SIZE];
            Buffer.BlockCopy (data, 0, iv, 0, IV_SIZE);

            byte [] plain;
            using (var aes = CreateAes (key)) {
                plain = aes.DecryptCbc (new ReadOnlySpan<byte> (data, IV_SIZE, data.Length - IV_SIZE), iv, PaddingMode.PKCS7);
            }

            // The IV is recomputed from the plaintext and compared in time independent of the
            // contents, so a wrong key that still leaves valid padding is caught here.
            if (!CryptographicOperations.FixedTimeEquals (iv, MakeIV (key, plain))) {
                throw new CryptographicException ("Encrypted data does not match its key");
            }
            return plain;
        }

        public static Stream DecryptStream (byte [] key, Stream stream)
        {
            var iv = new byte [IV_SIZE];
            // ReadExactly throws EndOfStreamException when fewer than 16 bytes remain.
            stream.ReadExactly (iv, 0, IV_SIZE);

            using (var aes = CreateAes (key)) {
                // The returned CryptoStream owns the caller's stream: disposing it disposes the
                // source stream too. The Aes object is only needed to build the decryptor.
                return new CryptoStream (stream, aes.CreateDecryptor (key, iv), CryptoStreamMode.Read);
            }
        }

        public static string GetSharedSecret (string value, ObjectKey key)
        {
            var hash = HMACSHA256.HashData (Encoding.UTF8.GetBytes (key.ToString ()), Encoding.UTF8.GetBytes (value));
            return Convert.ToHexStringLower (hash);
        }

        static byte [] MakeIV (byte [] key, byte [] data)
        {
            var iv = new byte [IV_SIZE];
            // Only the first 16 of the 32 HMAC-SHA256 bytes are kept, which is one AES block.
            Buffer.BlockCopy (HMACSHA256.HashData (key, data), 0, iv, 0, IV_SIZE);
            return iv;
        }

        static Aes CreateAes (byte [] key)
        {
            var aes = Aes.Create ();
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            // Mode and padding here matter only to CreateDecryptor in DecryptStream; EncryptCbc
            // and DecryptCbc take them as arguments.
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
