using System.Linq;
using Stadia;
using Xunit;

// The program keeps its state in statics and starts foreground threads, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stadia.Tests
{
    public class Hex2BinTests
    {
        [Fact]
        public void DataRecordsLandAtTheirBaseAddresses()
        {
            string hex = ":020000040001F9\n" +   // linear base 0x10000
                         ":02000200AABB97\n" +   // data at 0x10002
                         ":020000022000DC\n" +   // segment base 0x2000 * 16 = 0x20000
                         ":01000400CC2F\n" +     // data at 0x20004
                         ":00000001FF\n";
            byte[] image = new hex2bin().convert(hex);

            Assert.Equal(0x20005, image.Length);
            Assert.Equal(new byte[] { 0, 0, 0xAA, 0xBB, 0 }, image.Skip(0x10000).Take(5).ToArray());
            Assert.Equal(0xCC, image[0x20004]);
            Assert.Equal(image, new hex2bin().convert(hex.ToLowerInvariant()));
        }

        [Fact]
        public void StartAddressRecordsAddNoData()
        {
            Assert.Equal(new byte[] { 0x55 }, new hex2bin().convert(":0100000055AA\n:0400000500000000F7\n:00000001FF\n"));
        }

        [Fact]
        public void BadChecksumOrDataPastTheBufferGivesNull()
        {
            Assert.Null(new hex2bin().convert(":0100000055AB\n:00000001FF\n"));
            // Linear base 0x80000 is one past the 512 KiB buffer.
            Assert.Null(new hex2bin().convert(":020000040008F2\n:0100000055AA\n:00000001FF\n"));
        }
    }
}
