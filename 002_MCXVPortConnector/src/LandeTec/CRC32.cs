/*
 * Computes a reflected CRC-32 of a byte array through a 256-entry lookup table built on first use,
 * and offers a self-test comparing two fixed buffers against expected checksums.
 */
using System;

namespace LandeTec {
    public class CRC32 {
      // CRC テーブル
        private UInt32[] crc_table;

        public UInt32 CalcCRC32(byte[] buffer) {
            // The table is built once per instance and reused on later calls.
            InitializeTable();

            UInt32 crc = 0xFFFFFFFF;
            for (int i = 0; i < buffer.Length; i++) {
                // The low byte of the running CRC XOR the input byte picks the table entry; the
                // CRC then shifts right 8 bits and absorbs it.
                crc = (UInt32)((crc >> 8) ^ crc_table[(buffer[i] ^ crc) & 0xFF]);
            }
            // The final inversion undoes the all-ones start, so an empty buffer yields 0.
            crc = ~crc;

            return crc;
        }

        private void InitializeTable() {
            if (crc_table != null) {
                return;
            }

            crc_table = new UInt32[0x100];
            for (int n = 0; n < 0x100; n++) {
                UInt32 crc = (UInt32)n;
                // Eight shifts per entry, XORing the reversed polynomial whenever the low bit is
                // set.
                for (int i = 0; i < 8; i++) {
                    if ((crc & 1) == 1) {
                        crc = (UInt32)((crc >> 1) ^ 0xEDB88320);
                    } else {
                        crc = (UInt32)((crc >> 1));
                    }
                }
                crc_table[n] = crc;
            }
        }

        //
        // テスト
        //
        public static bool TestCRC32() {
            CRC32 crc32 = new CRC32();

            // 戻り値は 3B F5 09 2E
            byte[] buffer1 = {
                 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF,
                 0x01, 0x23};
            UInt32 crc = crc32.CalcCRC32(buffer1);
            if (crc != 0x3BF5092E) {
                return false;
            }

            // 戻り値は 8E 15 70 15
            byte[] buffer2 = {
                0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6, 0xA7, 0xB8,
                0xC9, 0xDA};
            crc = crc32.CalcCRC32(buffer2);
            if (crc != 0x8E157015) {
                return false;
            }

            return true;
        }
    }
}
