/*
 * Serves a device-style CGI interface over HTTP by overriding the base web server's page handler
 * and dispatching on the requested path. Variable, node and history requests are forwarded to the
 * debugger's DLL interface. File requests map URL paths onto disk under BaseDir and check them
 * with IsInsideBase. Authentication requests work against the TMyWebAuth user and session lists.
 * Log output reaches clients through a shared Log buffer guarded by logWriteLock. Any path or
 * request code not handled here falls through to the base class handler.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

using System.Threading;

namespace NVMDebugger {
	partial class NVMDebugger {
		private partial class TMyWebServer : WebServer.TWebServer {

			/// <summary>
			/// Pending log text waiting to be pushed to a streaming client. It is read and cleared
			/// under logWriteLock by the mcxweblog.cgi loop.
			/// </summary>
			private string Log = "";
			/// <summary>
			/// True only while a mcxweblog.cgi request is holding its connection open in the
			/// streaming loop.
			/// </summary>
			private bool LogActive = false;

			/// <summary>
			/// Builds the response body for one request and may set ri.Mime, ri.Status or a cookie
			/// as side effects. Each branch returns its own bytes; unmatched paths and unmatched rq
			/// codes drop to the base implementation at the end.
			/// </summary>
			protected override byte[] ProcessRequestedPage(WebServer.TWebServer.TRequestInfo ri) {
				// Read up front on every request because the 0x0204 reply and the swupd.cgi upload
				// name both use it.
				int node_id = nvmDebugger.m_dllInterface.InvokeGetNodeID();
				// A valid mcxauth cookie refreshes that session's inactivity timestamp on every
				// request, whatever the path. This runs before dispatch, so even a logout request
				// touches the session first.
				string sessionID = ri.GetCookieValue("mcxauth");
				if (TMyWebAuth.checkSessionID(sessionID)) {
					int index = TMyWebAuth.getIndexSessionID(sessionID);
					TMyWebAuth.UserListSessionId[index].inactiveTime = DateTime.Now;
				}

				// Long-lived request: it keeps the socket open and returns an empty body only
				// after the connection drops or ServerCloseReq is set.
				if (ri.File == "/cgi-bin/mcxweblog.cgi") {
					LogActive = true;
					// Polls every 100 ms. Taking logWriteLock around both the send and the reset
					// means text appended by another thread between them is not cleared without
					// being sent.
					for (; !ServerCloseReq && ri.sk.Connected; Thread.Sleep(100)) {
						lock (logWriteLock) {
							if (Log.Length > 0) {
								ri.sk.Send(Encoding.UTF8.GetBytes(Log));
								Log = "";
							}
						}
					}
					LogActive = false;
					return new byte[0];
				} else if (ri.File == "/cgi-bin/req.cgi") {
					string rq;
					rq = ri.GetParamValue("rq", "");
					// Reads variables. Parameters addr0, addr1, ... are handled in order until the
					// first missing index or MaxOutputStringLength, and each one yields one elem
					// with the address echoed as sent.
					if (rq == "0x0400") {
						string s;
						ri.Mime = "text/xml;charset=UTF-8";
						s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<values>\n";
						for (int i = 0; i < MaxOutputStringLength; i++) {
							string v_addr;
							v_addr = ri.GetParamValue("addr" + i, "");
							if (v_addr == "")
								break;
							int addr = -1;
							int value = 0;
							int err = 0;
							// Drops the first two characters (the 0x prefix) and parses the rest
							// as hex. The top byte goes as the first argument and the low 24 bits
							// as the second, so "0x01000010" gives 1 and 0x10. If parsing fails,
							// value 0 and err 0 are reported.
							if (Int32.TryParse(v_addr.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out addr)) {
								err = nvmDebugger.m_dllInterface.InvokeReadVar(addr >> 24, addr & 0xffffff, ref value);
							} else {
								err = 0;
							}
							s += "<elem><addr>" + v_addr + "</addr><val>" + value + "</val><err>" + err + "</err></elem>\n";
						}
						s += "</values>\n";
						return Encoding.ASCII.GetBytes(s);
					} else if (rq == "0x0401") {
						string s;
						ri.Mime = "text/xml;charset=UTF-8";
						s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<values>\n";
						for (int i = 0; i < MaxOutputStringLength; i++) {
							string v_addr;
							string v_val;
							v_addr = ri.GetParamValue("addr" + i, "");
							v_val = ri.GetParamValue("val" + i, "");
							if (v_addr == "")
								break;
							int addr = -1;
							int value = 0;
							int err = 0;
							Int32.TryParse(v_addr.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out addr);
							// The write is skipped when the address failed to parse (TryParse
							// leaves 0) or is negative, for example "0xFF000001" as an Int32. A
							// skipped write is still reported with err 0 and the parsed or zero
							// value.
							if (addr > 0 && Int32.TryParse(v_val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out value)) {
								err = nvmDebugger.m_dllInterface.InvokeWriteVar(addr >> 24, addr & 0xffffff, value);
							}
							s += "<elem><addr>" + v_addr + "</addr><val>" + value + "</val><err>" + err + "</err></elem>\n";
						}
						s += "</values>\n";
						return Encoding.ASCII.GetBytes(s);
					} else if (rq == "0x0204") {
						string s;
						ri.Mime = "text/xml;charset=UTF-8";
						s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<values>\n";
						s += "<elem><nodeid>" + node_id + "</nodeid><baudrate>6</baudrate></elem>\n";
						s += "</values>\n";
						return Encoding.UTF8.GetBytes(s);
					} else if (rq == "0x0700") {
						string s;
						ri.Mime = "text/xml;charset=UTF-8";
						s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<values>\n";
						s += "</values>\n";
						return Encoding.UTF8.GetBytes(s);
					}
				} else if (ri.File == "/cgi-bin/writefile.cgi") {
					string v_name;
					byte[] v_content;
					v_name = ri.GetParamValue("file", "");
					v_content = ri.GetParamValueBin("data");
					if (v_name != "" && v_name.StartsWith("/")) {
						// A leading "//" selects the parent of BaseDir as the allowed root.
						// "//cfg/a.xml" becomes "/../cfg/a.xml", so it resolves to
						// BaseDir\..\cfg\a.xml and is checked against BaseDir\.. rather than
						// BaseDir.
						string v_base = v_name.StartsWith("//") ? BaseDir + @"\.." : BaseDir;
						if (v_name.StartsWith("//")) v_name = "/../" + v_name.Substring(2);
						string v_file = BaseDir + v_name.Replace("/", @"\");
						string response;
						try {
							// The containment failure is raised as an exception so that it shares
							// the catch path, logging and err 21 reply with real I/O errors.
							if (!IsInsideBase(v_base, v_file))
								throw new UnauthorizedAccessException("Access to the path '" + v_name + "' is denied.");
							File.WriteAllBytes(v_file, v_content);
							LogWriteLine("  File saved: " + v_name);
							response = "<values><write><rq>0x0103</rq><err>0</err></write></values>";
						} catch (Exception err) {
							LogWriteLine("  File NOT saved: " + v_name + ", error: " + err.Message);
							response = "<values><write><rq>0x0103</rq><err>21</err></write></values>";
						}
						ri.Mime = "text/html";
						return Encoding.ASCII.GetBytes(response);
					}
				} else if (ri.File == "/cgi-bin/readfile.cgi") {
					string v_name;
					v_name = ri.GetParamValue("file", "");
					if (v_name != "" && v_name.StartsWith("/")) {
						string v_base = v_name.StartsWith("//") ? BaseDir + @"\.." : BaseDir;
						if (v_name.StartsWith("//")) v_name = "/../" + v_name.Substring(2);
						string rel_file = BaseDir + v_name.Replace("/", @"\");
						byte[] sendBuf;
						// Paths outside the root and missing files get the same 404 reply, so the
						// two cases look alike to the caller.
						if (!IsInsideBase(v_base, rel_file) || !File.Exists(rel_file)) {
							ri.Status = "404 Not Found";
							LogWriteLine("  File not found: " + v_name);
							ri.Mime = "text/html";
							sendBuf = Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head><body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
						} else {
							sendBuf = File.ReadAllBytes(rel_file);
						}
						ri.Mime = "text/html";
						return sendBuf;
					}
				} else if (ri.File == "/cgi-bin/swupd.cgi") {
					string s;
					int addr = 0;
					string rq;
					s = "";

					rq = ri.GetParamValue("rq", "");
					byte[] v_content;
					v_content = ri.GetParamValueBin("data");
					if (rq == "0x0501") {
						s = @"<swupdpoll><swupd><action></action></swupd></swupdpoll>";
					} else if (rq == "0x0500") {
						// addr0 defaults to "0x0". A nonzero top byte overrides the node id from
						// the DLL. Example: "0x02001000" gives node 2 and address 0x001000, stored
						// as /swupd/N002/F_001000.
						Int32.TryParse(ri.GetParamValue("addr0", "0x0").Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out addr);
						if ((addr >> 24) != 0) node_id = (addr >> 24);
						addr &= 0xFFFFFF;
						string v_name = "/swupd/N" + node_id.ToString("000") + "/F_" + addr.ToString("X6");
						try {
							WriteFile(BaseDir + v_name.Replace("/", @"\"), v_content);
							LogWriteLine("  Upload saved: " + v_name);
							// The echoed address is the node as two hex digits followed by the
							// address as at least four. For the example above this gives
							// "0x021000".
							s = "<swupd><addr0>0x" + node_id.ToString("X2") + addr.ToString("X4") + @"</addr0><err>0</err></swupd>";
						} catch (Exception err) {
							LogWriteLine("  Upload NOT saved: " + v_name + ", error: " + err.Message);
							s = "<swupd><addr0>0x" + node_id.ToString("X2") + addr.ToString("X4") + @"</addr0><err>21</err></swupd>";
						}
					}
					ri.Mime = "text/html";
					return Encoding.ASCII.GetBytes(s);
				} else if (ri.File == "/cgi-bin/fs.cgi") {
					string s;
					s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
					string req;
					req = ri.GetParamValue("rq", "");
					string v_path = ri.GetParamValue("path", "");
					string v_filter = ri.GetParamValue("filter", "*");
					if (req == "0x0101") {
						s += "<dir>\r\n";
						if (v_path != "") {
							// The trailing slash is removed before mapping. The "//" prefix then
							// selects the parent root, as in the file endpoints.
							if (v_path.EndsWith("/")) v_path = v_path.Substring(0, v_path.Length - 1);
							string v_base = v_path.StartsWith("//") ? BaseDir + @"\.." : BaseDir;
							if (v_path.StartsWith("//")) v_path = "/../" + v_path.Substring(2);
							DateTime time0 = new DateTime(1970, 1, 1);
							DirectoryInfo di = new DirectoryInfo(BaseDir + v_path.Replace("/", @"\"));
							// A path that is outside the root or does not exist produces empty
							// lists with zero disk sizes, and err stays 0.
							if (IsInsideBase(v_base, di.FullName) && di.Exists) {
								FileInfo[] s_files = di.GetFiles(v_filter);
								s += "<files>\r\n";
								for (int i = 0; i < s_files.Length; i++) {
									s += "<fileinfo>";
									s += "<name>" + s_files[i].Name + "</name>";
									s += "<size>" + s_files[i].Length + "</size>";
									// ToFileTime counts 100 ns ticks, so dividing the difference
									// by 10,000,000 gives whole seconds since 1970-01-01, both
									// values going through the same ToFileTime conversion.
									s += "<date>" + (s_files[i].LastWriteTime.ToFileTime() - time0.ToFileTime()) / 10000000L + "</date>";
									s += "<attrib>" + 0 + "</attrib>";
									s += "<access>" + 0 + "</access>";
									s += "</fileinfo>\r\n";
								}
								s += "</files>\r\n";
								s += "<dirs>\r\n";
								DirectoryInfo[] s_dirs = di.GetDirectories(v_filter);
								for (int i = 0; i < s_dirs.Length; i++) {
									s += "<fileinfo>";
									s += "<name>" + s_dirs[i].Name + "</name>";
									s += "<size>" + 0 + "</size>";
									s += "<date>" + (s_dirs[i].LastWriteTime.ToFileTime() - time0.ToFileTime()) / 10000000L + "</date>";
									s += "<attrib>" + 0 + "</attrib>";
									s += "<access>" + 0 + "</access>";
									s += "</fileinfo>\r\n";
								}
								s += "</dirs>\r\n";
								// Disk totals come from the drive whose root name matches the
								// listed directory's root. Without a match, no disk fields are
								// written.
								DriveInfo[] d_info = DriveInfo.GetDrives();
								foreach (DriveInfo d_nfo in d_info) {
									if (d_nfo.Name == di.Root.Name) {
										s += "<disk_size>" + d_nfo.TotalSize + "</disk_size>";
										s += "<disk_free>" + d_nfo.AvailableFreeSpace + "</disk_free>\r\n";
										break;
									}
								}
							} else {
								s += "<files></files><dirs></dirs>";
								s += "<disk_size>" + 0 + "</disk_size><disk_free>" + 0 + "</disk_free>";
							}
						} else {
							s += "<files></files><dirs></dirs>";
							s += "<disk_size>" + 0 + "</disk_size><disk_free>" + 0 + "</disk_free>";
						}
						s += "<err>" + 0 + "</err>";
						s += "</dir>\r\n";
					} else if (req == "0x0107") {
						s += "<err>" + 111 + "</err>";
					}
					ri.Mime = "text/xml;charset=UTF-8";
					return Encoding.UTF8.GetBytes(s);
				} else if (ri.File == "/cgi-bin/hisdata.cgi") {
					long startt = 0;
					long endt = 4294967295L;
					int nsamples = 0;
					int speriod = 1;
					int options = 0;
					int fileid = 0;
					string fname = "";
					List<UInt32> addreses;
					addreses = new List<UInt32>();
					// A parse exception ends parameter reading at that point. The values read so
					// far are kept and the DLL call still runs.
					try {
						startt = Int64.Parse(ri.GetParamValue("startt", "0"));
						endt = Int64.Parse(ri.GetParamValue("endt", "4294967295"));
						nsamples = Int32.Parse(ri.GetParamValue("nsamples", "0"));
						speriod = Int32.Parse(ri.GetParamValue("speriod", "1"));
						options = Int32.Parse(ri.GetParamValue("options", "0"));
						fileid = Int32.Parse(ri.GetParamValue("fileid", "0"));
						fname = ri.GetParamValue("fname", "");
						// Without fname, the name is built from fileid. Bits 8 to 11 select the
						// drive, and 0xF maps to "1". Example: fileid 0x312 gives
						// "3:/00000312.dat".
						if (fname == "") {
							int node = (fileid >> 8) & 0xF;
							if (node == 0xF)
								fname = "1";
							else
								fname = node.ToString("X");
							fname += @":/" + fileid.ToString("X8") + @".dat";
						} else if (fileid == 0) {
							fileid = 0;
							Int32.TryParse(fname.Substring(3, 8), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out fileid);
						}

						for (int i = 0; i < MaxOutputStringLength; i++) {
							string v_addr;
							v_addr = ri.GetParamValue("addr" + i, "");
							if (v_addr == "")
								break;
							UInt32 addr = 0;
							if (UInt32.TryParse(v_addr.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out addr)) {
								addreses.Add(addr);
							}
						}
					} catch { }

					int[] value;
					// The DLL's return value replaces nsamples and sets how many sample rows are
					// emitted.
					nsamples = nvmDebugger.m_dllInterface.InvokeReadHisData(fname, fileid, startt, endt, nsamples, speriod, options, addreses.ToArray(), out value);
					ri.Mime = "text/xml;charset=UTF-8";
					string s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<CALTATRAHisData>\n";
					s += "<StartT>" + startt + "</StartT>";
					s += "<speriod>" + speriod + "</speriod>\n";
					s += "<headers>\n";
					for (int h = 0; h < addreses.Count; h++)
						s += "<addr>" + (addreses[h]) + "</addr>\n";
					s += "</headers>\n";
					s += "<values>\n";
					// value is row-major. Sample n for address h is at addreses.Count * n + h, so
					// two addresses give indexes 0,1 for the first row and 2,3 for the second.
					for (int n = 0; n < nsamples; n++) {
						s += "<samples>\n";
						for (int h = 0; h < addreses.Count; h++)
							s += "<value>" + value[addreses.Count * n + h] + "</value>";
						s += "\n</samples>\n";
					}
					s += "</values>\n";
					s += "</CALTATRAHisData>\n";
					return Encoding.ASCII.GetBytes(s);
				} else if (ri.File == "/cgi-bin/eldata.cgi") {
					DateTime realTime = new DateTime(1970, 1, 1);
					long StartT = 0;
					long EndT = 0;
					int MaxEvents = 0;
					try {
						string tmp = ri.GetParamValue("StartT", "0");
						StartT = Int64.Parse(ri.GetParamValue("StartT", "0"));
						EndT = Int64.Parse(ri.GetParamValue("EndT", "0"));
						realTime = realTime.AddSeconds(StartT);
						MaxEvents = Int32.Parse(ri.GetParamValue("MaxEvents", "0"));
					}
					catch { }
					ri.Mime = "text/xml;charset=UTF-8";
					string s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<MCXELData>\n";
					for (int i = 0; i < 50 && i < MaxEvents; i++) {
						s += "<event>\n";
						s += "<ELDate>" + (StartT + i * 60 * 5) + "</ELDate>";
						s += "<ELDevice>" + 0 + "</ELDevice>";
						s += "<ELVarAddr>" + i * 2 + "</ELVarAddr>";
						s += "<ELDescr>" + "</ELDescr>";
						s += "<ELValue>" + i + "</ELValue>";
						s += "<ELData1>" + 0 + "</ELData1>";
						s += "<ELData2>" + 0 + "</ELData2>";
						s += "<ELData3>" + 0 + "</ELData3>";
						s += "<ELData4>" + 0 + "</ELData4>";
						s += "</event>\n";
					}
					s += "</MCXELData>\n";
					return Encoding.ASCII.GetBytes(s);
				} else if (ri.File == "/cgi-bin/authentication.cgi") {
					string rq;
					rq = ri.GetParamValue("rq", "");
					// Logout: any valid session is removed, and the reply always reports level -1.
					if (rq == "0x0000") { //log out
						int level;
						level = -1;
						string sessionId;
						sessionId = ri.GetCookieValue("mcxauth");
						string v_user;
						string v_pwd;
						v_user = ri.GetParamValue("user", "");
						v_pwd = ri.GetParamValue("pwd", "");

						if (TMyWebAuth.checkSessionID(sessionId)) {
							TMyWebAuth.removeSessionID(sessionId);
						}
						ri.Mime = "text/xml;charset=UTF-8";
						string s;
						s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><values>\n";
						s += "<level>" + level + "</level>\n";
						s += "</values>\n";
						return Encoding.ASCII.GetBytes(s);
					} else if (rq == "0x0001") { //log in
						int i = 0;
						int level = -1;
						string v_user;
						string v_pwd;
						v_user = ri.GetParamValue("user", "");
						v_pwd = ri.GetParamValue("pwd", "");

						while (i < TMyWebAuth.UserList.Count) {
							if (TMyWebAuth.UserList[i].Name == v_user) {
								if (TMyWebAuth.UserList[i].Password == v_pwd) {
									int userLevel;
									if (Int32.TryParse(TMyWebAuth.UserList[i].Level, out userLevel)) {
										level = userLevel;
										break;
									}
								}
							}
							i++;
						}
						// No cookie is set on failure, and the reply then reports level -1.
						string retval = null;
						if (level >= 0)
							retval = TMyWebAuth.getSessionID(TMyWebAuth.UserList[i].Name, TMyWebAuth.UserList[i].Password);
						ri.Mime = "text/xml;charset=UTF-8";
						string s;
						s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><values>\n";
						s += "<level>" + level + "</level>\n";
						s += "</values>\n";
						if (retval != null)
							ri.SetCookie("mcxauth", retval);
						return Encoding.ASCII.GetBytes(s);
					} else if (rq == "0x0002") { //get login status
						string sessionId;
						sessionId = ri.GetCookieValue("mcxauth");
						int level;
						level = -1;
						if (TMyWebAuth.checkSessionID(sessionId)) {
							int sessionLevel;
							if (Int32.TryParse(TMyWebAuth.getLevelBySessionID(sessionId), out sessionLevel))
								level = sessionLevel;
						}
						ri.Mime = "text/xml;charset=UTF-8";
						string s;
						s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><values>\n";
						s += "<level>" + level + "</level>\n";
						s += "</values>\n";
						return Encoding.ASCII.GetBytes(s);
					}
					// Returns the user configuration rendered through tempWeb with the caller's
					// session id, or a 404 if the file does not exist.
					if (rq == "0x0003") { //get Authentication temp
						string sessionId;
						sessionId = ri.GetCookieValue("mcxauth");
						int level;
						level = -1;
						if (TMyWebAuth.checkSessionID(sessionId)) {
							int sessionLevel;
							if (Int32.TryParse(TMyWebAuth.getLevelBySessionID(sessionId), out sessionLevel))
								level = sessionLevel;
						}

						string FileName = BaseDir + @"\..\config\authentication.xml";

						byte[] sendBuf;
						if (!File.Exists(FileName)) {
							ri.Status = "404 Not Found";
							LogWriteLine("  File not found: authentication");
							ri.Mime = "text/html";
							sendBuf = Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head><body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
						} else {
							sendBuf = tempWeb.ReadTempWeb(FileName, BaseDir, "authentication.xml", sessionId, TMyWebAuth, TManageTempleteweb.TypeOfSelection.userslection);
						}
						ri.Mime = "text/html";
						return sendBuf;

					}
					// Saves the user list sent by the client and answers err 0 if the
					// configuration file exists afterwards.
					if (rq == "0x0004") { //save Authentication temp
						byte[] sendBuf = new byte[0];
						string sessionId;
						sessionId = ri.GetCookieValue("mcxauth");

						TWebAuthentication.WebUser user;
						user = new TWebAuthentication.WebUser();

						List<TWebAuthentication.WebUser> webUserList = new List<TWebAuthentication.WebUser>();

						int i = 0;
						int count = 0;
						bool firstUser = true;
						// Parameters are read in their sent order. Any name containing "user"
						// begins a new record, and the remaining fields are matched against the
						// current record count as suffix. For "user0=a, pwd0=x, user1=b, pwd1=y",
						// b's fields are matched with suffix 1.
						while (i < ri.Params.Count) {
							if (ri.Params[i].name.Contains("user")) {
								if (firstUser) {
									firstUser = false;

								} else {
									count++;
									webUserList.Add(user);
									user = new TWebAuthentication.WebUser();
								}
								user.Name = ri.Params[i].val;
							} else if (ri.Params[i].name == "pwd" + count.ToString("")) {
								user.Password = ri.Params[i].val;
							} else if (ri.Params[i].name == "mail" + count.ToString("")) {
								user.Mail = ri.Params[i].val;
							} else if (ri.Params[i].name == "phone" + count.ToString("")) {
								user.Phone = ri.Params[i].val;
							} else if (ri.Params[i].name == "level" + count.ToString("")) {
								user.Level = ri.Params[i].val;
							} else if (ri.Params[i].name == "sessiont" + count.ToString("")) {
								// A value that fails to parse sets the field to 0.
								Int32.TryParse(ri.Params[i].val, out user.MaxSessionTime);
							} else if (ri.Params[i].name == "groups" + count.ToString("")) {
								Int32.TryParse(ri.Params[i].val, out user.Groups);
							} else if (ri.Params[i].name == "action" + count.ToString("")) {
								Int32.TryParse(ri.Params[i].val, out user.action);
							}
							i++;
						}

						// Only with a valid session and more than two parameters is the last
						// record added and the merge run. Otherwise nothing is changed or saved.
						if (ri.Params.Count > 2 && TMyWebAuth.checkSessionID(sessionId)) {
							webUserList.Add(user);
							i = 0;
							int j = 0;
							bool exist = false;
							// Each incoming record is matched by name against the stored users.
							// Action 0 updates a match or adds a new user, and action 1 removes
							// the match. UserList and UserListSessionId are addressed with the
							// same index i.
							while (j < webUserList.Count) {
								i = 0;
								exist = false;
								while (i < TMyWebAuth.UserList.Count) {
									if (TMyWebAuth.UserList[i].Name == webUserList[j].Name) {
										exist = true;
										if (webUserList[j].action == 0) {

											if (String.IsNullOrEmpty(webUserList[j].Password))	// the user list sent to clients holds no passwords
												webUserList[j].Password = TMyWebAuth.UserList[i].Password;
											TMyWebAuth.UserList[i].Name = webUserList[j].Name;
											TMyWebAuth.UserList[i].Password = webUserList[j].Password;
											TMyWebAuth.UserList[i].Groups = webUserList[j].Groups;
											TMyWebAuth.UserList[i].Level = webUserList[j].Level;
											TMyWebAuth.UserList[i].MaxSessionTime = webUserList[j].MaxSessionTime;
											TMyWebAuth.UserList[i].Phone = webUserList[j].Phone;
											TMyWebAuth.UserList[i].Mail = webUserList[j].Mail;
											TMyWebAuth.UserListSessionId[i].Level = webUserList[j].Level;
											TMyWebAuth.UserListSessionId[i].Password = webUserList[j].Password;
										} else if (webUserList[j].action == 1) {
											TMyWebAuth.UserList.Remove(TMyWebAuth.UserList[i]);
											TMyWebAuth.UserListSessionId.Remove(TMyWebAuth.UserListSessionId[i]);
											TMyWebAuth.baseAut--;
										}
									}
									i++;
								}
								if (!exist) {
									if (webUserList[j].action == 0) {
										TWebAuthentication.User newUser = new TWebAuthentication.User();
										newUser.Name = webUserList[j].Name;
										newUser.Password = webUserList[j].Password;
										newUser.Groups = webUserList[j].Groups;
										newUser.Level = webUserList[j].Level;
										newUser.MaxSessionTime = webUserList[j].MaxSessionTime;
										newUser.Phone = webUserList[j].Phone;
										newUser.Mail = webUserList[j].Mail;

										TMyWebAuth.UserList.Add(newUser);
										// New users also receive a session slot so that the two
										// lists stay the same length.
										TMyWebAuth.AddUserSlot(newUser);
									}
								}

								j++;
							}
							// The merged list is written back to the same file that the 0x0003
							// request renders.
							string authFile;
							authFile = BaseDir + @"\..\config\authentication.xml";
							TMyWebAuth.saveCfgFile(authFile, TMyWebAuth.UserList);
						}

						string FileName = BaseDir + @"\..\config\authentication.xml";
						if (!File.Exists(FileName)) {
							ri.Status = "404 Not Found";
							LogWriteLine("  File not found: authentication");
							ri.Mime = "text/html";
							sendBuf = Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head><body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
						} else {
							sendBuf = Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
								"<values>" +
									"<authentication>" +
										"<err>0</err>" +
									"</authentication>" +
								"</values>");
						}
						ri.Mime = "text/html";
						return sendBuf;
					}

				} else if (ri.File == "/cgi-bin/template.cgi") {
					string rq;
					rq = ri.GetParamValue("rq", "");
					// Renders the app template named by the app parameter plus ".tem" from the
					// apps folder next to BaseDir, after the same containment check as the file
					// endpoints.
					if (rq == "0x0001") {
						string sessionId;
						sessionId = ri.GetCookieValue("mcxauth");

						string App = ri.GetParamValue("app", "") + ".tem";
						string FileName = BaseDir + @"\..\apps\" + App;

						byte[] sendBuf;
						if (!IsInsideBase(BaseDir + @"\..\apps", FileName) || !File.Exists(FileName)) {
							ri.Status = "404 Not Found";
							LogWriteLine("  File not found: " + App);
							ri.Mime = "text/html";
							sendBuf = Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head><body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
						} else {
							sendBuf = tempWeb.ReadTempWeb(FileName, BaseDir, App, sessionId, TMyWebAuth, TManageTempleteweb.TypeOfSelection.authentication);

						}
						ri.Mime = "text/xml";
						return sendBuf;
					} else if (rq == "0x0002") {
						string s;
						s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>";
						DirectoryInfo di;
						di = new DirectoryInfo(BaseDir + @"\..\apps\");

						FileInfo[] s_files = di.GetFiles("*.tem");
						s += "<AppList>";
						for (int i = 0; i < s_files.Length; i++) {
							string[] fileData = File.ReadAllLines(s_files[i].FullName);
							for (int j = 0; j < fileData.Length; j++) {
								if (fileData[j].IndexOf("<AppInfo>") >= 0) {
									s += fileData[j].Replace("</AppInfo>", "<FileName>" + s_files[i].Name + "</FileName></AppInfo>");
									break;
								}
							}
						}
						s += "</AppList>";
						ri.Mime = "text/xml";
						return Encoding.UTF8.GetBytes(s);
					}
				} else if (ri.File == "/cgi-bin/config.cgi") {
					string rq;
					rq = ri.GetParamValue("rq", "");
					if (rq == "0x0001") {
						ri.Mime = "text/xml";
						return Encoding.ASCII.GetBytes("<values><config><err>0</err></config></values>");
					} else if (rq == "0x0002") {
						ri.Mime = "text/xml";
						return Encoding.ASCII.GetBytes("<values><config><val>" + ServerName + "</val></config></values>");
					}
				}

				// Reached by unmatched paths and by handled paths whose rq code or file name
				// matched no branch above.
				return base.ProcessRequestedPage(ri);
			}


			/// <summary>
			/// Tests whether path resolves to baseDir or a location beneath it. GetFullPath
			/// collapses ".." segments before the prefix test.
			/// </summary>
			private static bool IsInsideBase(string baseDir, string path) {
				try {
					// Both sides end with exactly one separator, so "C:\web" does not accept
					// "C:\webx\a" and a path equal to the root counts as inside.
					string root = Path.GetFullPath(baseDir + @"\.").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
					string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
					// The comparison ignores case. Example: root "C:\srv\www\" rejects
					// "C:\srv\www\..\cfg\a", which resolves to "C:\srv\cfg\a\".
					return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
				} catch {
					// Paths that GetFullPath cannot resolve are treated as outside.
					return false;
				}
			}

			/// <summary>
			/// Writes a file after creating any missing folders, so an upload for a new node folder
			/// such as N002 succeeds.
			/// </summary>
			void WriteFile(string cFile, byte[] xContent) {
				FileInfo fi = new FileInfo(cFile);
				Directory.CreateDirectory(fi.DirectoryName);
				File.WriteAllBytes(cFile, xContent);
			}

		}
	}

}
