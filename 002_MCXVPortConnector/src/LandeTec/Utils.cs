using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using System.Globalization;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;

namespace LandeTec
{
    public class Utils
    {
        /// <summary>
        /// Returns an object, either serialized from cFileName, or Default
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cFileName"></param>
        /// <returns></returns>
        public static T LoadXMLParams<T>(String cFileName) where T: new()
        {
            string Filename = cFileName;

            T def = default(T);
            if (def == null)
            {
                def = new T();
            }
            
            return LoadXMLParams<T>(Filename,def);
        }
        /// <summary>
        /// Returns an object, either serialized from cFileName, or Default
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cFileName"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static T LoadXMLParams<T>(String cFileName, T Default)
        {
            return (T)LoadXMLParams2(cFileName, Default);
        }

        /// <summary>
        /// Returns an object, either serialized from cFileName, or Default
        /// </summary>
        /// <param name="cFileName"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static Object LoadXMLParams(String cFileName, Object Default)
        {
            return LoadXMLParams2(cFileName, Default);
        }

        /// <summary>
        /// Returns an object, either serialized from cFileName, or Default
        /// </summary>
        /// <param name="cFileName"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        static Object LoadXMLParams2(String cFileName, Object Default)
        {
            Object Result = Default;

            if (!File.Exists(cFileName))
                return Default;


            CultureInfo oInvCult = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            XmlTextReader oStream = null;

            try
            {
                oStream = new XmlTextReader(cFileName);
                oStream.XmlResolver = null;
                XmlSerializer oSerializer = new XmlSerializer(Default.GetType());
                Result = oSerializer.Deserialize(oStream);
            }
            catch (Exception)
            {
                // Invalid Settings File - use defaults
            }
            finally
            {
                if (oStream != null)
                    oStream.Close();
            }

            Thread.CurrentThread.CurrentCulture = oInvCult;
            return Result;
        }
        public static object LoadXMLParams(TextReader Data, Object Default)
        {
            Object Result = Default;

            if (Data == null)
                return Default;

            CultureInfo oInvCult = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            XmlTextReader oStream = null;

            try
            {
                oStream = new XmlTextReader(Data);
                oStream.XmlResolver = null;
                XmlSerializer oSerializer = new XmlSerializer(Default.GetType());
                Result = oSerializer.Deserialize(oStream);
            }
            catch (Exception)
            {
                // Invalid Settings File - use defaults
            }
            finally
            {
                if (oStream != null)
                    oStream.Close();
            }

            Thread.CurrentThread.CurrentCulture = oInvCult;
            return Result;
        }


        /// <summary>
        /// Save Params into cFileName
        /// </summary>
        /// <param name="cFileName"></param>
        /// <param name="Params"></param>
        /// <returns></returns>
        public static int SaveXMLParams(string cFileName,Object Params)
        {
            int nResult = 0;

            FileInfo fil = new FileInfo(cFileName);
            Directory.CreateDirectory(fil.DirectoryName);

            CultureInfo oInvCult = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            XmlTextWriter ostream = null; 

            try 
            {    
                ostream = new XmlTextWriter(cFileName, Encoding.UTF8); 
                ostream.Formatting = Formatting.Indented;
                ostream.Indentation = 4;
                
                XmlSerializer oSerializer = new XmlSerializer(Params.GetType());
                oSerializer.Serialize(ostream, Params);
		        
                nResult = 1;
            }
            catch (Exception)
            {
                nResult = -1; 
            }
            finally
            {
                if (ostream != null) 
                    ostream.Close();
            }

	        Thread.CurrentThread.CurrentCulture = oInvCult;
            return nResult;
        }

        /// <summary>
        /// Ensure that the directory for cFileName exists
        /// </summary>
        /// <param name="cFileName"></param>
        public static void EnsureFilePathExist(string cFileName)
        {
            FileInfo fil = new FileInfo(cFileName);
            if (!Directory.Exists(cFileName))
                Directory.CreateDirectory(fil.DirectoryName);
        }


        /// <summary>
        /// Set standard culture for number input etc.
        /// </summary>
        public static void SetStandardCulture()
        {
            CultureInfo std = new CultureInfo("en-US", false);
            std.DateTimeFormat.ShortTimePattern = "HH:mm";
            std.DateTimeFormat.LongTimePattern = "HH:mm:ss";
            Thread.CurrentThread.CurrentCulture = std;
            Thread.CurrentThread.CurrentUICulture = std;
        }


        /// <summary>
        /// Copies the array, while removing RemoveCount items starting at RemoveStart
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="RemoveStart"></param>
        /// <param name="RemoveCount"></param>
        /// <returns></returns>
        public static T[] ArrayPartialCopy<T>(T[] sourceArray, int RemoveStart, int RemoveCount)
        {
            T[] Result = new T[sourceArray.Length - RemoveCount];
            Array.Copy(sourceArray, 0, Result, 0, RemoveStart);
            Array.Copy(sourceArray, RemoveStart + RemoveCount, Result, RemoveStart, Result.Length - RemoveStart);  
            return Result;
        }


