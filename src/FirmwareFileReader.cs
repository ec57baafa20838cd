/*
 * Reads a firmware file's header and body, and checks the stored checksum against one computed
 * from the body. The header is three little-endian 16-bit values: checksum, version and length.
 * The body bytes are given addresses counting up from 0x6C00. Bytes at 0xFFFE and 0xFFFF are kept
 * out of the checksum. The body is also formatted as hex text through a static counter shared with
 * ByteArrayToString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FirmwareUpdaterTcp
{
    public class FirmwareFileReader
    {
        private const int ResetVectorAddress = 0xFFFE;
        private static int lineNumber;
        public FirmwareFileInfo GetFirmwareInformations(string filePath)
        {
            var firmwareFileInfo = new FirmwareFileInfo();
            using (var binaryReader = new BinaryReader(File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                firmwareFileInfo.CRC = binaryReader.ReadUInt16();
                var version = binaryReader.ReadUInt16();
                // The version is stored in tenths, so a raw 23 becomes 2.3.
                firmwareFileInfo.Version = version / 10.0;
                var length = binaryReader.ReadUInt16();

                var firmwareData = new List<byte>();
                var address = 0x6C00;
                var resetVectorBuffer = new List<byte>();
                while (binaryReader.BaseStream.Position < binaryReader.BaseStream.Length)
                {
                    // A body byte is checksummed unless its address is 0xFFFE or 0xFFFF; for
                    // example, the 1024th byte (index 1023) lands at 0x6FFF.
                    if (address != ResetVectorAddress && address != 0xffff)
                        firmwareData.Add(binaryReader.ReadByte());
                    else
                        resetVectorBuffer.Add(binaryReader.ReadByte());
                    address++;
                }

                var crcChecker = new CRC.Crc16Ccitt(CRC.InitialCrcValue.NonZero1);
                firmwareFileInfo.CalculatedCRC = crcChecker.ComputeChecksum(firmwareData.ToArray());

                // The counter is static, so it is reset here before formatting.
                lineNumber = 0;
                ByteArrayToString(firmwareData.ToArray());
            }
            return firmwareFileInfo;
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits and a space, adding a newline after every
        /// 16 bytes by the shared counter, so a call continues the line left by the previous call.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (var b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
                hex.Append(" ");
                lineNumber++;

                if (lineNumber >= 16)
                {
                    lineNumber = 0;
                    hex.Append("\n");
                }
            }

            return hex.ToString();
        }
    }
}
