/*
 * Writes, removes and reads the Windows registry entries that make the shell open one file
 * extension with a given executable. Registration first removes earlier entries, then tries the
 * machine-wide class keys; if anything there throws, it falls back to per-user keys under
 * HKEY_CURRENT_USER. GetAssociation reads the same two places in the same order. The NoAdmin
 * variants hand the work to a helper executable beside the running assembly, quoting its arguments
 * through EscapeArgument, and call the in-process methods when the helper is absent.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace LandeTec
{
    public class TFileAssociation
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// cExt is expected with its leading dot, so ".nvm" gives the ProgID "app_for_nvm". It must
        /// be at least one character long, because Substring(1) runs outside any try and would
        /// throw to the caller.
        /// </summary>
        public static bool RegisterAppForExtension(String cExt, String cDescription, string application = null, int iIconID = 0)
        {
            if (string.IsNullOrEmpty(application)) application = Assembly.GetExecutingAssembly().Location;
            RemoveAppForExtension(cExt);
            // With application C:\x.exe and iIconID 0 this gives C:\x.exe",0, and the DefaultIcon
            // value below puts a quote in front of it to form "C:\x.exe",0.
            string cIconLocation = application + "\"," + iIconID;
            string appid = "app_for_" + cExt.Substring(1);

            // Try adding for all users
            try
            {
                // The extension's default value names the ProgID. Any exception in this block,
                // such as missing write access to the machine-wide classes, skips to the per-user
                // attempt.
                Registry.ClassesRoot.CreateSubKey(cExt).SetValue("", appid);
                using (RegistryKey assockey = Registry.ClassesRoot.CreateSubKey(appid))
                {
                    assockey.SetValue("", cDescription);
                    assockey.CreateSubKey("DefaultIcon").SetValue("", "\"" + cIconLocation);
                    // The shell puts the opened file's path in place of %1. Both parts are quoted
                    // so that paths with spaces stay single arguments.
                    assockey.CreateSubKey(@"shell\open\command").SetValue("", "\"" + application + "\" \"%1\"");
                }

                // Notifies the shell after the writes so that Explorer can pick up the new icon
                // and open command.
                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch (Exception) { }

            // Try adding for the current user
            try
            {
                // The per-user fallback stores the ProgID under the value name "a" and sets
                // MRUList to "a", making it the only listed choice.
                using (RegistryKey userkey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + cExt + @"\OpenWithList"))
                {
                    userkey.SetValue("a", appid);
                    userkey.SetValue("MRUList", "a");
                }
                using (RegistryKey userkey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + cExt + @"\OpenWithProgids"))
                {
                    // Only the value name carries the ProgID; its data is an empty binary value.
                    // GetAssociation reads the first name listed here.
                    userkey.SetValue(appid, new byte[0], RegistryValueKind.Binary);
                }
                using (RegistryKey userkey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + appid))
                {
                    userkey.SetValue("", cDescription);
                    userkey.CreateSubKey("DefaultIcon").SetValue("", "\"" + cIconLocation);
                    userkey.CreateSubKey(@"shell\open\command").SetValue("", "\"" + application + "\" \"%1\"");
                }
                using (RegistryKey userkey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\" + appid))
                {
                    userkey.SetValue("", cDescription);
                    userkey.CreateSubKey("DefaultIcon").SetValue("", "\"" + cIconLocation);
                    userkey.CreateSubKey(@"shell\open\command").SetValue("", "\"" + application + "\" \"%1\"");
                }

                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch (Exception) { }

            // Didn't succeed either
            return false;
        }


        /// <summary>
        /// Returns true once the per-user block completes, even if the machine-wide part failed or
        /// found nothing. It returns false when the FileExts key is missing, because Close on the
        /// null key throws into the outer catch.
        /// </summary>
        public static bool RemoveAppForExtension(String cExt)
        {
            string appid = "app_for_" + cExt.Substring(1);

            // Has been set in HKCR
            try
            {
                bool bFound = false;
                using (RegistryKey assockey = Registry.ClassesRoot.OpenSubKey(cExt, false))   // read-access
                {
                    if (assockey != null)
                    {
                        // Deletes whatever ProgID the extension currently names, which is not
                        // necessarily this class's "app_for_" ID.
                        object cName = assockey.GetValue("");
                        if ((cName is string) && ((string)cName != ""))
                        {
                            try
                            {
                                Registry.ClassesRoot.DeleteSubKeyTree((string)cName);
                            }
                            catch (Exception) { }
                        }
                        // bFound only records that the extension key exists. That key is deleted
                        // even when its ProgID was empty or could not be removed.
                        bFound = true;
                    }
                }
                if (bFound)
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(cExt);
                }
            }
            catch (Exception) { }


            // Has been set in HKCU
            try
            {
                using (RegistryKey userkey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts", true))
                {
                    try
                    {
                        userkey.DeleteSubKeyTree(cExt);
                    }
                    catch (Exception) { }
                    userkey.Close();
                    try
                    {
                        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\" + appid);
                    }
                    catch { }
                    try
                    {
                        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + appid);
                    }
                    catch { }
                }
                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch (Exception) { }

            // Didn't succeed either
            return false;
        }
        /// <summary>
        /// Returns the executable named in the open command of the extension's ProgID, or null when
        /// neither location yields a string command.
        /// </summary>
        public static string GetAssociation(String cExt)
        {
            using (RegistryKey assockeyclasses = Registry.ClassesRoot.OpenSubKey(cExt, false))   // read-access
            {
                if (assockeyclasses != null)
                {
                    object cName = assockeyclasses.GetValue("");
                    if ((cName is string) && ((string)cName != ""))
                    {
                        string aname = (string)cName + @"\shell\open\command";
                        using (RegistryKey keysub = Registry.ClassesRoot.OpenSubKey(aname, false))
                        {
                            if (keysub != null)
                            {
                                object o2 = keysub.GetValue("");
                                if (o2 is string)
                                {
                                    string c = (string)o2;

                                    // Return full FileName, without "..."
                                    if (c.Length > 2 && c.StartsWith("\""))
                                    {
                                        int i = c.IndexOf('"', 1);
                                        if (i >= 0) c = c.Substring(1, i - 1);
                                    }
                                    return c;
                                }
                            }
                        }
                    }
                    assockeyclasses.Close();
                }
            }
            using (RegistryKey assockeyuser = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + cExt + @"\OpenWithProgids", false))
            {
                if (assockeyuser != null)
                {
                    object cName = null;
                    string[] names = assockeyuser.GetValueNames();
                    // Only the first value name is tried, in whatever order the registry returns
                    // the names.
                    if (names != null && names.Length >= 1) cName = names[0];
                    if ((cName is string) && ((string)cName != ""))
                    {
                        string aname = (string)cName + @"\shell\open\command";
                        using (RegistryKey keysub = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + aname, false))
                        {
                            if (keysub != null)
                            {
                                object o2 = keysub.GetValue("");
                                if (o2 is string)
                                {
                                    string c = (string)o2;

                                    // Return full FileName, without "..."
                                    if (c.Length > 2 && c.StartsWith("\""))
                                    {
                                        int i = c.IndexOf('"', 1);
                                        if (i >= 0) c = c.Substring(1, i - 1);
                                    }
                                    return c;
                                }
                            }
                        }
                    }
                    assockeyuser.Close();
                }
            }
            return null;
        }

        /// <summary>
        /// Blocks until the helper exits. For ".nvm", "My files", C:\x.exe and icon 0 the command
        /// line is -add nvm "My files" "C:\x.exe" 0. Only a positive exit code counts as success.
        /// </summary>
        public static bool RegisterAppForExtensionNoAdmin(String cExt, String cDescription, string application = null, int iIconID = 0)
        {
            string helpertool = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\RegisterFileExt.exe";
            if (!File.Exists(helpertool)) return RegisterAppForExtension(cExt, cDescription, application, iIconID);

            if (string.IsNullOrEmpty(application)) application = Assembly.GetExecutingAssembly().Location;
            Process process = Process.Start(helpertool, @"-add " + cExt.Substring(1) + " \"" + EscapeArgument(cDescription) + "\" \"" +
                EscapeArgument(application) + "\" " + iIconID);
            process.WaitForExit();
            if (process.ExitCode > 0) return true; else return false;
        }

        public static bool RemoveAppForExtensionNoAdmin(String cExt)
        {
            string helpertool = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\RegisterFileExt.exe";
            if (!File.Exists(helpertool)) return RemoveAppForExtension(cExt);
            // For ".nvm" this runs the helper with -del nvm.
            Process process = Process.Start(helpertool, "-del " + cExt.Substring(1));
            process.WaitForExit();
            if (process.ExitCode > 0) return true; else return false;
        }

        // Escapes a value for use inside a double-quoted command line argument
        private static string EscapeArgument(string value)
        {
            // An empty result becomes an empty argument inside the caller's quotes.
            if (string.IsNullOrEmpty(value)) return "";
            // Backslashes directly before a quote are doubled and the quote is escaped, as Windows
            // command-line parsing expects. So a"b becomes a\"b, and a\"b becomes a\\\"b.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they don't escape the closing quote the caller
            // appends: C:\dir\ becomes C:\dir\\.
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }
    }
}
