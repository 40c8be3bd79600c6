/*
 * Tests the web server reached through a Gdb opened with -startedbysim on a site folder, by
 * speaking raw HTTP/1.1 over TCP as a browser would. Site copies the CALTATRAWeb files into a new
 * folder and writes a Simulation_1.dat naming a free loopback port. Http builds one GET, or a
 * multipart POST when form pairs are given, and returns the whole raw answer with its headers.
 * Each test then runs its requests inside the Gdb's using block and checks the answers mostly by
 * matching their text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Tests.nvmdebugger;
using Xunit;

namespace Tests.webserver
{
    public class WebServerTests
    {
        /// <summary>A folder with a copy of bin/CALTATRAWeb and Simulation_1.dat naming a free port.</summary>
        static string Site(out int port)
        {
            string dir = Run.NewDir();
            foreach (string f in Directory.GetFiles(Path.Combine(Run.Bin, "CALTATRAWeb"), "*", SearchOption.AllDirectories))
            {
                // Cutting Run.Bin and its separator from f keeps the path from CALTATRAWeb down.
                // For example, Bin\CALTATRAWeb\a\b.html becomes dir\CALTATRAWeb\a\b.html.
                string to = Path.Combine(dir, f.Substring(Run.Bin.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // that the port is free for the server to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Only the [Simulator] section with CALTATRAWebPort is written, so every other setting
            // keeps its default.
            File.WriteAllText(Path.Combine(dir, "Simulation_1.dat"), "[Simulator]\nCALTATRAWebPort=" + port + "\n");
            return dir;
        }

        /// <summary>One request as a browser sends it (a form as multipart data); the whole answer.</summary>
        static string Http(int port, string path, string headers = "", params string[] form)
        {
            string body = "";
            // form holds name, value pairs, and an odd last item is ignored. Each part opens with
            // the boundary line --B.
            for (int i = 0; i + 1 < form.Length; i += 2)
                body += "--B\r\nContent-Disposition: form-data; name=\"" + form[i] + "\"\r\n\r\n" + form[i + 1] + "\r\n";
            if (form.Length > 0)
                headers += "Content-Type: multipart/form-data; boundary=B\r\nContent-Length: " + (body.Length + 7) + "\r\n";
            // Every line in headers must end in \r\n, as the cookie strings the callers pass do.
            // With no form, the request is a GET with an empty body.
            byte[] req = Encoding.ASCII.GetBytes((form.Length > 0 ? "POST " : "GET ") + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n"
                + headers + "\r\n" + body + (form.Length > 0 ? "--B--\r\n" : ""));
            // A refused connection is retried every 100 ms. Once ms reaches 10000 the filter fails
            // and the SocketException propagates, so the server gets about 10 s to start.
            for (int ms = 0; ; ms += 100)
                try
                {
                    using (var c = new TcpClient("127.0.0.1", port))
                    {
                        c.GetStream().Write(req, 0, req.Length);
                        c.GetStream().ReadTimeout = 20000;
                        // ReadToEnd returns only when the server closes the connection, so each
                        // answer comes back whole. The 20 s ReadTimeout bounds a read that never
                        // ends.
                        return new StreamReader(c.GetStream()).ReadToEnd();
                    }
                }
                catch (SocketException) when (ms < 10000)
                {
                    Thread.Sleep(100);    // the server is still starting
                }
        }

        [Fact]
        public void ABrowserWalksThePagesTheControllerValuesFilesAndUsers()
        {
            int port;
            string dir = Site(out port), web = Path.Combine(dir, "CALTATRAWeb");
            using (var g = new Gdb("-startedbysim", dir))
            {
                string page = Http(port, "/");
                Assert.Contains("<title>CALTATRAWeb</title>", page);
                // The Last-Modified value from the first answer is sent back as If-Modified-Since
                // in a request for /index.html, and the server must answer 304.
                string modified = Regex.Match(page, "Last-Modified: (.*)").Groups[1].Value;
                Assert.StartsWith("HTTP/1.1 304 Not Modified", Http(port, "/index.html", "If-Modified-Since: " + modified + "\r\n"));

                string login = Http(port, "/cgi-bin/authentication.cgi?rq=0x0001&user=admin&pwd=admin");
                Assert.Contains("<level>3</level>", login);
                // The cookie header is rebuilt from the mcxauth number in the login answer.
                // Requests that carry it act as admin.
                string cookie = "Cookie: mcxauth=" + Regex.Match(login, "mcxauth=([0-9]+)").Groups[1].Value + "\r\n";
                Assert.Contains("<level>3</level>", Http(port, "/cgi-bin/authentication.cgi?rq=0x0002", cookie));
                Assert.Contains("<AppName>app</AppName>", Http(port, "/cgi-bin/template.cgi?rq=0x0002"));
                // The template is filtered by the caller's level. Admin logs in at level 3, so
                // items needing access 1 appear and those needing access 4 don't.
                string tem = Http(port, "/cgi-bin/template.cgi?rq=0x0001&app=app", cookie);
                Assert.Contains("HeartbeatTime", tem);                  // access 1
                Assert.DoesNotContain("SerialNumber", tem);             // access 4, above the user's level

                Assert.Contains("<nodeid>1</nodeid>", Http(port, "/cgi-bin/req.cgi?rq=0x0204"));
                // A value written at 0x00550005 reads back as 42, next to 0x01101700, which
                // already holds 1000.
                Assert.Contains("<err>0</err>", Http(port, "/cgi-bin/req.cgi?rq=0x0401&addr0=0x00550005&val0=42"));
                string vals = Http(port, "/cgi-bin/req.cgi?rq=0x0400&addr0=0x00550005&addr1=0x01101700");
                Assert.Contains("<addr>0x00550005</addr><val>42</val><err>0</err>", vals);
                Assert.Contains("<addr>0x01101700</addr><val>1000</val><err>0</err>", vals);
                // Going from 0 to 10 with a period of 5 gives three sample blocks, as 10/5+1
                // predicts, and each block holds both values in address order.
                string his = Http(port, "/cgi-bin/hisdata.cgi?startt=0&endt=10&speriod=5&nsamples=9&addr0=0x00550005&addr1=0x01101700");
                Assert.Equal(3, Regex.Matches(his, "<samples>\n<value>42</value><value>1000</value>").Count);
                // A span of 0 to 1 at period 1 yields 2 sample blocks, even though nsamples asks
                // for 65537.
                Assert.Equal(2, Regex.Matches(Http(port, "/cgi-bin/hisdata.cgi?startt=0&endt=1&speriod=1&nsamples=65537&addr0=0x00550005"), "<samples>").Count);
                Assert.Equal(2, Regex.Matches(Http(port, "/cgi-bin/eldata.cgi?StartT=0&EndT=600&MaxEvents=2"), "<event>").Count);

                // The file written through writefile.cgi is read back with readfile.cgi. That
                // answer ends with the blank line after its headers and then the file's text.
                Assert.Contains("<err>0</err>", Http(port, "/cgi-bin/writefile.cgi", "", "file", "/notes.txt", "data", "hello"));
                Assert.EndsWith("\n\nhello", Http(port, "/cgi-bin/readfile.cgi?file=/notes.txt"));
                // The update data lands in http/swupd/N001 as F_001000, and fs.cgi then lists it
                // with size 4, the byte count of "code".
                Assert.EndsWith("<swupd><addr0>0x011000</addr0><err>0</err></swupd>",
                    Http(port, "/cgi-bin/swupd.cgi", "", "rq", "0x0500", "addr0", "0x01001000", "data", "code"));
                Assert.Equal("code", File.ReadAllText(Path.Combine(web, "http", "swupd", "N001", "F_001000")));
                Assert.Contains("<name>F_001000</name><size>4</size>", Http(port, "/cgi-bin/fs.cgi?rq=0x0101&path=/swupd/N001"));

                // Action 0 adds op at level 1 and saves it to config/authentication.xml. The user
                // list then shows entries but no passwords.
                Assert.Contains("<err>0</err>", Http(port, "/cgi-bin/authentication.cgi?rq=0x0004&user0=op&pwd0=op&level0=1&action0=0", cookie));
                Assert.Contains("<Name>op</Name>", File.ReadAllText(Path.Combine(web, "config", "authentication.xml")));
                string users = Http(port, "/cgi-bin/authentication.cgi?rq=0x0003", cookie);
                Assert.Contains("<Name>op</Name>", users);               // level 1, below the user's
                Assert.Contains("<Name>admin</Name>", users);            // the user's own
                Assert.DoesNotContain("<Password>op</Password>", users);
                Assert.Contains("CALTATRAWeb/1.0", Http(port, "/cgi-bin/config.cgi?rq=0x0002"));
                // Request 0x0000 ends the session, after which the same cookie gets level -1.
                Http(port, "/cgi-bin/authentication.cgi?rq=0x0000", cookie);
                Assert.Contains("<level>-1</level>", Http(port, "/cgi-bin/authentication.cgi?rq=0x0002", cookie));
            }
        }

        [Fact]
        public void ASavedUserLogsInAtOnceAndItsUpdateAndDeleteFollow()
        {
            int port;
            string dir = Site(out port), auth = "/cgi-bin/authentication.cgi?rq=";
            // login sends a 0x0001 login and returns a Cookie header with the new mcxauth number.
            // If the answer holds no mcxauth, the number is empty.
            Func<string, string> login = q => "Cookie: mcxauth=" + Regex.Match(Http(port, auth + "0x0001&" + q), "mcxauth=([0-9]+)").Groups[1].Value + "\r\n";
            using (var g = new Gdb("-startedbysim", dir))
            {
                string admin = login("user=admin&pwd=admin");
                // One 0x0004 request can carry several numbered users. Both are added here, and
                // boss can log in straight away at level 3.
                Http(port, auth + "0x0004&user0=op&pwd0=op&level0=1&action0=0&user1=boss&pwd1=pw&level1=3&action1=0", admin);
                Assert.Contains("<level>3</level>", Http(port, auth + "0x0002", login("user=boss&pwd=pw")));
                string users = Http(port, auth + "0x0003", admin);
                Assert.Contains("<Name>op</Name>", users);
                Assert.DoesNotContain("<Name>boss</Name>", users);     // at the viewer's level
                Http(port, auth + "0x0004&user0=op&pwd0=&level0=2&action0=0", admin);    // as the list, without passwords, gives it back
                // The empty pwd0 keeps op's old password, so op still logs in with op, now at
                // level 2.
                Assert.Contains("<level>2</level>", Http(port, auth + "0x0002", login("user=op&pwd=op")));

                // Action 1 deletes op in the same request that lowers boss to level 2. Once below
                // admin's level, boss shows up in admin's list.
                Http(port, auth + "0x0004&user0=op&pwd0=op&action0=1&user1=boss&pwd1=pw&level1=2&action1=0", admin);
                Assert.Contains("<level>2</level>", Http(port, auth + "0x0002", login("user=boss&pwd=pw")));
                users = Http(port, auth + "0x0003", admin);
                Assert.Contains("<Name>boss</Name>", users);
                Assert.DoesNotContain("<Name>op</Name>", users);
            }
        }

        [Fact]
        public void AUserChangesItsPasswordAndAnIdleSessionStaysAliveAMinute()
        {
            int port;
            string dir = Site(out port), auth = "/cgi-bin/authentication.cgi?rq=";
            Func<string, string> login = q => "Cookie: mcxauth=" + Regex.Match(Http(port, auth + "0x0001&" + q), "mcxauth=([0-9]+)").Groups[1].Value + "\r\n";
            using (var g = new Gdb("-startedbysim", dir))
            {
                string admin = login("user=admin&pwd=admin");
                // Saving admin with a new password replaces its entry instead of adding a second
                // one, and the old password stops working.
                Http(port, auth + "0x0004&user0=admin&pwd0=secret&level0=3&action0=0", admin);
                Assert.Single(Regex.Matches(File.ReadAllText(Path.Combine(dir, "CALTATRAWeb", "config", "authentication.xml")), "<Name>admin</Name>"));
                Assert.Contains("<level>-1</level>", Http(port, auth + "0x0001&user=admin&pwd=admin"));
                Assert.Contains("<level>3</level>", Http(port, auth + "0x0002", login("user=admin&pwd=secret")));
                Thread.Sleep(45000);    // idle, within the 90 s a session lives unused
                // The cookie from the first login still works after the idle wait and after the
                // password change.
                Assert.Contains("<level>3</level>", Http(port, auth + "0x0002", admin));
            }
        }

        [Fact]
        public void StartsOnlyWithAuthenticationAndRefusesPathsOutsideItsFolder()
        {
            int port;
            string dir = Site(out port), auth = Path.Combine(dir, "CALTATRAWeb", "config", "authentication.xml");
            // With authentication.xml moved away, the run writes CALTATRAWebPort=0 into
            // Simulation_1.dat.
            File.Move(auth, auth + ".off");
            using (var g = new Gdb("-startedbysim", dir))
                Assert.Contains("CALTATRAWebPort=0", File.ReadAllText(Path.Combine(dir, "Simulation_1.dat")));
            File.Move(auth + ".off", auth);
            // The port is written back before the second run, since the first run left 0 there.
            File.WriteAllText(Path.Combine(dir, "Simulation_1.dat"), "[Simulator]\nCALTATRAWebPort=" + port + "\n");
            using (var g = new Gdb("-startedbysim", dir))
            {
                // Paths using .. to leave the site folder get 404 for reads and err 21 for writes,
                // and no file appears in dir.
                Assert.StartsWith("HTTP/1.1 404 Not Found", Http(port, "/../config/authentication.xml"));
                Assert.StartsWith("HTTP/1.1 404 Not Found", Http(port, "/cgi-bin/readfile.cgi?file=//../../Simulation_1.dat"));
                Assert.Contains("<err>21</err>", Http(port, "/cgi-bin/writefile.cgi", "", "file", "//../../evil.txt", "data", "x"));
                Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            }
        }
    }
}
