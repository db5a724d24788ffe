using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Cyvitix.Base;
using Xunit;

namespace Cyvitix.Tests
{
    public class RsaTests
    {
        /// <summary>
        /// 300 bytes encrypt to three 128-byte blocks with this key, so each block carries at least
        /// 100 and fewer than 150 bytes of data.
        /// </summary>
        private static readonly RSAKeyPair s_Pair = new RSAKeyPair();
        private static readonly byte[] s_Data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        /// <summary>
        /// Exported with its private part, so a full pair can be built from it.
        /// </summary>
        private static readonly RSAParameters s_Key2048 = new RSACryptoServiceProvider(2048).ExportParameters(true);

        private static T FormatterRoundTrip<T>(T value)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        [Fact]
        public void PublicKeyEncryptsWhatThePairDecrypts()
        {
            byte[] encrypted = s_Pair.PublicKey.Encrypt(s_Data, 0, s_Data.Length);

            Assert.Equal(3 * 128, encrypted.Length);
            Assert.Equal(s_Data, s_Pair.Decrypt(encrypted, 0, encrypted.Length));

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(s_Pair.PublicKeyParameters);
            // A key rebuilt from the XML of the public part alone still encrypts for the same
            // pair.
            encrypted = new RSAPubkey(rsa.ToXmlString(false)).Encrypt(s_Data, 0, s_Data.Length);
            Assert.Equal(s_Data, s_Pair.Decrypt(encrypted, 0, encrypted.Length));

            RSAKeyPair pair2048 = new RSAKeyPair(s_Key2048);
            encrypted = pair2048.PublicKey.Encrypt(s_Data, 0, s_Data.Length);
            // With 256-byte blocks, the same 300 bytes fit in two blocks, so each block carries at
            // least 150 bytes.
            Assert.Equal(2 * 256, encrypted.Length);
            Assert.Equal(s_Data, pair2048.Decrypt(encrypted, 0, encrypted.Length));
        }

        [Fact]
        public void SignatureHoldsOnlyForTheSignedData()
        {
            byte[] signature = s_Pair.Sign(s_Data);
            byte[] changed = (byte[])s_Data.Clone();
            // Flipping a single bit must be enough to make the signature fail.
            changed[7] ^= 1;

            Assert.True(s_Pair.PublicKey.ValidateSignature(s_Data, signature));
            Assert.False(s_Pair.PublicKey.ValidateSignature(changed, signature));
        }

        [Fact]
        public void PackedKeysUnpackToEqualKeys()
        {
            RSAKeyPair unpacked = RSAKeyPair.Unpack(s_Pair.Pack());
            Assert.True(unpacked.Equals(s_Pair));
            Assert.Equal(s_Data, unpacked.Decrypt(s_Pair.PublicKey.Encrypt(s_Data, 0, s_Data.Length), 0, 3 * 128));

            // Packing at an offset of 16 needs a buffer 16 bytes longer than the packed size.
            byte[] buf = new byte[16 + s_Pair.Pack().Length];
            s_Pair.Pack(buf, 16);
            Assert.True(new RSAKeyPair(buf, 16).Equals(s_Pair));

            RSAPubkey publicKey = s_Pair.PublicKey;
            Assert.True(RSAPubkey.Unpack(publicKey.Pack(), 0).Equals(publicKey));
        }

        [Fact]
        public void SerializedKeysDeserializeToEqualKeys()
        {
            RSAKeyPair pair = FormatterRoundTrip(s_Pair);
            Assert.True(pair.Equals(s_Pair));
            Assert.Equal(s_Data, pair.Decrypt(s_Pair.PublicKey.Encrypt(s_Data, 0, s_Data.Length), 0, 3 * 128));

            // A deserialized public key compares equal to the pair it came from.
            Assert.True(FormatterRoundTrip(s_Pair.PublicKey).Equals(s_Pair));
            RSAPubkey publicKey2048 = new RSAPubkey(s_Key2048);
            Assert.True(FormatterRoundTrip(publicKey2048).Equals(publicKey2048));
        }

        [Fact]
        public void MisuseThrows()
        {
            // 200 bytes are not a whole number of this key's 128-byte blocks, and decrypting them
            // throws.
            Assert.Throws<ASSecurityException>(() => s_Pair.Decrypt(new byte[200], 0, 200));

            RSAKeyPair disposed = new RSAKeyPair();
            disposed.Dispose();
            Assert.Throws<ASSecurityException>(() => disposed.Sign(s_Data));

            // Packed data of the other kind is refused in both directions: a public key cannot
            // become a pair, and a pair cannot be read as a public key.
            Assert.Throws<ApplicationException>(() => new RSAKeyPair(s_Pair.PublicKey.Pack(), 0));
            Assert.Throws<ApplicationException>(() => new RSAPubkey(s_Pair.Pack(), 0));
        }
    }
}
