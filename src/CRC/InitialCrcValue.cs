/*
 * Starting CRC register values; Zeros is 0 as the first member.
 */
namespace FirmwareUpdaterTcp.CRC
{
    public enum InitialCrcValue
    {
        Zeros,
        NonZero1 = 0xffff, //CRC-16/CCITT-FALSE
        NonZero2 = 0x1d0f,
    }
}
