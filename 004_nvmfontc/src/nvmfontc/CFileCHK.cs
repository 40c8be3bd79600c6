/*
 * Appends a 16-bit checksum to a file so that the big-endian 16-bit words of the result sum to
 * zero modulo 65536. The file is read whole and padded to an even length with a zero byte, which
 * is also written out. The negated word sum is appended after it.
 */
using System.IO;

namespace nvmfontc
{
    class CFileCHK
    {
        public static void AddChecksumToFile(   string FileName )
        {
            byte[]          buff;
            int             size;
            FileStream      fs;
            int             i;
            ushort          crc = 0;
            bool            AddNullByte = false;

            fs = new FileStream( FileName, FileMode.Open, FileAccess.Read );
            size =      (int) fs.Length;
            if ( ( size % 2 ) != 0)
            {
                size++;
                AddNullByte = true;
            }
            buff = new byte[ size ];
            buff[ size - 1 ] = 0;

            BinaryReader br = new BinaryReader( fs );
            br.Read( buff, 0, (int) fs.Length );
            br.Close( );
            fs.Close( );
            ushort v;

            for ( i = 0; i < size; i += 2 )
            {
                v = (ushort)( ( buff[ i ] << 8 ) | ( buff[ i + 1 ] ) );
                crc = (ushort)( crc + v );
            }
            // Example: bytes 01 02 03 pad to 01 02 03 00, and the sum 0x0102 + 0x0300 = 0x0402
            // gives checksum 0xFBFE, so the file gains 00 FB FE.
            crc =    (ushort)( ( 0x10000 - crc ) );
            fs = new FileStream( FileName, FileMode.Append );
            BinaryWriter bw = new BinaryWriter( fs );
            if ( AddNullByte ) bw.Write( (byte) 0 );
            bw.Write( (byte) ( crc >> 8 ) );
            bw.Write( (byte) ( crc & 0xff ) );
            bw.Close( );
            fs.Close( );
        }
    }
}
