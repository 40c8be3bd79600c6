/*
 * Answers the web server's CGI requests for the debugger by dispatching on the request path and
 * then, for most paths, on an rq parameter. When a request carries a valid mcxauth session, its
 * idle time is refreshed before anything else. Variable and history reads and writes go through
 * the enclosing debugger's DLL interface. File, upload and browse requests map URL paths onto
 * BaseDir, and user management edits TMyWebAuth.UserList and saves it to
 * config\authentication.xml. Replies are mostly small XML documents built by string concatenation,
 * and any path or rq value not handled here falls through to the base server.
 */
using System;
using System.Text;
using System.Web;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;

using WebServer;
using MyModbus;
using ErrorLogger;
using XMLManager;
using System.Security;
using ConfigParam;
using TWebAuthentication;

using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;

namespace GarneTra
{
    partial class NVMDebugger
    {

        private partial class TMyWebServer : TWebServer
        {
            override protected byte[] ProcessRequestedPage(TWebServer.TRequestInfo ri)
            {

                // Read before dispatch; the ReadModbusConfig reply and the default upload folder
                // both use it.
                int nodeID = nvmDebugger.m_dllInterface.InvokeGetNodeID();

                string currentSessionID = ri.GetCookieValue("mcxauth");

                // A known session cookie gets its last-activity time set to now, whatever page is
                // requested.
                if (TMyWebAuth.checkSessionID(currentSessionID))
                {
                    int position = TMyWebAuth.getIndexSessionID(currentSessionID);
                    TMyWebAuth.UserListSessionId[position].inactiveTime = DateTime.Now; 
                }

                // COMET log
                if (ri.File == "/cgi-bin/mcxweblog.cgi")
                {
                    // This request is long-lived: the handler keeps the socket and every 100 ms
                    // sends whatever Log text has built up, then clears it. The loop ends when the
                    // server is closing or the client disconnects. LogActive is true only while
                    // such a stream is open, and the empty return adds nothing after the loop.
                    LogActive = true;
                    while (!ServerCloseReq && ri.sk.Connected)
                    {
                        lock (Log)
                        {
                            if (Log.Length > 0)
                            {
                                ri.sk.Send(Encoding.UTF8.GetBytes(Log));
                                Log = "";
                            }
                        }
                        Thread.Sleep(100);
                    }
                    LogActive = false;
                    return new byte[0];
                }

                // Request
                if (ri.File == "/cgi-bin/req.cgi")
                {
                    // Dispatch on the rq code; unrecognised codes fall through to the base server
                    // at the end.
                    string rq = ri.GetParamValue("rq","");
                    if (rq == "0x0400") // ReadArray
                    {
                        // The reply lists one elem per address, in request order.
                        ri.Mime = "text/xml;charset=UTF-8";
                        string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" +
                                          "<values>\n";
                        // Reads parameters addr0, addr1, ... in order, stops at the first missing
                        // one, and takes at most 2000 entries.
                        for(int i=0; i<2000; i++)
                        {
                            string sr = ri.GetParamValue("addr" + i, "");
                            if(sr=="") break;
                            int an=-1, v=0, er=0;
                            // Skips the two-character prefix and parses the rest as hex. The top
                            // byte goes as the first argument and the low 24 bits as the second,
                            // so "0x01000010" gives 1 and 0x10. An unparsable address is echoed
                            // with value 0 and error 0.
                            if (int.TryParse(sr.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out an))
                            {
                                // CALTATRA var
                                er = nvmDebugger.m_dllInterface.InvokeReadVar(an >> 24, an & 0xFFFFFF, ref v);
                            }
                            else
                                er = 0;

                            // Each element echoes the address string as sent, with the read value
                            // and error code in decimal.
                            res = res + "<elem>" +
                                           "<addr>" + sr + "</addr>" + 
                                           "<val>" + v + "</val>" + 
                                           "<err>" + er + "</err>" +
                                         "</elem>\n";
                        }
                        res = res + "</values>\n";
                        return Encoding.ASCII.GetBytes(res);
                    }
                    else if (rq == "0x0401") // WriteArray
                    {
                        ri.Mime = "text/xml;charset=UTF-8";
                        string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" +
                                          "<values>\n";
                        for (int i = 0; i < 2000; i++)
                        {
                            string sr = ri.GetParamValue("addr" + i, "");
                            // Each addrN pairs with valN, and the value is parsed as a decimal
                            // integer.
                            string sv = ri.GetParamValue("val" + i, "");
                            if (sr == "") break;
                            int an = -1, v = 0, er = 0;
                            if(int.TryParse(sr.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out an))
                            {
                                // A write happens only for a positive address and a parsable
                                // value. Otherwise the element reports error 0 and value 0, since
                                // v is still 0 or TryParse left it 0 on failure.
                                if(an>0 && int.TryParse(sv, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out v))
                                {
                                    // CALTATRA var
                                    er = nvmDebugger.m_dllInterface.InvokeWriteVar(an >> 24, an & 0xFFFFFF, v);
                                }
                            }
                            res = res + "<elem>" +
                                           "<addr>" + sr + "</addr>" + 
                                           "<val>" + v + "</val>" + 
                                           "<err>" + er + "</err>" +
                                         "</elem>\n";
                        }
                        res = res + "</values>\n";
                        return Encoding.ASCII.GetBytes(res);
                    }
                    else if (rq == "0x0204") // ReadModbusConfig
                    {
                        ri.Mime = "text/xml;charset=UTF-8";
                        string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" + "<values>\n";
                        // Reports the node ID from the DLL next to a fixed baudrate field of 6.
                        res = res + "<elem>" + "<nodeid>" + nodeID + "</nodeid>" + "<baudrate>6</baudrate></elem>\n";
                        res = res + "</values>\n";
                        return Encoding.UTF8.GetBytes(res);
                    }
                    else if (rq == "0x0700") //IM102
                    {
                        // Answers with an empty values list.
                        ri.Mime = "text/xml;charset=UTF-8";
                        string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" +
                                          "<values>\n";
                        res = res + "</values>\n";
                        return Encoding.UTF8.GetBytes(res);
                    }
                 }
                // Write a file
                else if (ri.File == "/cgi-bin/writefile.cgi")
                {
                    // The file name must be non-empty, start with '/' and contain no '..'; any
                    // other name falls through to the base server.
                    string fn = ri.GetParamValue("file","");
                    byte[] fd = ri.GetParamValueBin("data");
                    if (fn != "" && fn.StartsWith("/") && !fn.Contains(".."))
                    {
                        // A leading "//" is rewritten to "/../", so the file lands in the parent
                        // of BaseDir: "//cfg/a.txt" becomes BaseDir + "\..\cfg\a.txt".
                        if (fn.StartsWith("//")) fn = "/../" + fn.Substring(2);

                        string res;
                        try
                        {
                            // Forward slashes become backslashes and the path is appended to
                            // BaseDir. Unlike WriteFile, no directory is created here, so a
                            // missing folder ends in the catch branch with error 21.
                            File.WriteAllBytes(BaseDir + fn.Replace("/", @"\"), fd);
                            LogWriteLine("  File saved: " + fn);
                            res = "<values>" +
                                      "<write>" +
                                          "<rq>0x0103</rq>" +
                                          "<err>0</err>" +
                                      "</write>" +
                                  "</values>";
                        }
                        catch (Exception e)
                        {
                            LogWriteLine("  File NOT saved: " + fn + ", error: " + e.Message);
                            res = "<values>" +
                                      "<write>" +
                                          "<rq>0x0103</rq>" +
                                          "<err>21</err>" +
                                      "</write>" +
                                  "</values>";
                        }
                        ri.Mime = "text/html";
                        return Encoding.ASCII.GetBytes(res);
                    }
                }
                // Read a file
                else if (ri.File == "/cgi-bin/readfile.cgi")
                {
                    // Accepts the same file names as the write handler, with the same "//"
                    // rewrite.
                    string fn = ri.GetParamValue("file","");
                    if (fn != "" && fn.StartsWith("/") && !fn.Contains(".."))
                    {
                        if (fn.StartsWith("//")) fn = "/../" + fn.Substring(2);

                        string s = BaseDir + fn.Replace("/", @"\");

                        byte[] fd;
                        // A missing file yields a 404 status with an HTML body; an existing one is
                        // returned byte for byte.
                        if (!File.Exists(s))
                        {
                            // Return 404 error
                            ri.Status = "404 Not Found";
                            LogWriteLine("  File not found: " + fn);
                            ri.Mime = "text/html";
                            fd = Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head>" +
                                                           "<body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
                        }
                        else
                        {
                            fd = File.ReadAllBytes(s);
                        }
                        // Both outcomes end up labelled text/html.
                        ri.Mime = "text/html";
                        return fd;
                    }

                }
                // Firmware update
                else if (ri.File == "/cgi-bin/swupd.cgi")
                {
                    // Stays empty for any rq other than poll or update, so such requests get an
                    // empty body.
                    string res = "";

                    int addr = 0;

                    string rq = ri.GetParamValue("rq","");

                    byte[] fd = ri.GetParamValueBin("data");

                    if (rq == "0x0501") // Poll
                    {
                        // Poll always reports an empty action.
                        res = "<swupdpoll>" +
                                     "<swupd>" +
                                       "<action></action>" +
                                     "</swupd>" +
                                     "</swupdpoll>";
                    }
                    else if (rq == "0x0500") // Update
                    {
                        // Read params
                        int.TryParse(ri.GetParamValue("addr0","0x0").Substring(2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out addr);
                        // addr0 is read as hex after its two-character prefix. A non-zero top byte
                        // replaces the node ID, and only the low 24 bits remain as the address.
                        if (addr >> 24 != 0) nodeID = addr >> 24;

                        addr &= 0xFFFFFF;

                        // Example: addr0=0x05001234 gives nodeID 5 and addr 0x001234, so the path
                        // is /swupd/N005/F_001234, with the node in three decimal digits and the
                        // address in six hex digits.
                        string path = "/swupd/N" + nodeID.ToString("000") +
                                      "/F_" + addr.ToString("X6");

                        try
                        {
                            // WriteFile creates the per-node folder when needed; any write failure
                            // is reported as error 21.
                            WriteFile(BaseDir + path.Replace("/", @"\"), fd);
                            LogWriteLine("  Upload saved: " + path);
                            // The echoed addr0 joins the node ID in two hex digits with the
                            // address in four, so the example above returns 0x051234.
                            res = "<swupd>" +
                                      "<addr0>0x" + nodeID.ToString("X2") + addr.ToString("X4") + "</addr0>" +
                                      "<err>0</err>" +
                                  "</swupd>";
                        }
                        catch(Exception e)
                        {
                            LogWriteLine("  Upload NOT saved: " + path + ", error: " + e.Message);
                            res = "<swupd>" +
                                      "<addr0>0x" + nodeID.ToString("X2") + addr.ToString("X4") + "</addr0>" +
                                      "<err>21</err>" +
                                  "</swupd>";
                        }
                    }

                    ri.Mime = "text/html";
                    return Encoding.ASCII.GetBytes(res);
                }
                // File system access
                else if (ri.File == "/cgi-bin/fs.cgi")
                {
                    // Every reply from this handler starts with this header; unknown rq codes get
                    // nothing else.
                    string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";

                    string rq = ri.GetParamValue("rq", "");
                    string path = ri.GetParamValue("path", "");
                    string filter = ri.GetParamValue("filter", "*");

                    if (rq == "0x0101")
                    {
                        // browse dir path

                        res += "<dir>\r\n";

                        // An empty path or one containing '..' gets empty lists and zero disk
                        // sizes, still with err 0.
                        if (path != "" && !path.Contains(".."))
                        {
                            // A trailing slash is dropped, and a leading "//" maps to the parent
                            // of BaseDir, as in the file handlers.
                            if (path.EndsWith("/")) path = path.Substring(0, path.Length - 1);

                            if (path.StartsWith("//")) path = "/../" + path.Substring(2);

                            // Reference point for the date fields below.
                            var h = new DateTime(1970, 1, 1);

                            var di = new DirectoryInfo(BaseDir + path.Replace("/", @"\"));
                            if (di.Exists)
                            {
                                // The same filter, '*' by default, applies to both files and
                                // subdirectories.
                                var fi = di.GetFiles(filter);

                                res += "<files>\r\n";
                                for (int i = 0; i < fi.Length; i++)
                                {
                                    res += "<fileinfo>";
                                    res += "<name>" + fi[i].Name + "</name>";
                                    res += "<size>" + fi[i].Length + "</size>";
                                    // FILETIME counts 100 ns ticks, so dividing the difference by
                                    // 10,000,000 gives whole seconds since the 1970 reference;
                                    // both values are converted as local times.
                                    res += "<date>" + ((fi[i].LastWriteTime.ToFileTime() - h.ToFileTime()) / (10000 * 1000)) + "</date>";
                                    // Attributes and access rights are always reported as 0.
                                    res += "<attrib>" + 0 + "</attrib>";
                                    res += "<access>" + 0 + "</access>";
                                    res += "</fileinfo>\r\n";
                                }
                                res += "</files>\r\n";

                                res += "<dirs>\r\n";
                                var d = di.GetDirectories(filter);
                                for (int i = 0; i < d.Length; i++)
                                {
                                    res += "<fileinfo>";
                                    res += "<name>" + d[i].Name + "</name>";
                                    res += "<size>" + 0 + "</size>";
                                    res += "<date>" + ((d[i].LastWriteTime.ToFileTime() - h.ToFileTime()) / (10000 * 1000)) + "</date>";
                                    res += "<attrib>" + 0 + "</attrib>";
                                    res += "<access>" + 0 + "</access>";
                                    res += "</fileinfo>\r\n";
                                }
                                res += "</dirs>\r\n";

                                // Disk totals come from the drive whose name equals the
                                // directory's root; if none matches, the disk fields are left out.
                                DriveInfo[] allDrives = DriveInfo.GetDrives();
                                foreach (DriveInfo d1 in allDrives)
                                {
                                    if (d1.Name == di.Root.Name)
                                    {
                                        res += "<disk_size>" + d1.TotalSize + "</disk_size>";
                                        res += "<disk_free>" + d1.AvailableFreeSpace + "</disk_free>\r\n";
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A directory that does not exist yields empty lists and zero disk
                                // figures.
                                res += "<files></files><dirs></dirs>";
                                res += "<disk_size>0</disk_size><disk_free>0</disk_free>";
                            }
                        }
                        else
                        {
                            res += "<files></files><dirs></dirs>";
                            res += "<disk_size>0</disk_size><disk_free>0</disk_free>";
                        }
                        res += "<err>0</err>";
                        res += "</dir>\r\n";
                    }
                    else if(rq=="0x0107")
                    {
                        // This code is answered with error 111 and no other content.
                        res += "<err>" + 111 + "</err>";
                    }

                    ri.Mime = "text/xml;charset=UTF-8";
                    return Encoding.UTF8.GetBytes(res);
                }

                // Get HisData
                else if (ri.File == "/cgi-bin/hisdata.cgi")
                {
                    // Defaults used when a parameter is missing; the end time defaults to
                    // 0xFFFFFFFF.
                    long startT = 0, endT = 0xFFFFFFFF;
                    int nSamples=0, sPeriod=1, dataOptions=0;
                    int fileId = 0;
                    string fName = "";
                    List<uint> varAddrs = new List<uint>();
                    // Params
                    try
					{
                    // Parsing stops at the first malformed number and the exception is discarded.
                    // Values parsed before it are kept, the rest keep their defaults, and the
                    // address list may then be empty.
                    startT = long.Parse(ri.GetParamValue("startt", "0"));
                    endT = long.Parse(ri.GetParamValue("endt", "4294967295"));
                    nSamples = int.Parse(ri.GetParamValue("nsamples", "0"));
                    sPeriod = int.Parse(ri.GetParamValue("speriod", "1"));
                    dataOptions = int.Parse(ri.GetParamValue("options", "0"));
                    fileId = int.Parse(ri.GetParamValue("fileid", "0"));
                    fName = ri.GetParamValue("fname", "");
                    if (fName == "")
                    {
                        // Without fname, the name is built from fileId: bits 8-11 give a hex drive
                        // digit (15 maps to "1"), then ":/", then fileId in eight hex digits. So
                        // fileId 0x312 gives "3:/00000312.dat" and 0xF05 gives "1:/00000F05.dat".
                        int lId = (fileId >> 8) & 15;
                        if (lId == 15)
                            fName = "1";
                        else
                            fName = lId.ToString("X");
                        fName = fName + ":/" + fileId.ToString("X8") + ".dat";
                    }
                    else
                    {
                        if (fileId == 0)
                        {
                            fileId = 0;
                            // With fname but no fileId, the ID is read from the eight hex
                            // characters after the three-character prefix, so "3:/00000312.dat"
                            // gives 0x312. A name shorter than 11 characters throws here and is
                            // absorbed by the catch.
                            int.TryParse(fName.Substring(3, 8), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out fileId);
                        }
                    }
                    // Addresses come from addr0, addr1, ... as in ReadArray; unparsable entries
                    // are skipped, so the header list can be shorter than the parameters sent.
                    for (int i = 0; i < 2000; i++)
                    {
                        string sr = ri.GetParamValue("addr" + i, "");
                        if (sr == "") break;

                        uint an = 0;
                        if (uint.TryParse(sr.Substring(2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out an))
                        {
                            varAddrs.Add(an);
                        }
                    }
					}
					catch
					{
					}
                    int[] data;
                    // The DLL returns the number of samples it produced and a flat array with one
                    // row per sample. Value j of sample i sits at index varAddrs.Count * i + j, so
                    // with 2 addresses the first value of sample 1 is data[2].
                    nSamples = nvmDebugger.m_dllInterface.InvokeReadHisData(fName, fileId, startT, endT, nSamples, sPeriod, dataOptions, varAddrs.ToArray(), out data);

                    ri.Mime = "text/xml;charset=UTF-8";
                    string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" + "<CALTATRAHisData>\n";
                    // Echoes the requested start time and period, not values reported by the DLL.
                    res = res + "<StartT>" + startT + "</StartT>";
                    res = res + "<speriod>" + sPeriod + "</speriod>\n";
                    res = res + "<headers>\n";
                    for (int i = 0; i < varAddrs.Count; i++)
                    {
                        // Addresses are written in decimal here, not as the hex strings the client
                        // sent.
                        res = res + "<addr>" + varAddrs[i] + "</addr>\n";
                    }
                    res = res + "</headers>\n";
                    res = res + "<values>\n";
                    for (int i = 0; i < nSamples; i++)
                    {
                        res = res + "<samples>\n";
                        for (int j = 0; j < varAddrs.Count; j++)
                        {
                            res = res + "<value>" + data[varAddrs.Count * i + j] + "</value>";
                        }
                        res = res + "\n</samples>\n";
                    }
                    res = res + "</values>\n";
                    res = res + "</CALTATRAHisData>\n";
                    return Encoding.ASCII.GetBytes(res);
                }
                // Get EventLog
                else if (ri.File == "/cgi-bin/eldata.cgi")
                {
                    DateTime date = new DateTime(1970, 1, 1);
					long startT=0;
					int maxEvents=0;
					try
		            {
                            ri.GetParamValue("StartT", "0");

                            // StartT is in seconds. MaxEvents limits the output and defaults to 0,
                            // which produces no events, and a parse failure keeps whatever was
                            // read before it.
                            startT = long.Parse(ri.GetParamValue("StartT", "0"));
                            long.Parse(ri.GetParamValue("EndT", "0"));
                            date = date.AddSeconds(startT);
                            maxEvents = int.Parse(ri.GetParamValue("MaxEvents", "0"));
		            }
		            catch
		            {
		            }
                    
                    ri.Mime = "text/xml;charset=UTF-8";
                    string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" + "<MCXELData>\n";
                    // Emits at most 50 generated events, read from no source. Event i is dated
                    // startT + 300*i seconds and has address 2*i and value i; the other fields are
                    // zero.
                    for (int i=0; i< 50 && i < maxEvents ; i++)
                    {
                        res = res + "<event>\n";
                        res = res + "<ELDate>" + (startT+i*60*5) + "</ELDate>";
                        res = res + "<ELDevice>" + 0 + "</ELDevice>";
                        res = res + "<ELVarAddr>" + (i * 2) + "</ELVarAddr>";
                        res = res + "<ELDescr></ELDescr>";
                        res = res + "<ELValue>" + i + "</ELValue>";
                        res = res + "<ELData1>" + 0 + "</ELData1>";
                        res = res + "<ELData2>" + 0 + "</ELData2>";
                        res = res + "<ELData3>" + 0 + "</ELData3>";
                        res = res + "<ELData4>" + 0 + "</ELData4>";
                        res = res + "</event>\n";

                    }
                    res = res + "</MCXELData>\n";
                    return Encoding.ASCII.GetBytes(res);
                        
                }
                else if (ri.File == "/cgi-bin/authentication.cgi")
                {
                    string op = ri.GetParamValue("rq", "");
                    //log out
                    if (op == "0x0000")
                    {
                        // Logout always answers level -1, whether or not the cookie named a known
                        // session; a known session is removed.
                        int level = -1;
                        string sessionID = ri.GetCookieValue("mcxauth");
                        string user = ri.GetParamValue("user", "");
                        string pass = ri.GetParamValue("pwd", "");
                        if (TMyWebAuth.checkSessionID(sessionID))
                        {
                            TMyWebAuth.removeSessionID(sessionID);
                        } 

                        ri.Mime = "text/xml;charset=UTF-8";
                        string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><values>\n";
                        res = res + "<level>" + level + "</level>\n";
                        res = res + "</values>\n";
                        return Encoding.ASCII.GetBytes(res);
                    }
                    // log in
                    else if (op == "0x0001")
                    {
                        int level = -1;
                        string user = ri.GetParamValue("user","");
                        string pass = ri.GetParamValue("pwd","");
                        int lvl;
                        int i;
                        // The first user whose name and password both match and whose level parses
                        // as an integer wins; otherwise level stays -1. After the break, i still
                        // indexes the matched user, which the cookie step below relies on.
                        for (i = 0; i < TMyWebAuth.UserList.Count; i++)
                        {
                            if(TMyWebAuth.UserList[i].Name == user && TMyWebAuth.UserList[i].Password == pass && int.TryParse(TMyWebAuth.UserList[i].Level, out lvl))
                            {
                                level = lvl;
                                break;
                            }
                                
                        }
                        string setCookies = null;
                        // A session ID is created only on success and returned in the mcxauth
                        // cookie.
                        if (level >= 0)// login correcto
                        {
                            setCookies = TMyWebAuth.getSessionID(TMyWebAuth.UserList[i].Name, TMyWebAuth.UserList[i].Password);

                        }
                            
                        ri.Mime = "text/xml;charset=UTF-8";
                        string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><values>\n";
                        res = res + "<level>" + level + "</level>\n";
                        res = res + "</values>\n";
                        if (setCookies != null)
                        {
                            ri.SetCookie("mcxauth", setCookies);
                        }
                            
                        return Encoding.ASCII.GetBytes(res);

                    }
                    // get current wheb user
                    else if (op == "0x0002")
                    {
                        string sessionID = ri.GetCookieValue("mcxauth");
                        int level = -1; 
                        int lvl;
                        // Reports the session's level, or -1 when the cookie names no valid
                        // session or the stored level is not numeric.
                        if (TMyWebAuth.checkSessionID(sessionID))
                        {
                            if (int.TryParse(TMyWebAuth.getLevelBySessionID(sessionID), out lvl))
                            {
                                level = lvl;
                            }
                        }
                            ri.Mime = "text/xml;charset=UTF-8";
                            string res = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><values>\n";
                            res = res + "<level>" + level + "</level>\n";
                            res = res + "</values>\n";
                            return Encoding.ASCII.GetBytes(res);
                    }
                    // get temple web user configuration
                    else if (op == "0x0003")
                    {
                        string sessionID = ri.GetCookieValue("mcxauth");
                        int level;
                        if (TMyWebAuth.checkSessionID(sessionID))
                        {
                            int.TryParse(TMyWebAuth.getLevelBySessionID(sessionID), out level);
                            
                        }
                        byte[] data;

                        // Read from the config folder in the parent of BaseDir and rendered by
                        // ReadTempWeb in user-selection mode for this session; a missing file
                        // gives a 404 page.
                        string fileName = BaseDir + @"\..\config\authentication.xml";
                        if (!File.Exists(fileName))
                        {
                            // Return 404 error
                            ri.Status = "404 Not Found";
                            LogWriteLine("  File not found: authentication");
                            ri.Mime = "text/html";
                            data = Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head>" +
                                                           "<body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
                        }
                        else
                        {
                            data = tempWeb.ReadTempWeb(fileName, BaseDir, "authentication.xml", sessionID, TMyWebAuth, TManageTempleteweb.TypeOfSelection.userslection);
                        }

                        ri.Mime = "text/html";
                        return data; 
                    }
                    // Set a group of users
                    else if (op == "0x0004")
                    {
                        // default empty result 
                        byte[] data = new byte[0];
                        string sessionID = ri.GetCookieValue("mcxauth");


                        // Users arrive as flat parameters. Any parameter whose name contains
                        // "user" starts a new record and pushes the previous one, and other fields
                        // match only when their numeric suffix equals j, the count of records
                        // started after the first. For user=a, pwd0=x, user1=b, pwd1=y, record a
                        // receives x and record b receives y.
                        WebUser user = new WebUser();
                        List<WebUser> listUser = new List<WebUser>(); 
                        // parse input
                        // loading datas
                        int i= 0;
                        int j = 0;
                        bool first = true;
                        for (; i < ri.Params.Count; i++)
                        {
                            if (ri.Params[i].name.Contains("user"))
                            {
                                if (first == true)
                                {
                                    first = false;
                                }
                                else
                                {
                                    j++;
                                    listUser.Add(user);
                                    user = new WebUser();
                                }
                                user.Name = ri.Params[i].val;
                            }
                            else if (ri.Params[i].name == "pwd" + j.ToString(""))
                            {
                                user.Password = ri.Params[i].val;
                            }
                            else if (ri.Params[i].name == "mail" + j.ToString(""))
                            {
                                user.Mail = ri.Params[i].val;

                            }
                            else if (ri.Params[i].name == "phone" + j.ToString(""))
                            {
                                user.Phone = ri.Params[i].val;
                            }
                            else if (ri.Params[i].name == "level" + j.ToString(""))
                            {
                                user.Level = ri.Params[i].val;
                            }
                            else if (ri.Params[i].name == "sessiont" + j.ToString(""))
                            {
                                // Numeric fields are parsed with TryParse, so a malformed value
                                // becomes 0.
                                int.TryParse(ri.Params[i].val, out user.MaxSessionTime);
                            }
                            else if (ri.Params[i].name == "groups" + j.ToString(""))
                            {
                                int.TryParse(ri.Params[i].val, out user.Groups);
                            }
                            else if (ri.Params[i].name == "action" + j.ToString(""))
                            {
                                int.TryParse(ri.Params[i].val, out user.action);
                            }

                        }
                        // Changes are applied only with more than two parameters and a valid
                        // session. The last record is added only here, because the loop pushes a
                        // record only when the next one starts.
                        if (ri.Params.Count  > 2 && TMyWebAuth.checkSessionID(sessionID))
                        {
                            listUser.Add(user);
                            i = 0;
                            
                            bool exists = false;
                            for (; i < listUser.Count; i++)
                            {
                                
                                exists = false;
                                // Submitted users are matched to stored ones by name. Action 0
                                // overwrites every field but keeps the stored password when none
                                // was sent; action 1 removes the stored user.
                                for (int j2 = 0; j2 < TMyWebAuth.UserList.Count; j2++)
                                {
                                    if (TMyWebAuth.UserList[j2].Name == listUser[i].Name)
                                    {
                                        exists = true;
                                        if (listUser[i].action == 0) // modify
                                        {
                                            if (String.IsNullOrEmpty(listUser[i].Password)) // the user list sent to clients holds no passwords
                                                listUser[i].Password = TMyWebAuth.UserList[j2].Password;
                                            TMyWebAuth.UserList[j2].Name = listUser[i].Name;
                                            TMyWebAuth.UserList[j2].Password = listUser[i].Password;
                                            TMyWebAuth.UserList[j2].Groups = listUser[i].Groups;
                                            TMyWebAuth.UserList[j2].Level = listUser[i].Level;
                                            TMyWebAuth.UserList[j2].MaxSessionTime = listUser[i].MaxSessionTime;
                                            TMyWebAuth.UserList[j2].Phone = listUser[i].Phone;
                                            TMyWebAuth.UserList[j2].Mail = listUser[i].Mail;
                                        }
                                        else if (listUser[i].action == 1) // delete
                                        {
                                            TMyWebAuth.UserList.Remove(TMyWebAuth.UserList[j2]);
                                        }
                                    }
                                }
                                // A name with no stored match is added as a new user only for
                                // action 0; other actions for unknown names change nothing.
                                if (!exists && listUser[i].action == 0)
                                {
                                    User newUser = new User();
                                    newUser.Name = listUser[i].Name;
                                    newUser.Password = listUser[i].Password;
                                    newUser.Groups = listUser[i].Groups;
                                    newUser.Level = listUser[i].Level;
                                    newUser.MaxSessionTime = listUser[i].MaxSessionTime;
                                    newUser.Phone = listUser[i].Phone;
                                    newUser.Mail = listUser[i].Mail;
                                    TMyWebAuth.UserList.Add(newUser);
                            }
                        }

                            // The whole list is written back to the same file that request 0x0003
                            // reads.
                            string fileName = BaseDir + @"\..\config\authentication.xml";
                            TMyWebAuth.saveCfgFile(fileName, TMyWebAuth.UserList);
                        }



                        // The reply reports err 0 whenever the file exists, even when no change
                        // was applied; otherwise it is a 404 page.
                        string fileNameToSend = BaseDir + @"\..\config\authentication.xml";
                        if (!File.Exists(fileNameToSend))
                        {
                            // Return 404 error
                            ri.Status = "404 Not Found";
                            LogWriteLine("  File not found: authentication");
                            ri.Mime = "text/html";
                            data = Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head>" +
                                                           "<body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
                        }
                        else
                        {
                            data = Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                    "<values>" +
                                    "<authentication>" +
                                    "<err>0</err>" + 
                                    "</authentication>"+
                                    "</values>");
                        }

                        ri.Mime = "text/html";
                        return data;
                    }
                }
                else if (ri.File == "/cgi-bin/template.cgi")
                {
                    string optionParam = ri.GetParamValue("rq", "");
                    if (optionParam == "0x0001")
                    {
                        string sessionID = ri.GetCookieValue("mcxauth");
                        // Looks up app + ".tem" in the apps folder of BaseDir's parent and renders
                        // it through ReadTempWeb in authentication mode for this session.
                        string reqName = ri.GetParamValue("app", "") + ".tem";
                        byte[] data;

                        string fileName = BaseDir + @"\..\apps\" + reqName;
                        if (!File.Exists(fileName))
                        {
                            // Return 404 error
                            ri.Status = "404 Not Found";
                            LogWriteLine("  File not found: " + reqName);
                            ri.Mime = "text/html";
                            data = Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head>" +
                                                           "<body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
                        }
                        else
                        {
                            data = tempWeb.ReadTempWeb(fileName, BaseDir, reqName, sessionID, TMyWebAuth, TManageTempleteweb.TypeOfSelection.authentication);
                        }

                        ri.Mime = "text/xml";
                        return data;
                    }
                    // get app list
                    else if (optionParam == "0x0002")
                    {
                        string ret = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>";
                        DirectoryInfo di = new DirectoryInfo(BaseDir + @"\..\apps\");
                        // For each .tem file, the first line containing "<AppInfo>" is copied into
                        // the list. A FileName element is inserted only when the closing
                        // </AppInfo> tag is on that same line.
                        FileInfo[] fi = di.GetFiles("*.tem");
                        ret = ret + "<AppList>";
                        for (int i = 0; i < fi.Length ; i++)
                        {
                            string[] txtFile = File.ReadAllLines(fi[i].FullName);
                            for (int j = 0; j < txtFile.Length; j++)
                            {
                                if (txtFile[j].IndexOf("<AppInfo>") >= 0 )
                                {
                                    ret += txtFile[j].Replace("</AppInfo>", "<FileName>" + fi[i].Name + "</FileName></AppInfo>");
                                    break; 
                                }
                            }
                                
                        }
                        ret = ret + "</AppList>";
                        ri.Mime = "text/xml";
                        return Encoding.UTF8.GetBytes(ret);

                    }
                }
                else if (ri.File == "/cgi-bin/config.cgi")
                {
                    string optionParam = ri.GetParamValue("rq", "");
                    // get mode
                    if (optionParam == "0x0001")
                    {
                        // Always reports err 0.
                        ri.Mime = "text/xml";
                        byte[] data = Encoding.ASCII.GetBytes("<values>" +
                                                                "<config>" +
                                                                    "<err>0</err>" +
                                                                "</config>" +
                                                            "</values>");
                        return data;
                    }
                    // get Server name
                    else if (optionParam == "0x0002")
                    {
                        ri.Mime = "text/xml";
                        // Returns ServerName inside a val element.
                        byte[] data = Encoding.ASCII.GetBytes("<values>" +
                                                                "<config>" +
                                                                    "<val>" + ServerName + "</val>" +
                                                                "</config>" +
                                                            "</values>");
                        return data;
                    }
                }
                // Reached for any path not handled above, and for handled paths whose rq code or
                // file name was not accepted. The upload, file system, history and event log
                // handlers always return before this point.
                return base.ProcessRequestedPage(ri);
            }
        }
    }
}
