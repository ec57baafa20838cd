/*
 * Checks the CRC class against its check values, and checks FirmwareFileReader against DavFile
 * files that are either intact or have one image byte changed.
 */
using System.IO;
using System.Text;
using FirmwareUpdaterTcp.CRC;
using Xunit;

namespace FirmwareUpdaterTcp.Tests
{
    public class FirmwareFileTests
    {
        [Fact]
        public void Crc16CcittGivesTheCheckValueOfEachInitialValue()
        {
            // The ASCII digits 1 to 9 are the usual CRC check input; each initial value gives its
            // own result.
            var check = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x31C3, new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(check));
            Assert.Equal(0x29B1, new Crc16Ccitt(InitialCrcValue.NonZero1).ComputeChecksum(check));
            Assert.Equal(0xE5CC, new Crc16Ccitt(InitialCrcValue.NonZero2).ComputeChecksum(check));
        }

        [Fact]
        public void GoodFileMatchesItsCrcAndGivesItsVersionWhileAnotherProgramReadsIt()
        {
            var path = DavFile.Write(2.3);
            // Because the file is held open here, the reader must open it with read sharing.
            using (File.OpenRead(path))
            {
                var info = new FirmwareFileReader().GetFirmwareInformations(path);
                Assert.Equal(info.CRC, info.CalculatedCRC);
                Assert.Equal(2.3, info.Version, 3);
            }
        }

        [Theory]
        [InlineData(0x100, false)]
        [InlineData(DavFile.ImageLength - 1, true)] // the reset vector
        public void ChangedImageByteIsAMismatchUnlessItIsTheResetVector(int imageOffset, bool crcMatches)
        {
            var path = DavFile.Write(2.3);
            var bytes = File.ReadAllBytes(path);
            // The image starts six bytes in, after three UInt16 header fields. The last image byte
            // lies in the reset vector, which the CRC skips.
            bytes[6 + imageOffset]++;
            File.WriteAllBytes(path, bytes);
            var info = new FirmwareFileReader().GetFirmwareInformations(path);
            Assert.Equal(crcMatches, info.CalculatedCRC == info.CRC);
        }
    }
}
