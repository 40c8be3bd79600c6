/*
 * Downloads a small XML record describing the latest release and compares it with the running
 * program's version. TWebVersionChecker is both that record and the HTTP helper, and it packs
 * major and minor into Version as major*100+minor. TNewWebVersionHelper decides from its TConfig
 * whether a check is due, runs the download on one background thread, reports through
 * VersionInfoAvailable and stores the day of the check. TConfig holds the state that drives later
 * decisions: the interval, a dismissed version and the last check day.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace LandeTec
{

public class TWebVersionChecker
{
  public string ApplicationName;
  public long Version;
  public int Build;
  public string VersionTail;

  public string VersionDate;
  public string DownloadUrl;
  public string MoreInfoUrl;
  public string NewVersionText;

  public int BuildVer {
    get {
      // Version 203 with Build 45 gives 2030045, VersionStr "2.03" and BuildStr "2.03.0045".
      return (int)(Version * 10000 + Build);
    }
  }

  public string VersionStr {
    get {
      return (Version / 100) + "." + (Version % 100).ToString("00");
    }
  }

  public string BuildStr {
    get {
      return VersionStr + "." + Build.ToString("0000");
    }
  }

  public string VersionFullStr {
    get {
      return VersionStr + "." + Build.ToString("0000") + VersionTail;
    }
  }

  public static TWebVersionChecker GetVersionFromWeb(string cUrl, bool DisableCache)
  {
    return GetFromWeb<TWebVersionChecker>(cUrl, DisableCache);
  }

  public static T GetFromWeb<T>(string cUrl, bool DisableCache)
  {
    try {
      System.Net.WebRequest req = System.Net.WebRequest.Create(cUrl);
      req.Proxy = System.Net.WebRequest.DefaultWebProxy;
      req.Credentials = System.Net.CredentialCache.DefaultCredentials;
      req.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
      if (DisableCache) {
        System.Net.Cache.HttpRequestCachePolicy noCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
        req.CachePolicy = noCachePolicy;
      }
      System.Net.WebResponse resp = req.GetResponse();
      System.Xml.XmlTextReader rdr = new System.Xml.XmlTextReader(resp.GetResponseStream());
      // With no resolver, external entities or DTDs referenced by the document are not fetched.
      rdr.XmlResolver = null;
      XmlSerializer s = new XmlSerializer( typeof(T) );
      T res = (T)s.Deserialize(rdr);
      resp.Close();
      return res;
    } catch (Exception) {
    }
    // Any network, parse or cast failure is swallowed and reported as default(T), which is null
    // for TWebVersionChecker.
    return default(T);
  }

  public static DateTime GetServerFileDate(string cUrl)
  {
    string _lastModified = GetServerFileDateAsString(cUrl);
    DateTime _lastModifiedAsDateTime = new DateTime(2000, 1, 1);
    // TryParse sets its output to DateTime.MinValue on failure, so the fixed fallback has to be
    // assigned again. A null header from a failed request also ends up here.
    if (!DateTime.TryParse(_lastModified, out _lastModifiedAsDateTime))
      _lastModifiedAsDateTime = new DateTime(2000, 1, 1);
    return _lastModifiedAsDateTime;
  }

  private static string GetServerFileDateAsString(string cUrl)
  {
    try {
      System.Net.WebRequest req = System.Net.WebRequest.Create(cUrl);
      // HEAD fetches only the headers. Caching is always turned off here so Last-Modified reflects
      // the server's current file.
      req.Method = "HEAD";
      req.Proxy = System.Net.WebRequest.DefaultWebProxy;
      req.Credentials = System.Net.CredentialCache.DefaultCredentials;
      req.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
      System.Net.Cache.HttpRequestCachePolicy noCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
      req.CachePolicy = noCachePolicy;
      System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();
      string _lastModified = resp.GetResponseHeader("Last-Modified");
      return _lastModified;
    } catch (Exception) {
    }
    return null;
  }
};


public class TNewWebVersionHelper
{
  public string ProgramName;
  public string LatestVersionUrl = "https://www.vendor.example";

  public TConfig Config = new TConfig();

  public delegate void OnVersionInfoAvailable(bool NotifyNewVer, TWebVersionChecker VerInfo);
  public OnVersionInfoAvailable VerInfoAvailableEvent;

  private TWebVersionChecker WebVersion = null;

  private Thread th = null;

  public class TConfig
  {
    /// <summary>
    /// Both properties are views over the serialized CheckEveryXDays: a negative value means
    /// checking is off, zero means every call, and a positive value means that many days.
    /// DaysBetweenCheck shows 0 and negative values as 1.
    /// </summary>
    [XmlIgnore]
    public int DaysBetweenCheck
    {
      get {
        return CheckEveryXDays > 0 ? CheckEveryXDays : 1;
      }
      set {
        CheckEveryXDays = value;
      }
    }

    [XmlIgnore]
    public bool CheckForNewVersion
    {
      get {
        return CheckEveryXDays >= 0;
      }
      set {
        if (value)
          CheckEveryXDays = 1;
        else 
          CheckEveryXDays = -1;
      }
    }

    public int CheckEveryXDays = 7;
    public int IgnoreVersion = 0;
    public int LastCheckOn = 0;
  };

  public TNewWebVersionHelper()
  {
    ProgramName = Application.ProductName;
  }

  public virtual void VersionInfoAvailable(bool NotifyNewVer, TWebVersionChecker VerInfo)
  {
    // A local copy is used so this call keeps the handler present now, even if CheckNewVersion
    // replaces the field.
    OnVersionInfoAvailable ev = VerInfoAvailableEvent;
    Utils.CallDelegateThreadSafeAsync(ev, new object[] { NotifyNewVer, VerInfo });
  }

  public void CheckNewVersion(bool ForceCheck)
  {
    CheckNewVersion(ForceCheck, null);
  }

  public bool CheckNewVersion(bool ForceCheck, OnVersionInfoAvailable ev)
  {
    if (ForceCheck) {
      // A nonzero LastCheckOn makes PerformTask bypass the cache, and clearing IgnoreVersion lets
      // a dismissed version be reported again.
      Config.LastCheckOn = 1;
      Config.IgnoreVersion = 0;
    } else {
      if (Config.CheckEveryXDays == -1)
        return false;
      // Days are whole OLE dates from GetNDays. With LastCheckOn 45000 and a 7-day interval,
      // automatic checks resume on day 45007.
      if (Config.CheckEveryXDays > 0 && (GetNDays() < Config.LastCheckOn + Config.CheckEveryXDays))
        return false;
    }
    // Only one check runs at a time, and PerformTask clears th when it finishes. The handler is
    // replaced only once a thread is actually started.
    if (th != null)
      return false;
    VerInfoAvailableEvent = ev;
    th = new Thread(PerformTask);
    th.Name = "CheckNewVersion";
    th.Start();
    return true;
  }

  private void PerformTask()
  {
    try {
      bool DisableCache = false;
      // Only the very first check, while LastCheckOn is still 0, may be answered from the cache.
      if (Config.LastCheckOn != 0)
        DisableCache = true;


      WebVersion = TWebVersionChecker.GetVersionFromWeb(LatestVersionUrl + "/" + ProgramName + ".webver", DisableCache);
      // This runs even when the download failed. In that case WebVersion is null and
      // HaveNewVersion is false, but LastCheckOn still advances, so the next automatic check waits
      // a full interval.
      VersionInfoAvailable(HaveNewVersion(), WebVersion);
      Config.LastCheckOn = GetNDays();
    } catch (ThreadAbortException) {
    } catch (Exception) {
    }
    th = null;
  }

  public void Stop()
  {
    try {
      if (th != null) {
        th.Abort();
        th = null;
      }
    } catch {
    }
  }

  public TWebVersionChecker GetWebVersion()
  {
    return WebVersion;
  }

  public bool HaveNewVersion()
  {
    // Only major*100+minor is compared, so a newer build of the same version is not reported. For
    // example, web 203 against program 202 counts as new unless IgnoreVersion is 203.
    if (WebVersion != null && WebVersion.Version > TProgramInfo.ProgramVer && WebVersion.Version != Config.IgnoreVersion)
      return true;
    return false;
  }

  private int GetNDays()
  {
    // The integer part of an OLE Automation date is a whole-day count from a fixed epoch.
    return (int)DateTime.Now.ToOADate();
  }
};

} // namespace
