/*
 * Reads and writes key/value pairs in one INI file through the Win32 private-profile calls. Typed
 * wrappers sit on top of the SetINIString/GetINIString pair. OpenFile must run first, either
 * directly or through the path constructor, to fill path, which every call shares. The numeric,
 * bool and double getters all go through GetINIString and fall back to a caller default when the
 * value is empty or does not parse. GetSections bypasses the API and scans the file text itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;

namespace LandeTec
{
    public class TIniFile
    {
        /// <summary>
        /// Full file path handed to every profile call. It stays null when the parameterless
        /// constructor is used and OpenFile is never called.
        /// </summary>
        public string       path;

        [ DllImport( "kernel32" ) ]
        private static extern long WritePrivateProfileString( string section, string key, string val, string filePath );

        [ DllImport( "kernel32" ) ]
        private static extern int GetPrivateProfileString( string section, string key, string def, StringBuilder retVal, int size, string filePath );

        public TIniFile( )
        {
        }

        public TIniFile( string INIPath )
        {
            OpenFile( INIPath );
        }

        public void OpenFile( string INIPath )
        {
            // A colon at index 1 or 2 (as in C:\a.ini), or a leading slash or backslash, counts as
            // rooted and the path is kept as given. Anything else, such as cfg.ini, becomes
            // CurrentDirectory + "/cfg.ini", so the profile calls always get a full path.
            if ( ( INIPath.Length > 1 && INIPath.IndexOf( ":", 1, Math.Min( 2, INIPath.Length - 1 ) ) > 0 ) || INIPath.StartsWith( "\\" ) || INIPath.StartsWith( "/" ) )
            {
                path = INIPath;
                return;
            }
            path = Environment.CurrentDirectory + "/" + INIPath;
        }

        public void SetINIString( string Section, string Key, string Value )
        {
            WritePrivateProfileString( Section, Key, Value, path );
        }

        public string GetINIString( string Section, string Key )
        {
            // A missing key yields the empty default. Values longer than the 255-char buffer come
            // back truncated to fit it.
            StringBuilder   temp = new StringBuilder( 255 );
            GetPrivateProfileString( Section, Key, "", temp, 255, path );
            return( temp.ToString( ) );
        }

        public void SetINILong( string Section, string Key, long Value )
        {
            SetINIString( Section, Key, Value.ToString( ) );
        }

        public long GetINILong( string Section, string Key )
        {
            return( GetINILong( Section, Key, 0 ) );
        }

        public long GetINILong( string Section, string Key, long Default )
        {
            string      val = GetINIString( Section, Key );
            // Empty (missing) and non-numeric values both yield Default; for example "12x" gives
            // Default rather than 12.
            if ( val != "" )
            {
                long        res;
                if ( long.TryParse( val, out res ) )
                {
                    return( res );
                }
            }
            return( Default );
        }

        public string GetINIString( string Section, string Key, string Default )
        {
            string      val = GetINIString( Section, Key );
            // A key stored with an empty value cannot be told apart from a missing one, so both
            // return Default.
            if ( val != "" )
            {
                return( val );
            }
            return( Default );
        }

        public void SetINIInt( string Section, string Key, int Value )
        {
            SetINIString( Section, Key, Value.ToString( ) );
        }

        public int GetINIInt( string Section, string Key )
        {
            return( GetINIInt( Section, Key, 0 ) );
        }

        public int GetINIInt( string Section, string Key, int Default )
        {
            return( (int) GetINILong( Section, Key, Default ) );
        }

        public double GetINIDouble( string Section, string Key, double Default )
        {
            string      val = GetINIString( Section, Key, null );
            if ( string.IsNullOrEmpty( val ) )
            {
                return( Default );
            }
            // The fixed en-US culture makes a '.' decimal separator parse the same under any
            // thread culture. SetINIDouble writes with the same culture, so values round-trip.
            CultureInfo     ci = new CultureInfo( "en-US", false );
            double          res = 0;
            if ( double.TryParse( val, NumberStyles.Float, ci, out res ) )
            {
                return( res );
            }
            return( Default );
        }

        public void SetINIDouble( string Section, string Key, double Val )
        {
            CultureInfo     ci = new CultureInfo( "en-US", false );
            SetINIString( Section, Key, Val.ToString( ci ) );
        }

        public void SetINIBool( string Section, string Key, bool Value )
        {
            // Stored as 1 or 0. GetINIBool treats any non-zero integer as true, and a missing or
            // non-numeric value as Default.
            SetINIInt( Section, Key, Value ? 1 : 0 );
        }

        public bool GetINIBool( string Section, string Key, bool Default )
        {
            return( GetINIInt( Section, Key, Default ? 1 : 0 ) != 0 );
        }

        public string[ ] GetSections( )
        {
            List<string>    lst = new List<string>( );
            // A missing file yields an empty array. Each trimmed line starting with '['
            // contributes its text minus the first and last character, so "[Main]" gives "Main".
            if ( File.Exists( path ) )
            {
                foreach ( string line in File.ReadAllLines( path ) )
                {
                    string      s = line.Trim( );
                    if ( s.StartsWith( "[" ) )
                    {
                        lst.Add( s.Substring( 1, s.Length - 2 ) );
                    }
                }
            }
            return( lst.ToArray( ) );
        }
    }
}
