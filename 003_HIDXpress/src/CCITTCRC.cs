namespace HIDXpress
{
    /// <summary>
    /// CRC-16/CCITT: polynomial 0x1021, most significant bit first, no final XOR.
    /// </summary>
    public class CCITTCRC
    {
        private const ushort Polynomial = 0x1021;
        private ushort _initialValue;

        public CCITTCRC(InitialCrcValue initialValue)
        {
            _initialValue = (ushort)initialValue;
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = _initialValue;
            foreach (byte b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ Polynomial) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
