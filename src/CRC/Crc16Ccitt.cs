/*
 * CRC-16/CCITT (polynomial 0x1021, most significant bit first, no reflection, no final XOR),
 * started from one of the InitialCrcValue register values.
 */
namespace FirmwareUpdaterTcp.CRC
{
    /// <summary>
    /// Each table entry is the CRC of the byte i alone, worked out bit by bit from a zero register.
    /// For example, for i = 1, a reaches 0x8000 on the eighth step, so the entry is 0x1021.
    /// </summary>
    public class Crc16Ccitt
    {
        private const ushort Polynomial = 0x1021;
        private readonly ushort[] table = new ushort[256];
        private readonly ushort initialValue;

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            for (var i = 0; i < table.Length; i++)
            {
                ushort value = 0;
                var a = (ushort)(i << 8);
                for (var j = 0; j < 8; j++)
                {
                    if (((value ^ a) & 0x8000) != 0)
                        value = (ushort)((value << 1) ^ Polynomial);
                    else
                        value <<= 1;
                    a <<= 1;
                }
                table[i] = value;
            }
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            var crc = initialValue;
            // Each byte takes one table lookup: the register's high byte XOR the input byte picks
            // the entry. The ushort casts drop any bits above 16, and empty input returns the
            // initial value unchanged.
            foreach (var b in bytes)
                crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ b]);
            return crc;
        }
    }
}
