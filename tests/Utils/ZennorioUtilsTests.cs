/*
 * Checks that TryGetSystemUUID returns a non-empty id and gives the same id again for the same
 * directory.
 */
using System.IO;
using Xunit;
using Zennorio.Utils;

namespace Tests.Utils
{
    public class ZennorioUtilsTests
    {
        [Fact]
        public void SystemUuidFallsBackToAKeptRandomId()
        {
            string dir = Path.Combine(Path.GetTempPath(), "uuidtest-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string first = ZennorioUtils.TryGetSystemUUID(dir);
            Assert.False(string.IsNullOrEmpty(first));
            Assert.Equal(first, ZennorioUtils.TryGetSystemUUID(dir));
        }
    }
}
