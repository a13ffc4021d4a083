namespace JALREREN.Electron.Wrapper.YModem
{
    /// <summary>
    /// Crc16CCITT class implements a checksum algorithm.
    /// Sample Usage:
    /// var checksum = crc16.ComputeChecksum(bytes);
    /// </summary>
    public class Crc16Ccitt
    {
        /// <summary>
        /// 4129 is 0x1021, the CCITT polynomial x^16+x^12+x^5+1 with the top bit implied.
        /// </summary>
        const ushort poly = 4129;
        ushort initialValue;
        ushort[] table = new ushort[256];

        /// <summary>
        /// Create a new Crc16 computing table.
        /// </summary>
        /// <param name="initialValue">Crc16Ccitt.InitialCrcValue</param>
        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            ushort temp, a;
            // Entry i is the CRC of byte i fed most significant bit first into a zero register.
            // For example, table[1] = 0x1021.
            for (int i = 0; i < table.Length; ++i)
            {
                temp = 0;
                a = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if (((temp ^ a) & 0x8000) != 0)
                        temp = (ushort)((temp << 1) ^ poly);
                    else
                        temp <<= 1;
                    a <<= 1;
                }
                table[i] = temp;
            }
        }

        /// <summary>
        /// Calculate a checksum given an array of bytes.
        /// </summary>
        /// <param name="bytes">Bytes to checksum</param>
        /// <returns>ushort Checksum value as ushort.</returns>
        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The top byte of crc xored with the next data byte selects the entry. The cast
                // drops bits shifted past 16. An empty array returns the initial value.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }

        /// <summary>
        /// Calculates the checksum value of a byte array and returns it as a two-byte array.
        /// </summary>
        /// <param name="bytes">Bytes to checksum</param>
        /// <returns>byte[]</returns>
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);

            // High byte first: crc 0x1234 gives { 0x12, 0x34 }.
            return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xff) };
        }

    }
}
