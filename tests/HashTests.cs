using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Cyvitix.Base;
using Xunit;

namespace Cyvitix.Tests
{
    public class HashTests
    {
        /// <summary>
        /// SHA-256 of "abc" in lower-case hex; the upper-case form must match as well.
        /// </summary>
        private const string AbcSha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

        [Fact]
        public void VerifyHashMatchesKnownSha256InEitherCase()
        {
            Assert.True(Hash.VerifyHash("abc", AbcSha256));
            Assert.True(Hash.VerifyHash("abc", AbcSha256.ToUpperInvariant()));
            Assert.False(Hash.VerifyHash("abd", AbcSha256));

            // Callers on many threads at once each get their own input's hash.
            byte[][] inputs = Enumerable.Range(0, 4000).Select(i => Encoding.UTF8.GetBytes("input " + i)).ToArray();
            // A separate instance, used on this thread only, gives the expected hashes for
            // comparison.
            SHA256 own = SHA256.Create();
            byte[][] expected = inputs.Select(own.ComputeHash).ToArray();
            Assert.True(Enumerable.Range(0, inputs.Length).AsParallel().WithDegreeOfParallelism(8)
                .All(i => Hash.ComputeHash(inputs[i]).SequenceEqual(expected[i])));
        }

        [Fact]
        public void CheckSumFoldsTheFileHash()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");

            // The eight little-endian words of the SHA-256 of "abc", XOR-ed together.
            Assert.Equal(0x5B4A9249u, Utils.CalculateCheckSum(path));
            File.Delete(path);
            // A missing file gives 0 instead of throwing.
            Assert.Equal(0u, Utils.CalculateCheckSum(path));
        }
    }
}
