/*
 * Static helpers for XML (de)serialization of settings objects, array slicing and merging, file
 * and path handling, and thread culture, plus a FileSystemWatcher subclass that latches change
 * notifications. The XML loaders and the saver switch the current thread's culture to invariant
 * while serializing and restore it afterwards. The loaders swallow every failure and return the
 * caller's default object instead. Deserialization takes its type from the runtime type of that
 * default, so the default decides what is read.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using System.Threading;

namespace LandeTec
{
    public class Utils
    {
        /// <summary>
        /// new T() serves both as the fallback result and as the type sample for the serializer.
        /// </summary>
        public static T LoadXMLParams<T>( string cFileName ) where T : new( )
        {
            return( LoadXMLParams<T>( cFileName, new T( ) ) );
        }

        public static T LoadXMLParams<T>( string cFileName, T Default )
        {
            return( (T) LoadXMLParams2( cFileName, Default ) );
        }

        public static object LoadXMLParams( string cFileName, object Default )
        {
            return( LoadXMLParams2( cFileName, Default ) );
        }

        private static object LoadXMLParams2( string cFileName, object Default )
        {
            // Default is returned when the file is missing or any exception occurs. A null Default
            // makes Default.GetType() throw inside the try, so null comes back.
            object          res = Default;

            if ( !File.Exists( cFileName ) )
            {
                return( Default );
            }

            CultureInfo     oldCulture = Thread.CurrentThread.CurrentCulture;
            // Invariant culture keeps numbers and dates in the file independent of the user's
            // locale. It is restored after the finally block, which every path reaches because the
            // catch swallows all exceptions.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            XmlTextReader   reader = null;
            try
            {
                reader = new XmlTextReader( cFileName );
                // A null resolver stops the reader from fetching external DTDs or entities.
                reader.XmlResolver = null;
                XmlSerializer   serializer = new XmlSerializer( Default.GetType( ) );
                res = serializer.Deserialize( reader );
            }
            catch ( Exception )
            {
            }
            finally
            {
                if ( reader != null )
                {
                    reader.Close( );
                }
            }
            Thread.CurrentThread.CurrentCulture = oldCulture;
            return( res );
        }

        public static object LoadXMLParams( TextReader Data, object Default )
        {
            object          res = Default;

            // A null reader returns Default untouched, and the thread culture is never changed.
            if ( Data != null )
            {
                CultureInfo     oldCulture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                XmlTextReader   reader = null;
                try
                {
                    reader = new XmlTextReader( Data );
                    reader.XmlResolver = null;
                    XmlSerializer   serializer = new XmlSerializer( Default.GetType( ) );
                    res = serializer.Deserialize( reader );
                }
                catch ( Exception )
                {
                }
                finally
                {
                    if ( reader != null )
                    {
                        reader.Close( );
                    }
                }
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
            return( res );
        }

        public static int SaveXMLParams( string cFileName, object Params )
        {
            // Returns 1 on success and -1 when opening or serializing fails. Exceptions from
            // FileInfo or CreateDirectory are raised before the culture switch and propagate to
            // the caller.
            int             res = 0;
            FileInfo        fi = new FileInfo( cFileName );
            // Creates the target folder first so the writer can open the file; folders that
            // already exist are left alone.
            Directory.CreateDirectory( fi.DirectoryName );

            CultureInfo     oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            XmlTextWriter   writer = null;
            try
            {
                writer = new XmlTextWriter( cFileName, Encoding.UTF8 );
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 4;
                XmlSerializer   serializer = new XmlSerializer( Params.GetType( ) );
                serializer.Serialize( writer, Params );
                res = 1;
            }
            catch
            {
                res = -1;
            }
            finally
            {
                if ( writer != null )
                {
                    writer.Close( );
                }
            }
            Thread.CurrentThread.CurrentCulture = oldCulture;
            return( res );
        }

        public static void EnsureFilePathExist( string cFileName )
        {
            FileInfo        fi = new FileInfo( cFileName );
            // Tests the given name itself as a directory; otherwise it creates the parent folder
            // of cFileName. CreateDirectory does nothing when that folder already exists.
            if ( !Directory.Exists( cFileName ) )
            {
                Directory.CreateDirectory( fi.DirectoryName );
            }
        }

        public static void SetStandardCulture( )
        {
            // Installs en-US with 24-hour time patterns as both the format and the UI culture, for
            // the calling thread only; other threads keep their own culture.
            CultureInfo     ci = new CultureInfo( "en-US", false );
            ci.DateTimeFormat.ShortTimePattern = "HH:mm";
            ci.DateTimeFormat.LongTimePattern = "HH:mm:ss";
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }

        public static T[ ] ArrayPartialCopy<T>( T[ ] sourceArray, int RemoveStart, int RemoveCount )
        {
            // Returns a copy without the RemoveCount elements that start at RemoveStart. For
            // [a,b,c,d,e], start 1 and count 2, the result has length 3: a is copied, then d and e
            // are copied from index 3 to index 1, giving [a,d,e].
            T[ ]        res = new T[ sourceArray.Length - RemoveCount ];
            Array.Copy( sourceArray, 0, res, 0, RemoveStart );
            Array.Copy( sourceArray, RemoveStart + RemoveCount, res, RemoveStart, res.Length - RemoveStart );
            return( res );
        }

        public static T[ ] GetArraySubRange<T>( T[ ] sourceArray, int Start, int Count = -1 )
        {
            // Count -1 means "to the end". It, and any overlong count, is clamped to the elements
            // left after Start: with length 5, Start 3 and Count -1, Count becomes 5 and then 2,
            // returning items 3 and 4. A Start past the end drives Count negative; it is then set
            // to 0 and an empty array is returned.
            if ( Count == -1 )
            {
                Count = sourceArray.Length;
            }
            if ( Start + Count > sourceArray.Length )
            {
                Count = sourceArray.Length - Start;
            }
            if ( Count < 0 )
            {
                Count = 0;
            }
            T[ ]        res = new T[ Count ];
            if ( Count > 0 )
            {
                Array.Copy( sourceArray, Math.Max( Start, 0 ), res, 0, Count );
            }
            return( res );
        }

        public static T[ ] ArrayMerge<T>( T[ ] a1, T[ ] a2 )
        {
            // When either side is null the other array itself is returned, not a copy. Both null
            // gives null.
            if ( a2 == null )
            {
                return( a1 );
            }
            if ( a1 == null )
            {
                return( a2 );
            }
            T[ ]        res = new T[ a1.Length + a2.Length ];
            Array.Copy( a1, 0, res, 0, a1.Length );
            Array.Copy( a2, 0, res, a1.Length, a2.Length );
            return( res );
        }

        public static string[ ] GetFilesInDir( string cPath, string cPattern, bool bRecurse )
        {
            // A missing directory yields an empty array instead of an exception.
            if ( Directory.Exists( cPath ) )
            {
                if ( bRecurse )
                {
                    return( Directory.GetFiles( cPath, cPattern, SearchOption.AllDirectories ) );
                }
                return( Directory.GetFiles( cPath, cPattern ) );
            }
            return( new string[ 0 ] );
        }

        public static string[ ] GetFilesInDir( string cPath, string cPattern )
        {
            return( GetFilesInDir( cPath, cPattern, false ) );
        }

        public static string ReplaceExtension( string cFileName, string cNewExt )
        {
            FileInfo        fi = new FileInfo( cFileName );
            string          res = cFileName;
            // Strips FileInfo's extension, which includes the dot, and appends cNewExt as given,
            // so cNewExt needs its own dot. For example, "a/b.txt" with ".bin" becomes "a/b.bin",
            // and a name without an extension just gets the suffix.
            if ( fi.Extension.Length > 0 )
            {
                res = res.Substring( 0, res.Length - fi.Extension.Length );
            }
            res += cNewExt;
            return( res );
        }

        public static bool IsNullOrWhiteSpace( string value )
        {
            if ( value == null )
            {
                return( true );
            }
            if ( value.Trim( ).Length == 0 )
            {
                return( true );
            }
            return( false );
        }

        public class TCheckUpdateFile : FileSystemWatcher
        {
            /// <summary>
            /// Latched flag, set by Changed events on the watcher's thread and cleared by the
            /// polling caller, always under ChangedLock.
            /// </summary>
            private bool        FileHaveBeenChanged;
            private readonly object ChangedLock = new object( );

            public void SetFileName( string cFileName )
            {
                FileInfo        fi = new FileInfo( cFileName );
                // Starting as true makes the first HaveBeenChanged call after SetFileName return
                // true.
                FileHaveBeenChanged = true;
                Path = fi.DirectoryName;
                Filter = fi.Name;
                // Watches only this one file name in its folder, and only for last-write changes.
                NotifyFilter = NotifyFilters.LastWrite;
                Changed += new FileSystemEventHandler( OnChanged );
                EnableRaisingEvents = true;
            }

            public bool HaveBeenChanged( )
            {
                // Test-and-clear runs under the lock. Several change events between polls collapse
                // into one true, and an event arriving after the reset is reported on the next
                // call.
                lock ( ChangedLock )
                {
                    if ( FileHaveBeenChanged )
                    {
                        FileHaveBeenChanged = false;
                        return( true );
                    }
                }
                return( false );
            }

            /// <summary>
            /// Static handler. source is the watcher that raised the event, and it is cast back to
            /// reach that instance's flag.
            /// </summary>
            private static void OnChanged( object source, FileSystemEventArgs e )
            {
                TCheckUpdateFile    watcher = (TCheckUpdateFile) source;
                lock ( watcher.ChangedLock )
                {
                    watcher.FileHaveBeenChanged = true;
                }
            }
        }
    }
}
