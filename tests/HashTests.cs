using Cyvitix.Base;
using Xunit;

namespace Cyvitix.Tests
{
    public class HashTests
    {
        [Fact]
        public void VerifyHashMatchesKnownSha256()
        {
            Assert.True(Hash.VerifyHash("abc", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"));
            Assert.False(Hash.VerifyHash("abd", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"));
        }
    }
}
