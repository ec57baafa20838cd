/*
 * Holds a firmware file's stored checksum, computed checksum and version.
 */
using System;

namespace FirmwareUpdaterTcp
{
    public class FirmwareFileInfo
    {
        public UInt16 CRC { get; set; }

        public UInt16 CalculatedCRC { get; set; }

        public double Version { get; set; }
    }
}
