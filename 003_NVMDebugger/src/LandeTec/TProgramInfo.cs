/*
 * Works out the program's packed version number, build date, per-user data folder and executable
 * folder from the executing assembly. The version and data path are computed once, lazily, into a
 * single private instance, and every static accessor reaches it through Init.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace LandeTec
{
public class TProgramInfo
{
  private string AppDataPath;
  private int ProgramFullVer = -1;

  public static int ProgramVer {
    get {
      Init();
      return info.ProgramFullVer / 10000;
    }
  }

  public static int ProgramBuidVer {
    get {
      Init();
      return info.ProgramFullVer;
    }
  }

  private static void Init()
  {
    if (info != null)
      return;
    info = new TProgramInfo();
    Version version = Assembly.GetExecutingAssembly().GetName().Version;
    // Version 2.3.45 is packed as (2*100+3)*10000+45 = 2030045. ProgramVer divides this back to
    // 203, which matches the TWebVersionChecker.Version format.
    info.ProgramFullVer = ((version.Major * 100) + version.Minor) * 10000 + version.Build;
    // The folder path is only built here; it is not created.
    info.AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Application.ProductName);
  }

  public static string GetUserDataPath()
  {
    Init();
    return info.AppDataPath;
  }

  public static DateTime GetBuildDate()
  {
    Version version = Assembly.GetExecutingAssembly().GetName().Version;
    DateTime dt;
    DateTime tmp = new DateTime(2000, 1, 1);
    // Build is read as days and Revision as two-second units after the base date, the scheme .NET
    // uses for version numbers generated with "*". For example, Revision 100 adds 200 seconds.
    tmp = tmp.AddDays(version.Build);
    dt = tmp.AddSeconds(version.Revision * 2);
    return dt;
  }

  public static string GetProgramVersionString()
  {
    return GetProgramVersionString(true, true);
  }

  public static string GetProgramVersionString(bool WithBuildNumber, bool WithBuildDate)
  {
    Init();
    string sBuild = FormatVersionString(ProgramBuidVer, WithBuildNumber);
    if (WithBuildDate) {
      DateTime dt = GetBuildDate();
      sBuild = sBuild + " (" + dt.ToString("yyMMdd") + ")";
    }
    return sBuild;
  }

  public static string FormatVersionString(int BuildVer, bool WithBuildNumber)
  {
    // 2030045 gives Ver 203 and "2.03", and with the build number, "2.03.0045".
    int Ver = BuildVer / 10000;

    string sBuild = (Ver / 100).ToString() + "." + (Ver % 100).ToString("00");
    if (WithBuildNumber)
      sBuild = sBuild + "." + (BuildVer % 10000).ToString("0000");
    return sBuild;
  }

  public static string GetAppExeFolder()
  {
    string sDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    return sDir;
  }

  private static TProgramInfo info = null;
}
} // namespace
