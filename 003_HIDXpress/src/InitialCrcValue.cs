/*
 * Starting values for the CRC; HIDXpressDevice seeds its checksum with NonZero1.
 */
namespace HIDXpress
{
    public enum InitialCrcValue { Zeros = 0, NonZero1 = 0xffff, NonZero2 = 0x1D0F }
}
