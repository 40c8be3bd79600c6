/*
 * Provides general helpers for a WinForms application: a file watcher that callers poll for
 * changes, loading and saving objects as XML, array slicing and merging, path and file-name
 * utilities, menu separator tidying, calling delegates on a form's UI thread, and loading images.
 * The XML load and save methods switch the current thread to the invariant culture while they run
 * and then restore the previous culture, so numbers and dates are written and read the same way on
 * any machine. Loading never throws on a missing or unreadable file and returns the caller's
 * default instead. The menu helpers work together: SetMenuVisibility changes one item and then
 * calls HideMultipleSeparators on the collection that holds it.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Security.AccessControl;
using System.Text;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;

namespace LandeTec
{
  public class Utils
  {
    /// <summary>
    /// Watches one file for writes and lets a caller poll for them: the watcher's Changed event
    /// sets a flag, and HaveBeenChanged reads and clears that flag.
    /// </summary>
    public class TCheckUpdateFile : FileSystemWatcher
    {
      /// <summary>
      /// Set by the watcher event on a thread-pool thread and cleared by HaveBeenChanged; both
      /// sides lock on this watcher instance.
      /// </summary>
      private bool FileHaveBeenChanged;

      public void SetFileName(string cFileName)
      {
        FileInfo fi = new FileInfo(cFileName);
        // Starts as true, so the first HaveBeenChanged call after setup reports a change and the
        // caller loads the file once at the start.
        FileHaveBeenChanged = true;
        Path = fi.DirectoryName;
        Filter = fi.Name;
        // Only LastWrite changes raise the event; renames and attribute changes of the file are
        // not reported.
        NotifyFilter = NotifyFilters.LastWrite;
        Changed += new FileSystemEventHandler(OnChanged);
        EnableRaisingEvents = true;
      }

      public bool HaveBeenChanged()
      {
        // Test-and-clear under one lock, so a change raised between the check and the reset cannot
        // be lost. Each true result matches at least one write, but several writes between two
        // polls give only one true.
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

      /// <summary>
      /// Static handler that takes the watcher from the event source, so it locks the same object
      /// that HaveBeenChanged locks on.
      /// </summary>
      private static void OnChanged(object source, FileSystemEventArgs e)
      {
        lock (source)
        {
          ((TCheckUpdateFile)source).FileHaveBeenChanged = true;
        }
      }
    }

    public static T LoadXMLParams<T>(string cFileName) where T : new()
    {
      // For a reference type default(T) is null, so a new instance is built and used as the
      // fallback; a value type keeps its default value.
      T Default = default(T);
      if (Default == null) Default = new T();

      return LoadXMLParams<T>(cFileName, Default);
    }
    

    /// <summary>
    /// Loads XML file object 
    /// </summary>
    /// <param name="cFileName">XML stream or file name</param>
    /// <returns>Deserialized object of provided stream or Default if failed</returns>
    public static T LoadXMLParams<T>(string cFileName, T Default)
    {
      // The serializer type comes from Default.GetType(), so Default decides which type is read,
      // and it is also the result when loading fails.
      return (T) LoadXMLParams2(cFileName, Default);
    }

    /// <summary>
    /// Loads XML file object 
    /// </summary>
    /// <param name="cFileName">XML stream or file name</param>
    /// <returns>Deserialized object of provided stream or Default if failed</returns>
    public static object LoadXMLParams(string cFileName, object Default)
    {
      return (object) LoadXMLParams2(cFileName, Default);
    }

    /// <summary>
    /// Loads XML file object 
    /// </summary>
    /// <param name="cFileName">XML stream or file name</param>
    /// <returns>Deserialized object of provided stream or Default if failed</returns>
    private static object LoadXMLParams2(string cFileName, object Default)
    {
      object retObj = Default;

      // A missing file returns Default straight away, without changing the culture.
      if (!File.Exists(cFileName)) return Default;

      // The previous culture is saved here and restored after the try block; the catch swallows
      // every exception, so the restore is always reached.
      System.Globalization.CultureInfo tmpCIn = System.Threading.Thread.CurrentThread.CurrentCulture;
      System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
      XmlTextReader objXmlReader = null;
      try
      {
        objXmlReader = new XmlTextReader(cFileName);
        // A null resolver keeps the reader from loading external resources such as DTDs that the
        // XML refers to.
        objXmlReader.XmlResolver = null;
        XmlSerializer oDeserializer = new XmlSerializer(Default.GetType());
        // Any parse or type mismatch leaves retObj as Default, so callers cannot tell "file was
        // invalid" from "file held the defaults".
        retObj = oDeserializer.Deserialize(objXmlReader);
      }
      catch (Exception)
      {
      }
      finally 
      {
        if (objXmlReader != null) objXmlReader.Close();
      }

      System.Threading.Thread.CurrentThread.CurrentCulture = tmpCIn;
      return retObj;
    }

    /// <summary>
    /// Same as the file version but reads from an open TextReader. A null reader returns Default.
    /// Closing the XmlTextReader at the end also closes the TextReader it wraps.
    /// </summary>
    public static object LoadXMLParams(TextReader Data, object Default)
    {
      object retObj = Default;

      if (Data != null)
      {
        System.Globalization.CultureInfo tmpCIn = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

        XmlTextReader objXmlReader = null;
        try
        {
          objXmlReader = new XmlTextReader(Data);
          objXmlReader.XmlResolver = null;
          XmlSerializer oDeserializer = new XmlSerializer(Default.GetType());
          retObj = oDeserializer.Deserialize(objXmlReader);
        }
        catch (Exception)
        {
        }
        finally 
        {
          if (objXmlReader != null) objXmlReader.Close();
        }

        System.Threading.Thread.CurrentThread.CurrentCulture = tmpCIn;
      }
      return retObj;
    }

    /// <summary>
    /// Saves Params to XML file 
    /// </summary>
    /// <param name="cFileName">XML file name</param>
    /// <param name="Params">Object to serialize</param>
    /// <returns>1 when Saving was OK</returns>
    public static int SaveXMLParams(string cFileName, object Params)
    {
      int retVal = 0;

      FileInfo fi = new FileInfo(cFileName);
      // Runs before the try block, so a failure to create the folder is thrown to the caller
      // rather than returned as -1.
      Directory.CreateDirectory(fi.DirectoryName);

      System.Globalization.CultureInfo tmpCIn = System.Threading.Thread.CurrentThread.CurrentCulture;
      System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
      XmlTextWriter objXmlWriter = null;
      try
      {
        objXmlWriter = new XmlTextWriter(cFileName, System.Text.Encoding.UTF8);
        objXmlWriter.Formatting = Formatting.Indented;
        objXmlWriter.Indentation = 4;
        XmlSerializer Serializer = new XmlSerializer(Params.GetType());
        Serializer.Serialize(objXmlWriter, Params);

        // 1 is returned only after Serialize completes; any exception while writing gives -1, and
        // the writer is still closed in finally.
        retVal = 1;
      }
      catch (Exception)
      {
        retVal = -1;
      }
      finally
      {
        if (objXmlWriter != null) objXmlWriter.Close();
      }
      System.Threading.Thread.CurrentThread.CurrentCulture = tmpCIn;

      return retVal;
    }

    /// <summary>
    /// Creates the folder that would hold cFileName, so a later write to that path does not fail
    /// for want of a directory.
    /// </summary>
    public static void EnsureFilePathExist(string cFileName)
    {
      FileInfo fi = new FileInfo(cFileName);
      if (!Directory.Exists(cFileName)) Directory.CreateDirectory(fi.DirectoryName);
    }

    /// <summary>
    /// Only the calling thread is affected. Short and long time patterns use a 24-hour clock, e.g.
    /// 14:05 and 14:05:09, in place of en-US AM/PM.
    /// </summary>
    public static void SetStandardCulture()
    {
      System.Globalization.CultureInfo 
        objCIEnUs = new System.Globalization.CultureInfo("en-US", false);
      objCIEnUs.DateTimeFormat.ShortTimePattern = "HH:mm";
      objCIEnUs.DateTimeFormat.LongTimePattern = "HH:mm:ss";
      System.Threading.Thread.CurrentThread.CurrentCulture = objCIEnUs;
      System.Threading.Thread.CurrentThread.CurrentUICulture = objCIEnUs;
    }

    /// <summary>
    /// Returns a new array with RemoveCount elements taken out from RemoveStart. Example: length 5,
    /// RemoveStart 1, RemoveCount 2 gives length 3, made of element 0 followed by elements 3 and 4.
    /// </summary>
    public static T[] ArrayPartialCopy<T>(T[] sourceArray, int RemoveStart, int RemoveCount)
    {
      T[] destArray = new T[sourceArray.Length - RemoveCount];
      Array.Copy(sourceArray, 0, destArray, 0, RemoveStart);
      // The second copy takes what follows the removed block and fills the rest of the result,
      // starting at RemoveStart.
      Array.Copy(sourceArray, RemoveStart + RemoveCount, destArray, RemoveStart, destArray.Length - RemoveStart);
      return destArray;
    }

    /// <summary>
    /// Count -1 means "to the end". The count is clipped so the copy never runs past the source.
    /// Example: length 5, Start 3, Count -1 gives Count 5, clipped to 2, so elements 3 and 4 are
    /// returned.
    /// </summary>
    public static T[] GetArraySubRange<T>(T[] sourceArray, int Start, int Count = -1 )
    {
      if(Count == -1) Count = sourceArray.Length;

      if (Start + Count > sourceArray.Length) Count = sourceArray.Length - Start;
      // If Start is past the end the clipped count goes negative; it is raised to 0 and an empty
      // array is returned.
      if (Count < 0) Count = 0;
      T[] destArray = new T[Count];
      if (Count > 0) Array.Copy(sourceArray, Math.Max(Start, 0), destArray, 0, Count);
      return destArray;
    }

    /// <summary>
    /// Concatenates two arrays into a new one. When either array is null, the other array is
    /// returned as is, not a copy, so both nulls give null.
    /// </summary>
    public static T[] ArrayMerge<T>(T[] a1, T[] a2)
    {
      if (a2 == null) return a1;
      if (a1 == null) return a2;
      T[] retVal = new T[a1.Length + a2.Length];
      Array.Copy(a1, 0, retVal, 0, a1.Length);
      Array.Copy(a2, 0, retVal, a1.Length, a2.Length);
      return retVal;
    }

    public static string[] GetFilesInDir(string cPath, string cPattern, bool bRecurse)
    {
      // A missing directory gives an empty array instead of an exception. Recursion searches all
      // subfolders for the pattern.
      if (Directory.Exists(cPath))
        if (bRecurse)
          return Directory.GetFiles(cPath, cPattern, SearchOption.AllDirectories);
        else
          return Directory.GetFiles(cPath, cPattern);
      return new string[0];
    }

    public static string[] GetFilesInDir(string cPath, string cPattern)
    {
      return GetFilesInDir(cPath, cPattern, false);
    }

    /// <summary>
    /// The new extension should include its dot. Example: "a.txt" with ".xml" gives "a.xml";
    /// "readme" with ".bak" gives "readme.bak".
    /// </summary>
    public static string ReplaceExtension(string cFileName, string cNewExt)
    {
      FileInfo fi = new FileInfo(cFileName);
      string newFileName = cFileName;
      if (fi.Extension.Length > 0) newFileName = newFileName.Substring(0, newFileName.Length - fi.Extension.Length);
      newFileName += cNewExt;
      return newFileName;
    }

    /// <summary>
    /// Null, empty, or only whitespace (by string.Trim) all count as blank.
    /// </summary>
    public static bool IsNullOrWhiteSpace(string value)
    {
      if (value == null) return true;
      if (value.Trim().Length == 0) return true;

      return false;
    }

    /// <summary>
    /// Gives FullPathName relative to BasePath when it lies under it, or else its full absolute
    /// path. Example: base "C:\a", file "C:\a\b\c.txt" gives "b\c.txt". An empty base returns the
    /// input unchanged.
    /// </summary>
    public static string GetRelativePathTo(string BasePath, string FullPathName)
    {
      if (string.IsNullOrEmpty(BasePath)) return FullPathName;

      BasePath = Path.GetFullPath(BasePath);
      FullPathName = Path.GetFullPath(FullPathName);
      // The trailing backslash stops "C:\ab\x" from matching base "C:\a" as a prefix.
      if (!BasePath.EndsWith("\\")) BasePath += "\\";

      // The prefix test is case-sensitive, so paths that differ only in letter case are treated as
      // outside the base.
      if (FullPathName.StartsWith(BasePath))
      {
        return FullPathName.Substring(BasePath.Length);
      }

      return FullPathName;
    }

    /// <summary>
    /// Finds the control a context menu was opened on, from either the menu itself or one of its
    /// items.
    /// </summary>
    public static Control GetContextMenuTarget(object sender)
    {
      if (sender is ContextMenuStrip)
      {
        return ((ContextMenuStrip)sender).SourceControl;
      }

      if (sender is ToolStripItem)
      {
        ToolStripItem item = (ToolStripItem)sender;
        // Only items whose Owner is itself a ContextMenuStrip are resolved; for any other owner
        // the result is null.
        if (item.Owner is ContextMenuStrip)
        {
          ContextMenuStrip mmn = (ContextMenuStrip)item.Owner;
          return mmn.SourceControl;
        }
      }
      return null;
    }

    

    /// <summary>
    /// Makes each separator visible only if an available non-separator item appears since the
    /// previous separator or the start, so runs of separators collapse to one and a leading
    /// separator is hidden. Example: [Sep, A, Sep, Sep, B] shows only the second separator.
    /// </summary>
    public static void HideMultipleSeparators(ToolStripItemCollection mnu)
    {
      bool visible = false;
      int lastSep = -1;
      for (int i = 0; i < mnu.Count; i++)
      {
        if (mnu[i] is ToolStripSeparator)
        {
          // The flag is reset after each separator, so the next separator stays hidden unless a
          // real item comes between them.
          mnu[i].Visible = visible;
          visible = false;
          lastSep = i;
        }
        else
          if (mnu[i].Available) visible = true;
      }
      // A separator with no available item after it is trailing and is hidden here.
      if (!visible && lastSep >= 0) mnu[lastSep].Visible = visible;
    }

    public static void SetMenuVisibility(ToolStripMenuItem mnu, bool bVisible)
    {
      mnu.Visible = bVisible;
      // After the item's visibility changes, separators are recomputed in the parent drop-down, or
      // in the context menu when the item sits at its top level.
      if (mnu.OwnerItem is ToolStripMenuItem) HideMultipleSeparators(((ToolStripMenuItem)mnu.OwnerItem).DropDownItems);
      else if (mnu.Owner is ContextMenuStrip) HideMultipleSeparators(((ContextMenuStrip)mnu.Owner).Items);
    }

    /// <summary>
    /// Depth-first search by Name that descends into every ToolStripMenuItem's drop-down and
    /// returns the first match, or null.
    /// </summary>
    public static ToolStripItem GetMenuItemByName(ToolStripItemCollection mnuMenu, string cName)
    {
      foreach (ToolStripItem mi in mnuMenu)
      {
        if (mi.Name == cName) return mi;
        if (mi is ToolStripMenuItem)
        {
          ToolStripItem m = GetMenuItemByName(((ToolStripMenuItem)mi).DropDownItems, cName);
          if (m != null) return m;
        }
      }
      return null;
    }

    /// <summary>
    /// Calls delegate:
    /// 1. When the target is not a form or no invoke is required, it is simply invoked
    /// 2. When the target is a form requiring invoke, it is put into windows queue (Invoke) and executed serially
    /// </summary>
    public static object CallDelegateThreadSafe(Delegate method, params object[] args)
    {
      // A null delegate does nothing and returns null.
      if (method == null) return null;

      // Marshaling happens only when the delegate's target object is a Form; any other target,
      // including other controls, runs on the calling thread.
      if (method.Target is Form)
      {
        Form frm = (Form)method.Target;

        if (frm.InvokeRequired)
        {
          // Invoke blocks until the UI thread has run the delegate and returns its result.
          return frm.Invoke(method, args);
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

    /// <summary>
    /// Fire-and-forget version: no return value, and exceptions from a marshaled call do not reach
    /// this caller.
    /// </summary>
    public static void CallDelegateThreadSafeAsync(Delegate method, params object[] args)
    {
      if (method == null) return;

      if (method.Target is Form)
      {
        Form frm = (Form)method.Target;

        if (frm.InvokeRequired)
        {
          // BeginInvoke queues the call on the form's thread and returns at once; when no invoke
          // is needed the delegate runs synchronously instead.
          frm.BeginInvoke(method, args);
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
    /// Returns a copy of the image with no link to the file, or null if the file is missing or
    /// cannot be loaded.
    /// </summary>
    public static Image LoadImageFromFile(string fname)
    {
      try
      {
        if (File.Exists(fname))
        {
          Image objImage = Image.FromFile(fname);
          // Drawing into a new Bitmap and disposing the original releases the file handle that
          // Image.FromFile holds until disposal. The copy uses the default 32-bit ARGB format.
          Image newImage = new System.Drawing.Bitmap(objImage.Width, objImage.Height);
          Graphics graph = Graphics.FromImage(newImage);
          graph.DrawImage(objImage, 0, 0, objImage.Width, objImage.Height);
          graph.Dispose();
          objImage.Dispose(); objImage = null;
          return newImage;
        }
      }
      catch (Exception)
      {
      }
      return null;
    }


    public static void BringAppToTop(Process prc)
    {
      // Passes the process's main window handle to the user32 BringWindowToTop function.
      WinAPIFn.BringWindowToTop((int)prc.MainWindowHandle);
    }
  };


  /// <summary>
  /// P/Invoke declarations for user32 functions used by Utils.
  /// </summary>
  [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage")]
  class WinAPIFn
  {
      [DllImport("user32")]
      public static extern long BringWindowToTop(int hWnd);
  }
}
