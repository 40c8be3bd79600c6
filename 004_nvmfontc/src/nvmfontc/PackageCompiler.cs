/*
 * Builds a package by running npackage.exe with a generated command line of "-add prefix.id:file"
 * items, plus a binary descriptor written to desc.bin in the current directory. Compile walks a
 * package XML element by element: it assigns file and table ids, compiles text sources through
 * TextCompiler, and accumulates both the command line and the descriptor XML. It then hands the
 * descriptor to DescrCompiler before starting npackage. CompileFromDescr starts from an existing
 * descriptor XML, compiles it to desc.bin, and adds its app and file entries. Both return 1 on
 * success and -1 when npackage cannot start or exits non-zero, and rethrow parse failures as
 * XmlException with the reader's line number.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using LandeTec;

namespace nvmfontc
{
class PackageCompiler
{

    public int Compile( string InputFile, string OutputFile )
    {
        // Each flag marks that the first element of its kind was seen. A second app throws, while
        // later ui, grp or font elements lose the fixed default id and fall through to lookup or
        // auto-assignment.
        bool                    appFlag = false, uiFlag = false, grpFlag = false, fontFlag = false;

        // Next auto-assigned file id, written as two hex digits; GetNextFileID advances it.
        int                     currId = 0x10;

        string                  descr = "";
        string                  cmdLine = "";

        // The descriptor is always the first item, under 5FFF.fe. desc.bin is the name
        // DescrCompiler writes to later, relative to the working directory npackage is started in.
        cmdLine = "-pk " + OutputFile + " -add 5FFF.fe:desc.bin";

        //xml

        using ( XmlTextReader textReader = new XmlTextReader( InputFile ) )
        {
            textReader.XmlResolver = null;
            try
            {
                // Stays 0 until the package start tag is seen, then 1 until its end tag. Only
                // elements met in state 1 become items, at any nesting depth.
                int             state = 0;

                while ( textReader.Read( ) )
                {
                    switch ( textReader.NodeType )
                    {
                        case XmlNodeType.Element:
                        {
                            if ( ( state == 0 ) && ( textReader.Name == "package" ) )
                            {
                                state = 1;
                            }
                            else
                            {
                                if ( state == 1 )
                                {
                                    string      cDescEntry = "";
                                    string      filePk = "";
                                    string      fontLoc = null;
                                    string      assignType = textReader.GetAttribute( "assign_type" );
                                    string      fileName = textReader.GetAttribute( "file_name" );
                                    string      fileId = textReader.GetAttribute( "file_id" );
                                    string      tblId = textReader.GetAttribute( "tbl_id" );
                                    string      mpx = textReader.GetAttribute( "mpx" );

                                    // mpx falls back to the lang attribute, then to "0".
                                    if ( mpx == null )
                                    {
                                        mpx = textReader.GetAttribute( "lang" );
                                        if ( mpx == null )
                                        {
                                            mpx = "0";
                                        }
                                    }

                                    // file_name is checked against the current directory before
                                    // the element kind is known, so even an unknown element naming
                                    // a missing file stops the build.
                                    if ( ( fileName != null ) && ( !File.Exists( fileName ) ) )
                                    {
                                        throw new XmlException( "File does not exist (" + fileName + ")", null, textReader.LineNumber, 1 );
                                    }

                                    // The app always gets id 02 and no descriptor entry. It is
                                    // added later under the 1F50 prefix instead of 5FFF.
                                    if ( textReader.Name == "app" )
                                    {
                                        if ( appFlag )
                                        {
                                            throw new XmlException( "Main application already added", null, textReader.LineNumber, 1 );
                                        }
                                    
                                        fileId = "02";
                                        appFlag = true;
                                        tblId = null;
                                    }
                                    else if ( ( textReader.Name == "ui" ) || ( textReader.Name == "remote_ui" ) )
                                    {
                                        // Only the first ui element without file_id gets the fixed
                                        // id: 07 for remote_ui, 21 for ui. A second plain ui
                                        // without file_id reaches the lookup below and gets an
                                        // auto id such as 10.
                                        if ( !uiFlag && ( fileId == null ) )
                                        {
                                            fileId = ( textReader.Name == "remote_ui" ) ? "07" : "21";
                                        }
                                        if ( tblId == null )
                                        {
                                            tblId = "7";
                                        }
                                        uiFlag = true;
                                    }
                                    else if ( textReader.Name == "grp" )
                                    {
                                        if ( !grpFlag && ( fileId == null ) )
                                        {
                                            fileId = "06";
                                        }
                                        if ( tblId == null )
                                        {
                                            tblId = "6";
                                        }
                                        grpFlag = true;
                                    }
                                    else if ( textReader.Name == "font" )
                                    {
                                        if ( !fontFlag && ( fileId == null ) )
                                        {
                                            fileId = "01";
                                        }
                                        if ( tblId == null )
                                        {
                                            tblId = "1";
                                        }
                                        fontFlag = true;
                                    }
                                    else if ( textReader.Name == "file" )
                                    {
                                        //generic file; do nothing
                                    }
                                    else if ( textReader.Name == "text" )
                                    {
                                        // A text element compiles its src string table to
                                        // file_name. Without file_name, the output is src with its
                                        // extension replaced by .bin, so texts/menu.xml becomes
                                        // texts/menu.bin. Its chars file defaults to the font path
                                        // with a .def extension.
                                        if ( tblId == null )
                                        {
                                            tblId = "4";
                                        }
                                        fontLoc = textReader.GetAttribute( "font" );
                                        string      fileSrc = textReader.GetAttribute( "src" );
                                        if ( fileName == null )
                                        {
                                            FileInfo  fi = new FileInfo( fileSrc );
                                            fileName = fileSrc.Replace( fi.Extension, ".bin" );
                                        }
                                        string      fileCF = textReader.GetAttribute( "chars_file" );
                                        if ( ( fileCF == null ) && ( fontLoc != null ) )
                                        {
                                            FileInfo  fi = new FileInfo( fontLoc );
                                            fileCF = fontLoc.Replace( fi.Extension, ".def" );
                                        }
                                        string      fileCF2 = textReader.GetAttribute( "used_chars_file" );
                                        if ( Program.DebugMode )
                                        {
                                            Console.WriteLine( "compiling text: " + fileSrc + " to " + fileName );
                                        }
                                        TextCompiler      	textCompiler = new TextCompiler( );

                                        // With used_chars_file, the chars file is first copied
                                        // over that name and its attributes are reset to Normal.
                                        // The copy, not the source chars file, is handed to the
                                        // compiler, with UpdateCF set.
                                        if ( fileCF2 != null )
                                        {
                                            File.Copy( fileCF, fileCF2, true );
                                            fileCF = fileCF2;
                                            File.SetAttributes( fileCF, FileAttributes.Normal );
                                            textCompiler.UpdateCF = true;
                                        }
                                        if ( fileCF != null )
                                        {
                                            textCompiler.CharFile = fileCF;
                                        }
                                        // A negative compiler result ends Compile at once with
                                        // that value, before any descriptor or package is
                                        // produced.
                                        int         res = textCompiler.CompileStringTable( fileSrc, fileName );
                                        if ( res < 0 )
                                        {
                                            return( res );
                                        }


                                        // Without a font attribute, a table 1 entry with file id 1
                                        // and assign type 2 is added ahead of this element's own
                                        // entry, with no newline between them.
                                        if ( fontLoc == null )
                                        {
                                            descr += "<file tbl_id=\"1\" mpx=\"" + mpx + "\" file_id=\"1\" assign_type=\"2\" />";
                                        }
                                    }
                                    else
                                    {
                                        // Unknown element names produce no file item, and their
                                        // null tblId means no descriptor entry.
                                        fileName = null;
                                        fileId = "00";
                                        tblId = null;
                                    }

                                    // If no id is known yet, a file already on the command line
                                    // reuses its id; otherwise the next auto id is taken. So the
                                    // same file_name listed twice shares one id.
                                    if ( fileId == null )
                                    {
                                        fileId = GetPackageFileID( cmdLine, fileName );
                                        if ( fileId == null )
                                        {
                                            fileId = currId.ToString( "X2" );
                                            currId = GetNextFileID( currId );
                                        }

                                    }

                                    if ( fileName != null )
                                    {
                                        // Any element whose id ends up as 02 is packaged under
                                        // 1F50, just like the app.
                                        if ( fileId == "02" )
                                        {
                                            filePk = " -add 1F50.02:" + fileName;
                                        }
                                        else
                                        {
                                            filePk = " -add 5FFF." + fileId + ":" + fileName;
                                        }
                                    }

                                    if ( tblId != null )
                                    {
                                        // assign_type is written only when present and non-empty.
                                        // A null fileName ends up as file_name="" because string
                                        // concatenation treats null as empty.
                                        if ( !string.IsNullOrEmpty( assignType ) )
                                        {
                                            assignType = " assign_type=\"" + assignType + "\"";
                                        }
                                        cDescEntry = "<file tbl_id=\"" + tblId + "\" mpx=\"" + mpx + "\" file_id=\"" + fileId + "\" file_name=\"" + fileName + "\"" + assignType + " />";
                                    }

                                    // Skips an item already on the command line. An empty filePk
                                    // is never appended either, since IndexOf of an empty string
                                    // returns 0.
                                    if ( cmdLine.IndexOf( filePk ) < 0 )
                                    {
                                        cmdLine += filePk;
                                    }

                                    // The text's font gets its own table 1 entry. It reuses the id
                                    // of a font path already packaged, or else takes a new auto id
                                    // and adds the font file.
                                    if ( fontLoc != null )
                                    {
                                        fileId = GetPackageFileID( cmdLine, fontLoc );
                                        if ( fileId == null )
                                        {
                                            fileId = currId.ToString( "X2" );
                                            currId = GetNextFileID( currId );

                                            filePk = " -add 5FFF." + fileId + ":" + fontLoc + " ";
                                            cmdLine += filePk;
                                        }

                                        cDescEntry += "<file tbl_id=\"1\" mpx=\"" + mpx + "\" file_id=\"" + fileId + "\" file_name=\"" + fontLoc + "\" />";
                                    }

                            

                                    if ( cDescEntry.Length > 0 )
                                    {
                                        descr += cDescEntry + "\n";
                                    }

                                }
                            }
                            break;
                        }
                        case XmlNodeType.EndElement:
                        {
                            if ( ( state == 1 ) && ( textReader.Name == "package" ) )
                            {
                                state = 0;
                            }
                            break;
                        }
                    }
                    // Checked after every node. Because GetNextFileID jumps from 0x1F to 0x50,
                    // auto ids run 0x10–0x1F and then 0x50–0x7F. currId holds the next id, so the
                    // error is raised once 0x7F has been handed out.
                    if ( ( ( currId >= 0x20 ) && ( currId <= 0x2f ) ) || (  ( currId >= 0x40 ) && ( currId <= 0x4f ) ) || ( currId >= 0x80 ) )
                    {
                        throw new XmlException( "Auto-generated node id out of range", null, textReader.LineNumber, 1 );
                    }
                }
            }
            catch( Exception ex )
            {
                // Every failure inside the loop, including the XmlExceptions thrown above and
                // TextCompiler errors, is rethrown as an XmlException. Its message is the full
                // ToString of the original, and its line is the reader's current line.
                throw new XmlException( ex.ToString( ), null, textReader.LineNumber, 1 );
            }
        }

        // Debug output strips the XML markup and quotes from the descriptor and prints one entry
        // per line, with the file name after an arrow.
        if ( Program.DebugMode )
        {
            string      cDesc = descr;
            cDesc = cDesc.Replace( " />\u003Cfile ", "\n " );
            cDesc = cDesc.Replace( "\u003Cfile ", " " );
            cDesc = cDesc.Replace( " />", "" );
            cDesc = cDesc.Replace( "\"", "" );
            cDesc = cDesc.Replace( " file_name=", " -> " );
            System.Console.WriteLine( "\nCreating descriptor:\n" + cDesc );
        }

        // Wrapping in resources/descriptor_file matches the descriptor_file/file path that
        // DescrCompiler selects from the document element.
        descr = "<resources><descriptor_file>\n" + descr + "\n</descriptor_file></resources>";
        DescrCompiler   DescrCompiler = new DescrCompiler( );
        TextReader      textr = new StringReader( descr );
        XmlDocument     doc = new XmlDocument( );
        doc.Load( textr );
        // Writes the checksummed desc.bin in the current directory, which is the file the first
        // -add item names.
        int             res2 = DescrCompiler.Compile( doc, "desc.bin" );

        if ( res2 < 0 )
        {
            return( res2 );
        }

        Process         npackageProcess = new System.Diagnostics.Process( );
        // npackage.exe is looked up next to this program. If it is missing, only a message is
        // printed, and the failing Start below then returns -1.
        npackageProcess.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "npackage.exe";
        if ( !File.Exists( npackageProcess.StartInfo.FileName ) )
        {
            Console.WriteLine( "\nERROR: can't find npackage.exe" );
        }
        npackageProcess.StartInfo.Arguments = cmdLine;
        npackageProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
        // Output is read to the end before WaitForExit so the child cannot block on a full output
        // pipe, and is then echoed to the console.
        npackageProcess.StartInfo.RedirectStandardOutput = true;
        npackageProcess.StartInfo.UseShellExecute = false;

        if ( Program.DebugMode )
        {
            string      cmds = cmdLine;
            cmds = cmds.Replace( "-pk " + OutputFile, "" );
            cmds = cmds.Replace( " -add ", "\n " );
            cmds = cmds.Replace( ":", " -> " );
            Console.WriteLine( "\nCreating package:" + cmds );
        }

        try
        {
            npackageProcess.Start( );
            string     line = npackageProcess.StandardOutput.ReadToEnd( );
            npackageProcess.WaitForExit( );
            System.Console.Write( line );
        }
        catch ( System.Exception )
        {
            Console.WriteLine( "\nCan't run npackage.exe" );
            return ( -1 );
        }

        // A non-zero npackage exit code is reported as -1, otherwise 1.
        if ( npackageProcess.ExitCode != 0 )
        {
            return ( -1 );
        }
        else
        {
            return ( 1 );
        }
    }

    //return next file id, skipping the reserved range 20-2f

    private int GetNextFileID( int CurrID )
    {
        CurrID++;
        // From 0x1F the next id would be 0x20, so it jumps straight to 0x50.
        if ( ( CurrID >= 0x20 ) && ( CurrID <= 0x2f ) )
        {
            CurrID = 0x50;
        }
        return ( CurrID );
    }

    private string GetPackageFileID( string cmdline, string file )
    {
        // Searches for ":file " in the command line with a space appended, so the last item
        // matches too, and returns the two characters before the colon. For "-add
        // 5FFF.12:font.fnt" and font.fnt it returns "12"; a match on the app item yields "02".
        int     i = ( cmdline + " " ).IndexOf( ":" + file + " " );
        if ( i < 0 )
        {
            return null;
        }
        return ( cmdline.Substring( i - 2, 2 ) );
    }

    public int CompileFromDescr( string InputFile, string OutputFile )
    {
        DescrCompiler       DescrCompiler = new DescrCompiler( );
        // The descriptor file is compiled to desc.bin before its entries are scanned for package
        // items.
        int                 res = DescrCompiler.Compile( InputFile, "desc.bin" );

        if ( res < 0 ) return( res );

        string              cmdLine = "";
        cmdLine = "-pk " + OutputFile + " -add 5FFF.fe:desc.bin";

        using ( XmlTextReader textReader = new XmlTextReader( InputFile ) )
        {
            textReader.XmlResolver = null;
            try
            {
                int     state = 0;

                while( textReader.Read( ) )
                {
                    switch ( textReader.NodeType )
                    {
                        case XmlNodeType.Element:
                        {
                            // Same state scheme as Compile, keyed on descriptor_file.
                            if ( ( state == 0 ) && ( textReader.Name == "descriptor_file" ) )
                            {
                                state = 1;
                            }
                            else
                            {
                                if ( state == 1 )
                                {
                                    string        fileName = textReader.GetAttribute( "file_name" );
                                    if ( fileName != null )
                                    {
                                        // Only app and file elements with a file_name become
                                        // items: app uses 1F50.02, and file uses its own file_id
                                        // attribute text as the id. DescrCompiler selects only
                                        // file elements, so an app here is packaged but gets no
                                        // descriptor entry.
                                        if ( ( textReader.Name == "app" ) || ( textReader.Name == "file" ) )
                                        {
                                            if ( !File.Exists( fileName ) )
                                            {
                                                throw new XmlException( "File does not exist (" + fileName + ")", null, textReader.LineNumber, 1 );
                                            }
                                            string        filePk = "";
                                            if ( textReader.Name == "app" )
                                            {
                                                filePk = " -add 1F50.02:" + fileName + " ";
                                            }
                                            else if ( textReader.Name == "file" )
                                            {
                                                filePk = " -add 5FFF." + textReader.GetAttribute( "file_id" ) + ":" + fileName + " ";
                                            }
                                            // Items here carry a trailing space, and an identical
                                            // item is added only once.
                                            if ( cmdLine.IndexOf( filePk ) < 0 )
                                            {
                                                cmdLine += filePk;
                                            }
                                        }
                                     }
                                }
                            }
                            break;
                        }
                        case XmlNodeType.EndElement:
                        {
                            if ( ( state == 1 ) && ( textReader.Name == "descriptor_file" ) )
                            {
                                state = 0;
                            }
                            break;
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                throw new XmlException( ex.ToString( ), null, textReader.LineNumber, 1 );
            }
        }

        // Here no existence check or message comes before the start; any start failure just
        // returns -1.
        Process         npackageProcess = new System.Diagnostics.Process( );
        npackageProcess.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "npackage.exe";
        npackageProcess.StartInfo.Arguments = cmdLine;
        npackageProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
        npackageProcess.StartInfo.RedirectStandardOutput = true;
        npackageProcess.StartInfo.UseShellExecute = false;

        try
        {
            npackageProcess.Start( );
            string      line = npackageProcess.StandardOutput.ReadToEnd( );
            npackageProcess.WaitForExit( );
            System.Console.Write( line );
        }
        catch ( System.Exception )
        {
            return ( -1 );
        }
        if ( npackageProcess.ExitCode != 0 )
        {
            return ( -1 );
        }
        else
        {
            return ( 1 );
        }
    }
}

}
