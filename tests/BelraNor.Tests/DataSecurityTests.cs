/*
 * Tests the library's symmetric encryption, hashing, keyed hashing, masking and random strings
 * through their interface types. The tests pin down Init before use and CloseDown after, the hex
 * text the providers give and take, and what empty input returns.
 */
using System;
using Eltelix.DataSecurity;
using Xunit;

namespace BelraNor.Tests
{
    // The 001 library as its callers use it: through its COM-visible interfaces.
    public class DataSecurityTests
    {
        /// <summary>
        /// Sixty-four hex digits, or 32 bytes when read as hex; the loop below takes its first 16,
        /// 32 and 48 digits as shorter keys.
        /// </summary>
        const string Key = "000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F";

        static IBBSymmetricEncryptionProvider Rijndael()
        {
            IBBSymmetricEncryptionProvider se = new SymmetricEncryptionProvider();
            se.Init(SymmetricEncryptionAlgorhithm.Rijndael, Key);
            return se;
        }

        [Fact]
        public void SymmetricEncryptionRoundTrips()
        {
            var se = Rijndael();
            string cipher = se.Encrypt("p@ssw0rd!");
            se.CloseDown();

            // Nine single-byte characters pad to one 16-byte block, so exactly 32 uppercase hex
            // digits means the cipher text is that block alone.
            Assert.Matches("^[0-9A-F]{32}$", cipher);
            // A fresh provider decrypts it, so the result depends only on algorithm and key, not
            // on state kept by the first instance.
            se = Rijndael();
            Assert.Equal("p@ssw0rd!", se.Decrypt(cipher));
            // Empty input gives an empty string, not a padded block.
            Assert.Equal("", se.Encrypt(""));
            se.CloseDown();

            // The 64-bit block algorithms, each with a key of a size it takes.
            foreach (var (algorithm, key) in new[] { (SymmetricEncryptionAlgorhithm.DES, Key.Substring(0, 16)),
                (SymmetricEncryptionAlgorhithm.RC2, Key.Substring(0, 32)), (SymmetricEncryptionAlgorhithm.TripleDES, Key.Substring(0, 48)) })
            {
                se = new SymmetricEncryptionProvider();
                se.Init(algorithm, key);
                Assert.Equal("p@ssw0rd!", se.Decrypt(se.Encrypt("p@ssw0rd!")));
                se.CloseDown();
            }
        }

        [Fact]
        public void DecryptRejectsBadHexAndUninitialisedProvider()
        {
            var se = Rijndael();
            Assert.Equal("Hex encoding not valid", Assert.Throws<Exception>(() => se.Decrypt("ABC")).Message);
            se.CloseDown();
            // After CloseDown even valid hex is refused until Init runs again.
            Assert.Equal("Provider not initialized", Assert.Throws<Exception>(() => se.Decrypt("AB")).Message);
        }

        [Fact]
        public void HashGivesTheAlgorithmsDigestInHex()
        {
            IBBHashProvider hash = new HashProvider();
            hash.Init(HashAlgorhithm.SHA256);
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", hash.Hash("abc"));
            hash.CloseDown();
            hash.Init(HashAlgorhithm.MD5);
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", hash.Hash("abc"));
            // Empty input returns an empty string rather than a digest.
            Assert.Equal("", hash.Hash(""));
        }

        [Fact]
        public void KeyedHashUsesTheHexKey()
        {
            IBBKeyedHashProvider hmac = new KeyedHashProvider();
            hmac.Init(KeyedHashAlgorhithm.HMACSHA1, "0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B");
            Assert.Equal("B617318655057264E28BC0B6FB378C8EF146BE00", hmac.Hash("Hi There"));
            hmac.CloseDown();
        }

        [Fact]
        public void MaskLeavesTheLastCharactersWhenRightToLeft()
        {
            IBBMaskHelper mask = new MaskHelper();
            Assert.Equal("******7890", mask.Mask("1234567890", "*", @"\d", 4, true));
            // Left to right with 2, the first two digits stay, each later digit becomes *, and the
            // dashes, which do not match \d, are kept.
            Assert.Equal("12-**-****", mask.Mask("12-34-5678", "*", @"\d", 2));
        }

        [Fact]
        public void RandomnessGivesStringsOfTheAskedLength()
        {
            IBBRandomnessProvider random = new RandomnessProvider();
            string a = random.GenerateString(32), b = random.GenerateString(32);
            Assert.Equal(32, a.Length);
            // Two draws differ, so the output is not fixed.
            Assert.NotEqual(a, b);
        }
    }
}
