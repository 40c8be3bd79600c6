/*
 * Reads and writes a Windows INI file through the kernel32 private-profile functions, so every
 * call goes straight to the file named by path with no caching. OpenFile must run first, directly
 * or through the constructor, because every accessor passes path on unchanged. Typed accessors sit
 * on top of the two string calls. Numbers are stored as decimal text, doubles in en-US form and
 * booleans as 1 or 0, and an empty or missing key gives the caller's default. GetSections instead
 * reads the file as plain text and collects the names from its bracketed header lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;


namespace LandeTec {

public class TIniFile
{
  [DllImport("kernel32")]
  static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

  [DllImport("kernel32")]
  static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

  public string path;

  public TIniFile()
  {
  }

  public TIniFile(string INIPath)
  {
    OpenFile(INIPath);
  }

  public void OpenFile(string INIPath)
  {
    // A colon at index 1 or 2, or a leading slash or backslash, keeps the path as given. Anything
    // else goes under the current directory, so "C:\a.ini" stays as it is while "a.ini" becomes
    // CurrentDirectory + "/a.ini".
    if((INIPath.Length > 1 && INIPath.IndexOf(":",1,Math.Min(2,INIPath.Length - 1)) > 0) || INIPath.StartsWith("\\") || INIPath.StartsWith("/"))
      path = INIPath;
    else
      path = Environment.CurrentDirectory + "/" + INIPath;
  }

  public void SetINIString(string Section, string Key, string Value)
  {
    WritePrivateProfileString(Section, Key, Value, this.path);
  }

  public string GetINIString(string Section, string Key)
  {
    // Values longer than the 255-character buffer come back truncated, and an absent key leaves
    // the empty default.
    StringBuilder temp = new StringBuilder(255);
    int i = GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
    return temp.ToString();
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
    string s = GetINIString(Section, Key);
    // Empty or non-numeric text counts as absent and returns Default.
    long res;
    if (s != "" && Int64.TryParse(s, out res))
      return res;
    else
      return Default;
  }

  public string GetINIString(string Section, string Key, string Default)
  {
    string s = GetINIString(Section, Key);
    if (s != "")
      return s;
    else
      return Default;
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

  public double GetINIDouble(string Section, string Key, double Default)
  {
    string value = GetINIString(Section, Key, null);
    if (String.IsNullOrEmpty(value))
      return Default;  // attr missing or invalid

    // force the current ci to be en-US culture
    CultureInfo currentCi = new CultureInfo("en-US", false /* force to en-US CI */);
    double res;
    if (Double.TryParse(value, NumberStyles.Float, currentCi, out res))
      return res;
    else
      return Default;
  }

  public void SetINIDouble(string Section, string Key, double Val)
  {
    CultureInfo currentCi = new CultureInfo("en-US", false /* force to en-US CI */);
    SetINIString(Section, Key, Val.ToString(currentCi));
  }

  public void SetINIBool(string Section, string Key, bool Value)
  {
    SetINIInt(Section, Key, Value ? 1 : 0);
  }

  public bool GetINIBool(string Section, string Key, bool Default)
  {
    // Any nonzero stored number reads as true, and the default is passed down as 1 or 0 so a
    // missing key returns it unchanged.
    return GetINIInt(Section, Key, Default ? 1 : 0) != 0;
  }

  public string[] GetSections()
  {
    List<string> ret = new List<string>();
    if (File.Exists(path))
    {
      string[] lines = File.ReadAllLines(path);
      for(int i=0;i<lines.Length;++i)
      {
        string s = lines[i].Trim();
        // The first and last characters are dropped, so "[Main]" yields "Main".
        if (s.StartsWith("["))
          ret.Add(s.Substring(1, s.Length - 2));
      }
    }
    return ret.ToArray();
  }
};

} // namespace
