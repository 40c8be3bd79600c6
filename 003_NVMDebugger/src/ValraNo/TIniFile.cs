/*
 * Reads and writes INI values through the Windows profile-string functions, with long, int and
 * bool wrappers layered over string access. OpenFile sets path, which every accessor passes to the
 * native calls, so it must be called first. GetSections reads the file text directly instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace ValraNo
{
    public class TIniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,string key, string val,string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,string key, string def, StringBuilder retVal, int size, string filePath);

        public void OpenFile(string INIPath)
        {
            // Treats the name as absolute when a colon sits at index 1 or 2, or it starts with a
            // slash or backslash; "C:\a.ini" is kept, while "cfg.ini" becomes the current
            // directory plus "/cfg.ini".
            if ((INIPath.Length > 1 && INIPath.IndexOf(":", 1, Math.Min(2, INIPath.Length - 1)) > 0) || INIPath.StartsWith("\\") || INIPath.StartsWith("/"))
            {
                path = INIPath;
            }
            else
            {
                path = System.Environment.CurrentDirectory + "/" + INIPath;
            }
        }

        public void SetINIString(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, path);
        }
        public string GetINIString(string Section, string Key)
        {
            // Values longer than the 255-character buffer come back cut short, and a missing key
            // yields the empty default.
            StringBuilder Buffer = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", Buffer, 255, path);
            return Buffer.ToString();
        }

        public void SetINILong(string Section, string Key, long Value)
        {
            SetINIString(Section, Key, Value.ToString());
        }
        public long GetINILong(string Section, string Key)
        {
            return GetINILong(Section, Key, 0);
        }
        public long GetINILong(string Section, string Key, long Default)
        {
            string Value = GetINIString(Section, Key);
            long Res;
            // Empty or non-numeric text falls back to Default; "12x" returns Default, while "-5"
            // returns -5.
            if (Value != "" && long.TryParse(Value, out Res))
            {
                return Res;
            }
            else
            {
                return Default;
            }
        }

        public string GetINIString(string Section, string Key, string Default)
        {
            string Value = GetINIString(Section, Key);
            if (Value != "")
            {
                return Value;
            }
            else
            {
                return Default;
            }
        }

        public void SetINIInt(string Section, string Key, int Value)
        {
            SetINIString(Section, Key, Value.ToString());
        }
        public int GetINIInt(string Section, string Key)
        {
            return GetINIInt(Section, Key, 0);
        }
        public int GetINIInt(string Section, string Key, int Default)
        {
            return (int)GetINILong(Section, Key, Default);
        }

        public void SetINIBool(string Section, string Key, bool Value)
        {
            SetINIInt(Section, Key, Value ? 1 : 0);
        }
        /// <summary>
        /// Stored as 1 or 0; any nonzero integer reads as true, and a missing or non-numeric value
        /// yields Default.
        /// </summary>
        public bool GetINIBool(string Section, string Key, bool Default)
        {
            return GetINIInt(Section, Key, Default ? 1 : 0) != 0;
        }

		/// <summary>
		/// Collects every trimmed line starting with '[' and drops its first and last characters,
		/// so "[Main]" gives "Main"; a missing file gives an empty array.
		/// </summary>
		public string[] GetSections()
		{
			List<string> ret = new List<string>();
			string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
			foreach (var line in lines)
			{
				string t = line.Trim();
				if (t.StartsWith("["))
				{
					ret.Add(t.Substring(1, t.Length - 2));
				}
			}
			return ret.ToArray();
		}
    }
}
