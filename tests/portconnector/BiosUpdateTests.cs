using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

namespace Tests.portconnector
{
    /// <summary>
    /// The bios web site that the code names (updates.example) served from this machine: /etc/hosts points the name
    /// here while it runs, and python's http.server serves Dir over https on port 443 with a certificate made for the
    /// site, which the program trusts only while the site is up.
    /// </summary>
    sealed class BiosSite : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the hosts text and the
        /// certificate callback are captured before either is changed, and Dispose restores them.
        /// </summary>
        public readonly string Dir = Run.NewDir();
        readonly string hosts = File.ReadAllText("/etc/hosts");
        readonly RemoteCertificateValidationCallback check = ServicePointManager.ServerCertificateValidationCallback;
        Process http;

        public BiosSite()
        {
            // A using block does not dispose an object whose constructor throws, so any failure
            // here cleans up itself before rethrowing.
            try
            {
                Directory.CreateDirectory(Path.Combine(Dir, "webver"));
                File.AppendAllText("/etc/hosts", "127.0.0.1 updates.example\n");
                string pem = Run.NewDir();
                // Makes a self-signed certificate for the site's name into a fresh folder, and
                // waits for it because the next line reads it.
                Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=updates.example -addext subjectAltName=DNS:updates.example -keyout key.pem -out cert.pem") { WorkingDirectory = pem, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }).WaitForExit();
                string hash = new X509Certificate(Path.Combine(pem, "cert.pem")).GetCertHashString();
                // Certificates that pass normal validation are accepted, and so is the one just
                // generated, compared by its hash.
                ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => errors == SslPolicyErrors.None || cert.GetCertHashString() == hash;
                // The server's root is Dir, so request paths under /webver map to Dir/webver.
                http = Process.Start(new ProcessStartInfo("python3", "-c \"import http.server, ssl; c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); c.load_cert_chain('" + pem + "/cert.pem', '" + pem + "/key.pem'); s = http.server.ThreadingHTTPServer(('127.0.0.1', 443), http.server.SimpleHTTPRequestHandler); s.socket = c.wrap_socket(s.socket, server_side=True); s.serve_forever()\"") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                // Blocks until port 443 accepts a connection, so the tests never race the server
                // start.
                App.Until(() => { try { new TcpClient("127.0.0.1", 443).Close(); return true; } catch (SocketException) { return false; } });
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            File.WriteAllText("/etc/hosts", hosts);
            ServicePointManager.ServerCertificateValidationCallback = check;
            // http is null when the constructor failed before starting the server.
            if (http != null && !http.HasExited)
                http.Kill();
            http?.WaitForExit(5000);
        }
    }

    /// <summary>
    /// xUnit does not run tests of one collection in parallel, and these tests share /etc/hosts,
    /// port 443 and the program's static state.
    /// </summary>
    [Collection("portconnector")]
    public class BiosUpdateTests
    {
        const string NewBios = "There is a new version of bios available! Do you want to get it?";

        /// <summary>The bios package at web/name: a zip, with the code's password, of files given as name, text, ...</summary>
        static void Package(string web, string name, params string[] files)
        {
            string dir = Run.NewDir();
            // files holds pairs of name and content, so it must have an even length.
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
            object zip = Activator.CreateInstance(App.Type("Program").Assembly.GetType("LandeTec.ZipArchive"));
            // The archive password is read from the form's BiosPwd member, so the download can be
            // opened with it.
            zip.GetType().GetField("Password").SetValue(zip, App.Get(App.Type("TUpdateBiosForm"), "BiosPwd"));
            App.Call(zip, "CreateZip", Path.Combine(web, name), dir, null);
        }

        /// <summary>Clicks a button of the bios update form once it is idle and the button enabled.</summary>
        static void Click(Form f, string button)
        {
            // The check and the click both run on the form's thread, and the lambda returns true
            // only after the click, so each button is pressed once.
            App.Until(() => (bool)f.Invoke(new Func<bool>(() =>
            {
                var b = (Button)App.Get(f, button);
                if (App.Get(f, "Status").ToString() != "Idle" || !b.Enabled)
                    return false;
                b.PerformClick();
                return true;
            })));
        }

        [Fact]
        public void BiosPackageFromTheWebUpdatesTheNodeAndTheInterfaceDevice()
        {
            using (var site = new BiosSite())
            using (var app = new App())
            {
                string web = Path.Combine(site.Dir, "webver");
                // The package's mmimyk.cfg lists a download for each of the two bios files and
                // their new versions.
                Package(web, "bios.zip", "mmimyk.cfg", "!DOWN caltatra08.bin BIOS CHKC 5\n// caltatra08.bin 1.40\n!DOWN mmimyk.bin BIOS CHKC 13\n// mmimyk.bin 4.20\n",
                    "caltatra08.bin", "BIOS 1.40 of the controller", "mmimyk.bin", "BIOS 4.20 of the interface");
                // The released-version file carries version 140 and the package's download link.
                File.WriteAllText(Path.Combine(web, "ReleasedBios.webver"), "<TWebVersionChecker><Version>140</Version><DownloadUrl>https://updates.example/webver/bios.zip</DownloadUrl></TWebVersionChecker>");
                app.Catalogue(Path.Combine(Run.NewDir(), "bios"));
                app.StartBridge();
                Form f = app.Tool("mnuUpdateBios", "TUpdateBiosForm");
                var list = (ListView)App.Get(f, "lstNetwork");
                Click(f, "btnCheckUpd");
                Assert.Equal(NewBios, App.Box(DialogResult.Yes));
                // Node 1 is expected to show version 1.00 marked red with 1.40 available. The wait
                // is up to 30 seconds because the catalogue is read again.
                App.Until(() => App.Row(list, 1) == "|1|Controller 08|1.00(red)|1.40", 30000);   // the catalogue read again
                Assert.Equal("|127|MMIMYK interface|4.12(red)|4.20", App.Row(list, 0));
                // Both devices must be ticked for the update before it is started.
                Assert.True(f.Invoke(new Func<bool>(() => list.Items[0].Checked && list.Items[1].Checked)) as bool?);

                Click(f, "btnUpdateBios");
                Assert.Equal("Success", App.Box());
                object myk = App.Get(App.Get(App.Type("Program"), "caltatra"), "MyK");
                // 420 is interface version 4.20 from the package.
                Assert.Equal(420, myk.GetType().GetProperty("MyKVersion").GetValue(myk));
                Assert.Equal(27, App.Read(1, 0x1F5001));   // caltatra08.bin by domain download
                Assert.Equal(1, App.Read(1, 0x1F5101));
            }
        }

        [Fact]
        public void NewerBetaBiosIsFoundByItsServerDateAgainAndAgain()
        {
            using (var site = new BiosSite())
            using (var app = new App())
            {
                string web = Path.Combine(site.Dir, "webver");
                Package(web, "beta.zip", "mmimyk.cfg", "// beta");
                // Unlike the released file, this one carries no Version, so the package's date
                // stands in as its version.
                File.WriteAllText(Path.Combine(web, "BetaBios.webver"), "<TWebVersionChecker><DownloadUrl>https://updates.example/webver/beta.zip</DownloadUrl></TWebVersionChecker>");
                app.Catalogue(Path.Combine(Run.NewDir(), "bios"));
                Form f = app.Tool("mnuUpdateBios", "TUpdateBiosForm");
                f.Invoke(new Action(() =>
                {
                    // Beta packages are only considered with this field set and the checkbox
                    // ticked, both set on the form's thread.
                    f.GetType().GetField("EnableBetaBios").SetValue(f, true);
                    ((CheckBox)App.Get(f, "chkUseBetaBios")).Checked = true;
                }));
                foreach (int day in new[] { 6, 7 })   // a newer beta each time, its date as its version (from 2022 past an int)
                {
                    var date = new DateTime(2024, 5, day, 7, 8, 0, DateTimeKind.Utc);
                    // The server reports the zip's file time, so moving it forward makes each pass
                    // see a newer beta.
                    File.SetLastWriteTimeUtc(Path.Combine(web, "beta.zip"), date);
                    Click(f, "btnCheckUpd");
                    Assert.Equal(NewBios, App.Box(DialogResult.Yes));
                    // The stored value is the local time as yyMMddHHmm, which is why it is read as
                    // a long.
                    App.Until(() => (long)App.Get(App.Get(f, "Config"), "LastDownloadedBetaBios") == long.Parse(date.ToLocalTime().ToString("yyMMddHHmm")));
                }
            }
        }
    }
}
