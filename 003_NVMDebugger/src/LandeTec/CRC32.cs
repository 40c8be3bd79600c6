/*
 * Computes the standard reflected CRC-32 checksum of a byte array with a 256-entry lookup table,
 * which is built on first use and kept for the life of the instance. TestCRC32 runs two fixed
 * buffers through one instance and checks the results against stored values.
 */
namespace LandeTec
{
    public class CRC32
    {
        uint[] crc_table = null;

        public CRC32()
        {
        }

        public uint CalcCRC32(byte[] buffer)
        {
            // Builds the table only on the first call, so later calls on the same instance reuse
            // it.
            this.InitializeTable();

            uint crc32 = 0xFFFFFFFF;

            for (int i = 0; i < buffer.Length; i++)
            {
                // The low byte of the running CRC, XORed with the input byte, selects the table
                // entry. An empty buffer skips the loop, so 0xFFFFFFFF is inverted to 0.
                crc32 = (crc32 >> 8) ^ crc_table[(buffer[i] ^ (crc32 & 0x000000FF))];
            }

            crc32 = ~crc32;

            return crc32;
        }


        void InitializeTable()
        {
            if (crc_table != null) return;
            else
            {
                crc_table = new uint[256];

                for (int i = 0; i < 256; i++)
                {
                    uint crc = (uint)i;
                    
                    for (int j = 8; j > 0; j--)
                    {
                        if ((crc & 1) == 1) crc = (crc >> 1) ^ 0xEDB88320;
                        else crc >>= 1;
                    }

                    crc_table[i] = crc;
                }
            }
        }

        public static bool TestCRC32()
        {
            CRC32 crc = new CRC32();

            byte[] test = {0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF, 0x01, 0x23};
            uint result = crc.CalcCRC32(test);
            if (result != 0x3BF5092E) return false;

            test = new byte[10] {0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6, 0xA7, 0xB8, 0xC9, 0xDA};
            result = crc.CalcCRC32(test);
            if (result != 0x8E157015) return false;

            return true;
        }

    }
}