        /// <summary>
        /// Obtains a subrange of a given array
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="Start"></param>
        /// <param name="Count"></param>
        /// <returns></returns>
        public static T[] GetArraySubRange<T>(T[] sourceArray, int Start, int Count = -1)
        {
            if (Start < 0)
            {
                Start = 0;
            }

            if (Count == -1)
            {
                Count = sourceArray.Length;
            }
            
            if (Start + Count > sourceArray.Length)
            {
                Count = sourceArray.Length - Start;
            }

            if (Count < 0)
            {
                Count = 0;
            }

            T[] Result = new T[Count];
            if (Count > 0)
                Array.Copy(sourceArray, Start, Result, 0, Count);

            return Result;
        }

        /// <summary>
        /// array constructor
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <returns></returns>
        public static T[] ArrayMerge<T>(T[] a1, T[] a2)
        {
            if (a2 == null)
                return a1;
            if (a1 == null)
                return a2;

            T[] Result = new T[a1.Length + a2.Length];
            Array.Copy(a1, 0, Result, 0, a1.Length);
            Array.Copy(a2, 0, Result, a1.Length, a2.Length);

            return Result;
        }

        /// <summary>
        /// Get files in a directory with a given pattern
        /// </summary>
        /// <param name="cPath"></param>
        /// <param name="cPattern"></param>
        /// <returns></returns>
        public static string[] GetFilesInDir(string cPath, string cPattern, bool bRecurse)
        {
            if (Directory.Exists(cPath))
            {
                if (bRecurse)
                    return Directory.GetFiles(cPath, cPattern, SearchOption.AllDirectories);
                else
                    return Directory.GetFiles(cPath, cPattern);
            }
            else
                return new string[0];
        }
        public static string[] GetFilesInDir(string cPath, string cPattern)
        {
            return GetFilesInDir(cPath, cPattern, false);
        }



        /// <summary>
        /// returns a new extension for the given file name
        /// </summary>
        /// <param name="cFileName"></param>
        /// <param name="cNewExt"></param>
        /// <returns></returns>
        public static string ReplaceExtension(string cFileName, string cNewExt)
        {
            FileInfo fil = new FileInfo(cFileName);
            
            string Result = cFileName;

            if (fil.Extension.Length > 0)
                Result = Result.Substring(0, Result.Length - fil.Extension.Length );
            Result += cNewExt;

            return Result;
        }



