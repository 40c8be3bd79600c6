/*
 * Downloads a zip package from the web and extracts it, with its password, into a folder
 * (LandeTec.ZipArchive), on a background thread. ProgressPercent (0-1) and ProgressDescr tell how
 * far it is; DownloadCompleted is raised at the end, with Success telling how it went. The window
 * itself shows the same progress when shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using LandeTec;

namespace MCXVPortConnector
{
    public class TDownloadUpdForm : Form
    {
        public delegate void DownloadCompletedEvent(TDownloadUpdForm frm);
        public event DownloadCompletedEvent DownloadCompleted;
        public bool Success = false;
        public float ProgressPercent = 0;
        public string ProgressDescr = "";

        WebClient Client;
        ZipArchive Zip;
        private Label lblStatus;
        private ProgressBar progressBar1;
        private System.Windows.Forms.Timer tmrRefresh;

        public TDownloadUpdForm()
        {
            lblStatus = new Label { Location = new Point(12, 12), Size = new Size(360, 20) };
            progressBar1 = new ProgressBar { Location = new Point(12, 36), Size = new Size(360, 20) };
            tmrRefresh = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
            tmrRefresh.Tick += delegate
            {
                lblStatus.Text = ProgressDescr;
                progressBar1.Value = (int)Math.Round(progressBar1.Maximum * ProgressPercent);
            };
            ClientSize = new Size(384, 70);
            Controls.AddRange(new Control[] { lblStatus, progressBar1 });
            Name = "TDownloadUpdForm";
            Text = "Download";
        }

        /// <summary>
        /// Downloads Url into LocalFile (a temporary file when null) and extracts it into OutputFolder.
        /// </summary>
        public void GetFileFromWebAndUnzipAsync(string Url, string LocalFile, string OutputFolder, string Password)
        {
            Thread t = new Thread(() => DownloadAndUnzip(Url, LocalFile, OutputFolder, Password)) { IsBackground = true, Name = "DownloadUpd" };
            t.Start();
        }

        void DownloadAndUnzip(string Url, string LocalFile, string OutputFolder, string Password)
        {
            string file = LocalFile ?? Path.GetTempFileName();
            try
            {
                ProgressDescr = "Downloading " + Url;
                Client = new WebClient();
                Client.DownloadProgressChanged += (s, e) => ProgressPercent = e.ProgressPercentage / 100f;
                Client.DownloadFileTaskAsync(Url, file).Wait();
                Zip = new ZipArchive { Password = Password };
                ProgressDescr = "Extracting";
                Success = Zip.ExtractZip(file, OutputFolder) > 0;
                ProgressPercent = 1;
                ProgressDescr = Success ? "Done" : "Can't extract the package";
            }
            catch (Exception ex)
            {
                Success = false;
                ProgressDescr = ex.Message;
            }
            if (LocalFile == null)
                File.Delete(file);
            Utils.CallDelegateThreadSafeAsync(DownloadCompleted, this);
        }

        public void Abort()
        {
            if (Client != null)
                Client.CancelAsync();
            if (Zip != null)
                Zip.Cancel = true;
        }
    }
}
