/*
 * Turns a list of descriptor_file/file XML entries into a binary descriptor, writes it, and
 * appends CFileCHK's checksum. It can also read such a binary back into entry objects. The image
 * is a 6-byte header whose bytes 4–5 hold the entry count, then a table of 2-byte big-endian
 * offsets, then 6 bytes per entry. DecodeDescriptor finds entries by computing those positions
 * from the count, not by reading the offset table.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using LandeTec;

namespace nvmfontc
{
    class DescrCompiler
    {
        public int Compile(	string  InputFile, string OutputFile )
        {
		    XmlDocument     doc = new XmlDocument( );
		    doc.XmlResolver = null;
		    doc.Load( InputFile );
		    return( Compile( doc, OutputFile ) );
	    }

	    public int Compile(	XmlDocument doc, string OutputFile )
        {
            byte[ ]         BinaryImage;
    	    XmlNode         root = doc.DocumentElement;
            // Only file elements under a descriptor_file child of the root element become entries.
            XmlNodeList     items = root.SelectNodes( "descriptor_file/file" );

            CreateBinaryImage( items, out BinaryImage );
            
            using ( BinaryWriter bw = new BinaryWriter( new FileStream( OutputFile, FileMode.Create ) ) )
            {
                bw.Write( BinaryImage );
                bw.Close( );
            }

            CFileCHK.AddChecksumToFile( OutputFile );
		    
		    // Always returns 1; load, parse and I/O failures surface as exceptions.
		    return( 1 );
	    }

    	public void CreateBinaryImage( XmlNodeList items, out byte[ ] BinaryImage )
        {
            int       hdr_sz = items.Count * 6;	//each asset entry is 6 bytes in length (3 words)
		    // Example for 2 entries: 6 header bytes + 4 offset bytes + 12 entry bytes = 22 bytes.
		    int       bin_sz = 6 + ( 2 * items.Count ) + hdr_sz;

		    BinaryImage = new byte[ bin_sz ];
		    
		    int i = 0;
            BinaryImage[ i++ ] = 0;	//header size, word 1 lsb
            BinaryImage[ i++ ] = 0;	//header size, word 2 msb
            BinaryImage[ i++ ] = 0;	//reserved
            BinaryImage[ i++ ] = 0;	//reserved
            int n = items.Count;
            BinaryImage[ i++ ] = ( byte ) ( n >> 8 );	//asset entries, msb
            BinaryImage[ i++ ] = ( byte ) ( n & 0xff );	//asset entries, lsb
            // The first entry follows the header and the offset table, so with 2 entries the
            // offsets written are 10 and 16.
            n = 6 + ( 2 * items.Count );
            for ( int j = 0; j < items.Count; j++ )
            {
                BinaryImage[ i++ ] = ( byte ) ( n >> 8 );	//offset to asset entry, msb
                BinaryImage[ i++ ] = ( byte ) ( n & 0xff );	//offset to asset entry, lsb
                n += 6;	//6 bytes per asset entry
            }
            for ( int l = 0; l < items.Count; l++ )
            {
                XmlNode item = items[ l ];
                // mpx and assign_type are decimal and file_id is hex ("1F" is 31). tbl_id has no
                // default, so a missing tbl_id attribute throws. Each value is stored as its low
                // byte.
                int       mpx = int.Parse( GetAttributeValOrDefault( item, "mpx", "0" ) );
                int       tbl_id = int.Parse( item.Attributes[ "tbl_id" ].Value );
                int       file_id = int.Parse( GetAttributeValOrDefault( item, "file_id", "00" ), System.Globalization.NumberStyles.HexNumber );
                int       assign_type = int.Parse( GetAttributeValOrDefault( item, "assign_type", "0" ) );
                // An explicit assign_type of 0 is treated like a missing one, so table 7 entries
                // then get 9.
                if ( assign_type == 0 )
                {
                    if ( tbl_id == 7 )
                    {
                        assign_type = 9;	//ui asset
                    }
                }
                BinaryImage[ i++ ] = ( byte ) mpx;	//multiplex
                BinaryImage[ i++ ] = ( byte ) tbl_id;	//resource table
                BinaryImage[ i++ ] = 0;	//reserved
                BinaryImage[ i++ ] = ( byte ) file_id;	//file id within resource table
                BinaryImage[ i++ ] = 0;	//reserved
                BinaryImage[ i++ ] = ( byte ) assign_type;	//assignment type
            }
	    }


        private string GetAttributeValOrDefault( XmlNode item, string cName, string cDefault )
        {
            XmlAttribute     attr = item.Attributes[ cName ];

            if ( attr == null ) return( cDefault );
        	return( attr.Value );
        }

    	//decode existing descriptor
        //return structure containing all entries

        public List<TDescriptorEntry>	DecodeDescriptor( string cFile )
        {
            if ( !File.Exists( cFile ) ) return( null );

            byte[]      dump = File.ReadAllBytes( cFile );

            return( DecodeDescriptor( dump ) );
        }

        public List<TDescriptorEntry>	DecodeDescriptor( byte[ ] dump )
        {
            List<TDescriptorEntry> 
                        lst = new List<TDescriptorEntry>( );

            //# of entries

            int      NumRes = GetInteger( dump, 0x04, 2, false );

            // A count over 100 returns null instead of a list.
            if ( NumRes > 100 ) return( null );	//sanity check

            //for each entry...

            for ( int i = 0; i < NumRes; i++ )
            {
                //get optional offset to entry
            
                int	     z = 6 + ( 2 * NumRes ) + ( i * 6 );

                //parse descriptor entry parms
                
                int	     mpx = GetInteger( dump, z + 0, 1, false );
                // Entry i starts at 6 + 2*NumRes + 6*i, which is 16 for the second of two entries.
                // Bytes z+2 and z+4 are the reserved zeros and are skipped.
                int	     tbl_id = GetInteger( dump, ( z + 1 ), 1, false );
                int	     file_id = GetInteger( dump, ( z + 3 ), 1, false );
                int	     assign = GetInteger( dump, ( z + 5 ), 1, false );
            
                TDescriptorEntry
                        que = new TDescriptorEntry( );
                que.mpx = mpx;
                que.tbl_id = tbl_id;
                que.assign = assign;
                que.file_id = file_id;
                
                lst.Add( que );
            }
            return( lst );
        }

        private int GetInteger( byte[] dump, long pos, int sz, bool signed )
        {
            return( TPackageResourceCounter.GetInteger( dump, pos, sz, signed ) );
        }
    
        /// <summary>
        /// One decoded entry, holding the same four values that CreateBinaryImage writes for each
        /// file element.
        /// </summary>
        public class TDescriptorEntry
        {
          public int    mpx;
          public int    tbl_id;
          public int    assign;
          public int    file_id;
        }

    }
}
