using System;
using System.IO;
using System.Linq;
using FirmwareUpdaterTcp.CRC;

namespace FirmwareUpdaterTcp.Tests
{
    /// <summary>
    /// Writes a .dav firmware file: CRC, version times ten, length (UInt16, little-endian), then the
    /// image from address 0x6C00 up to 0xFFFF, whose last two bytes (the reset vector) the CRC skips.
    /// </summary>
    internal static class DavFile
    {
        public const int ImageLength = 0x10000 - 0x6C00;

        public static string Write(double version)
        {
            var image = Enumerable.Range(0, ImageLength).Select(i => (byte)(i * 7 + 3)).ToArray();
            var crc = new Crc16Ccitt(InitialCrcValue.NonZero1).ComputeChecksum(image.Take(ImageLength - 2).ToArray());
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dav");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(crc);
                writer.Write((ushort)Math.Round(version * 10));
                writer.Write((ushort)image.Length);
                writer.Write(image);
            }
            return path;
        }
    }
}
