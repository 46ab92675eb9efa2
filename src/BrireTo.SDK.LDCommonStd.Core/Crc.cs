/*
 * Computes a CRC-16 over an array, an array slice or any byte sequence by passing bytes one at a
 * time through Update, starting from the caller's seed. A result can be passed back as the seed to
 * continue over the next chunk.
 */
using System.Collections.Generic;

namespace BrireTo.SDK.LDCommonStd.Core
{
    /// <summary>
    /// CRC-16/XMODEM: polynomial 0x1021, most significant bit first, no final xor.
    /// </summary>
    public static class Crc
    {
        public static ushort Crc16(ushort seed, byte[] data)
        {
            return Crc16(seed, data, 0, data.Length);
        }

        public static ushort Crc16(ushort seed, byte[] data, int offset, int length)
        {
            ushort crc = seed;
            for (int i = offset; i < offset + length; i++)
            {
                crc = Update(crc, data[i]);
            }
            return crc;
        }

        public static ushort Crc16(ushort seed, IEnumerable<byte> data)
        {
            ushort crc = seed;
            foreach (byte b in data)
            {
                crc = Update(crc, b);
            }
            return crc;
        }

        private static ushort Update(ushort crc, byte b)
        {
            // Example: seed 0 and byte 0x01 give 0x0100, seven shifts reach 0x8000, and the eighth
            // drops that bit and xors in 0x1021.
            crc ^= (ushort)(b << 8);
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