        /// <summary>
        /// Indicates whether a specified string is null, empty, or consists only of white-space characters.
        /// </summary>
        /// <param name="value">The string to test.</param>
        /// <returns></returns>
        public static bool IsNullOrWhiteSpace(string value)
        {
            if (value == null)
            {
                return true;
            }

            if (value.Trim().Length == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get the relative path from a base path
        /// </summary>
        /// <param name="BasePath"></param>
        /// <param name="FullPathName"></param>
        /// <returns></returns>
        public static string GetRelativePathTo(string BasePath, string FullPathName)
        {
            if (string.IsNullOrEmpty(BasePath))
            {
                return FullPathName;
            }

            BasePath = Path.GetFullPath(BasePath);
            FullPathName = Path.GetFullPath(FullPathName);
            if (!BasePath.EndsWith(@"\")) 
                BasePath += @"\";
            if (FullPathName.StartsWith(BasePath))
            {
                return FullPathName.Substring(BasePath.Length);
            }
            else
              return FullPathName;
        }

        /// <summary>
        /// Get control, for which a context menu was raised
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        public static Control GetContextMenuTarget(object sender)
        {
            if (sender is ContextMenuStrip)
                return ((ContextMenuStrip)sender).SourceControl;
            else if (sender is ToolStripItem)
            {
                ToolStripItem hItm = sender as ToolStripItem;
                if (hItm.Owner is ContextMenuStrip)
                {
                    ContextMenuStrip hCmenu = (ContextMenuStrip)hItm.Owner;
                    return hCmenu.SourceControl;
                }
            }
            return null;
        }

        /// <summary>
        /// Blendet alle Separatoren aus, die mehr als 1 mal in Folge kommen
        /// </summary>
        /// <param name="mnu"></param>
        public static void HideMultipleSeparators(ToolStripItemCollection mnu)
        {
            bool bLastVis = false;
            int lastPos = -1;
            for (int i = 0; i < mnu.Count; i++)
            {
                if (mnu[i] is ToolStripSeparator)
                {
                    mnu[i].Visible = bLastVis;
                    bLastVis = false;
                    lastPos = i;
                }
                else
                {
                    if (mnu[i].Available)
                        bLastVis = true;
                }
            }


            if (!bLastVis && lastPos >= 0)
            {
                mnu[lastPos].Visible = bLastVis;
            }
        }

        /// <summary>
        /// Set visibility of drop down menu
        /// </summary>
        /// <param name="mnu"></param>
        /// <param name="bVisible"></param>
        public static void SetMenuVisibility(ToolStripMenuItem mnu, bool bVisible)
        {
            mnu.Visible = bVisible;
            if (mnu.OwnerItem is ToolStripMenuItem)
            {
                HideMultipleSeparators(((ToolStripMenuItem)mnu.OwnerItem).DropDownItems);
            }
            else if (mnu.Owner is ContextMenuStrip)
            {
                HideMultipleSeparators(((ContextMenuStrip)mnu.Owner).Items);
            }
        }

        /// <summary>
        /// Get a menu item by name
        /// </summary>
        /// <param name="mnuMenu"></param>
        /// <param name="cName"></param>
        /// <returns></returns>
        public static ToolStripItem GetMenuItemByName(ToolStripItemCollection mnuMenu, string cName)
        {
            foreach (ToolStripItem hItem in mnuMenu)
            {
                if (hItem.Name == cName)
                {
                    return hItem;
                }
                else if (hItem is ToolStripMenuItem)
                {
                    ToolStripItem hSubIt = GetMenuItemByName(((ToolStripMenuItem)hItem).DropDownItems, cName);

                    if (hSubIt != null)
                        return hSubIt;
                }
            }
            return null;
        }

        /// <summary>
        /// Thread safe call wrapper for delegates
        /// </summary>
        /// <param name="method"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static object CallDelegateThreadSafe(Delegate method, params object[] args)
        {
            if (method == null)
            {
                return null;
            }

            // If target is a form, use InvokeRequired.
            // Otherwise, just invoke.
            // Anonymous methods don't fit this well,
            // so better just always use it.
            if (method.Target is Form)
            {
                Form targetForm = (Form)method.Target;
                if (targetForm.InvokeRequired)
                {
                    return targetForm.Invoke(method, args);
                }
                else
                {
                    return method.DynamicInvoke(args);
                }
            }
            else
            {
                return method.DynamicInvoke(args);
            }
        }

        public static void CallDelegateThreadSafeAsync(Delegate method, params object[] args)
        {
            if (method == null)
            {
                return;
            }

            // If target is a form, use InvokeRequired.
            // Otherwise, just invoke.
            // Anonymous methods don't fit this well,
            // so better just always use it.
            if (method.Target is Form)
            {
                Form targetForm = (Form)method.Target;
                if (targetForm.InvokeRequired)
                {
                    targetForm.BeginInvoke(method, args);
                }
                else
                {
                    method.DynamicInvoke(args);
                }
            }
            else
            {
                method.DynamicInvoke(args);
            }
        }

        /// <summary>
        /// Load an image from file. Contrary to Image.FromFile, the image stays writable and the file exclusive access isn't blocked.
        /// </summary>
        /// <param name="fname"></param>
        /// <returns></returns>
        public static Image LoadImageFromFile(string fname)
        {
            try
            {
                if (File.Exists(fname))
                {
                    Image hi = System.Drawing.Image.FromFile(fname);
                    Image im = new System.Drawing.Bitmap(hi.Width, hi.Height);
                    Graphics g = Graphics.FromImage(im);
                    g.DrawImage(hi, 0, 0, hi.Width, hi.Height);
                    g.Dispose();
                    hi.Dispose();
                    hi = null;

                    return im;

                }
            }
            catch(Exception)
            {

            }

            return null;
        }

        /// <summary>
        /// C# Object to check for FileUpdates
        /// EXAMPLE:
        /// class
        ///     Utils.TCheckUpdateFile _CheckFile = new Utils.TCheckUpdateFile();
        /// 
        /// _CheckFile.SetFileName(Filename);
        /// 
        /// if (_CheckFile.HaveBeenChanged())
        ///   something has changed.
        /// </summary>
        public class TCheckUpdateFile : FileSystemWatcher
        {
            private bool FileHaveBeenChanged = false;

            /// <summary>
            /// Register a new file to watch
            /// </summary>
            /// <param name="cFileName"></param>
            public void SetFileName(string cFileName)
            {
                FileInfo info = new FileInfo(cFileName);

                FileHaveBeenChanged = true;
                this.Path = info.DirectoryName;
                this.Filter = info.Name;
                this.NotifyFilter = NotifyFilters.LastWrite;
                this.Changed += new FileSystemEventHandler(OnChanged);

                // Begin watching.
                this.EnableRaisingEvents = true;
            }

            /// <summary>
            /// Check if the file has been updated
            /// </summary>
            /// <returns></returns>
            public bool HaveBeenChanged()
            {
                lock (this)
                {
                    if (FileHaveBeenChanged)
                    {
                        FileHaveBeenChanged = false;
                        return true;
                    }
                }
                return false;
            }

            private static void OnChanged(object source, FileSystemEventArgs e)
            {
                lock (source)
                {
                    ((TCheckUpdateFile)source).FileHaveBeenChanged = true;
                }
            }
        }

        /// <summary>
        /// Brings a process main window to top.
        /// </summary>
        /// <param name="prc"></param>
        public static void BringAppToTop(Process prc)
        {
            WinAPIFn.BringWindowToTop((int)prc.MainWindowHandle);
        }


    }

    class WinAPIFn
    {
        [DllImport("user32", EntryPoint="BringWindowToTop")]
        public static extern long BringWindowToTop(Int32 hWnd);
    }
}
