/*
 * Tests three utilities: the encryption helper, the list diff and the email check. The encryption
 * tests round-trip data of several lengths and check that a wrong key or damaged input throws.
 * They also build an offline track file as it is read back, a 48-byte encrypted playback key
 * followed by the audio encrypted under that key, and decrypt it in two steps. The diff test
 * rebuilds the new string from the edit list through Apply and checks how the edits are laid out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Selbevio.Util;
using Xunit;

namespace Selbevio.Tests
{
    public class CryptoAndDiffTests
    {
        [Fact]
        public void EncryptDecryptRoundTripsAndRejectsWrongKeyOrDamage ()
        {
            var key = CryptoHelper.MakeKey ();
            // Keys are 16 random bytes, so two calls give different keys.
            Assert.Equal (16, key.Length);
            Assert.NotEqual (key, CryptoHelper.MakeKey ());

            // The lengths cover empty input, one byte, and each side of 16 bytes, the key size.
            foreach (var length in new [] { 0, 1, 15, 16, 17, 1000 }) {
                var data = RandomNumberGenerator.GetBytes (length);
                var encrypted = CryptoHelper.Encrypt (key, data);
                Assert.Equal (data, CryptoHelper.Decrypt (key, encrypted));
                if (length >= 16) {
                    // Only lengths of 16 or more are checked. An empty span is always found at
                    // index 0, and one random byte can turn up in the output by chance.
                    Assert.True (encrypted.AsSpan ().IndexOf (data) < 0);
                }
            }

            // an encrypted 16-byte key fills the 48 bytes offline track files reserve for it
            var playback_key = CryptoHelper.MakeKey ();
            var encrypted_key = CryptoHelper.Encrypt (key, playback_key);
            // For 16 bytes of input, Encrypt returns 48 bytes whichever key it uses, as the
            // SERVER_AES_KEY case below also shows.
            Assert.Equal (48, encrypted_key.Length);
            Assert.Equal (48, CryptoHelper.Encrypt (CryptoHelper.SERVER_AES_KEY, key).Length);

            // A fresh key that does not match must throw rather than return other bytes.
            Assert.ThrowsAny<CryptographicException> (() => CryptoHelper.Decrypt (CryptoHelper.MakeKey (), encrypted_key));
            // Flipping the low bit of byte 20 damages the 48 bytes, so even the right key must now
            // throw.
            encrypted_key [20] ^= 1;
            Assert.ThrowsAny<CryptographicException> (() => CryptoHelper.Decrypt (key, encrypted_key));
            // Twenty zero bytes are shorter than an encrypted key and are rejected.
            Assert.ThrowsAny<CryptographicException> (() => CryptoHelper.Decrypt (key, new byte [20]));
        }

        [Fact]
        public void DecryptStreamReadsAnOfflineTrackFile ()
        {
            var user_key = CryptoHelper.MakeKey ();
            var playback_key = CryptoHelper.MakeKey ();
            var audio = RandomNumberGenerator.GetBytes (100000);

            // [Encrypt (userKey, playbackKey): 48 bytes][Encrypt (playbackKey, audio)], as OfflineAudio reads it
            var file = new MemoryStream ();
            file.Write (CryptoHelper.Encrypt (user_key, playback_key));
            file.Write (CryptoHelper.Encrypt (playback_key, audio));
            file.Position = 0;

            var header = new byte [48];
            // ReadExactly leaves the stream at position 48, so DecryptStream starts at the
            // encrypted audio and not at the header.
            file.ReadExactly (header);
            var key = CryptoHelper.Decrypt (user_key, header);
            var decrypted = new MemoryStream ();
            using (var stream = CryptoHelper.DecryptStream (key, file)) {
                stream.CopyTo (decrypted);
            }
            Assert.Equal (audio, decrypted.ToArray ());
        }

        /// <summary>
        /// Rebuilds the new string from the edits. Match copies len characters of before from off,
        /// Insert copies len characters of after from off, and any other op adds nothing. For
        /// "abcd" to "abxcd", the edits Match(0,2), Insert(2,1), Match(2,2) give "ab" + "x" + "cd".
        /// </summary>
        static string Apply (string before, string after, List<DiffEdit> edits)
        {
            var result = new StringBuilder ();
            foreach (var edit in edits) {
                if (edit.op == DiffOp.Match) {
                    result.Append (before, edit.off, edit.len);
                } else if (edit.op == DiffOp.Insert) {
                    result.Append (after, edit.off, edit.len);
                }
            }
            return result.ToString ();
        }

        [Theory]
        [InlineData ("ABCABBA", "CBABAC")]
        [InlineData ("abcdef", "abcdef")]
        [InlineData ("abc", "")]
        [InlineData ("abcd", "abxcd")]
        [InlineData ("abxcd", "abcd")]
        [InlineData ("the quick brown fox", "a quick brown dog")]
        public void MeyersDiffEditsTurnTheOldListIntoTheNew (string before, string after)
        {
            var edits = new MeyersDiff<char> ().Diff (before.ToList (), after.ToList (), EqualityComparer<char>.Default);

            Assert.Equal (after, Apply (before, after, edits));
            // the old list is covered once, in order, by its matches and deletions
            int position = 0;
            // Match and non-Insert offsets count in before, so these edits must tile it with no
            // gap or overlap.
            foreach (var edit in edits.Where (e => e.op != DiffOp.Insert)) {
                Assert.Equal (position, edit.off);
                position += edit.len;
            }
            Assert.Equal (before.Length, position);
            // No two neighbouring edits share an op, so runs of one kind come merged into a single
            // edit.
            Assert.All (edits.Zip (edits.Skip (1)), pair => Assert.NotEqual (pair.First.op, pair.Second.op));
        }

        [Fact]
        public void EmailValidationAcceptsAddressesOnly ()
        {
            Assert.True (EmailValidation.IsValid ("user@example.com"));
            Assert.True (EmailValidation.IsValid ("first.last+tag@mail.example.co.uk"));

            // The list rejects missing parts, spaces, a doubled @ or dot, and trailing whitespace,
            // including a newline.
            foreach (var text in new [] { null, "", "user", "user@", "@example.com", "user@example",
                                          "user @example.com", "user@@example.com", "user@example..com",
                                          "user@example.com ", "user@example.com\n" }) {
                // The text goes in as the assertion message, so a failure names the case.
                Assert.False (EmailValidation.IsValid (text), text);
            }
        }
    }
}
