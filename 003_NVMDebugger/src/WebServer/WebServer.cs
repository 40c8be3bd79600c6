/*
 * Implements a small HTTP server on a TcpListener. StartListening starts a listener thread that
 * polls for connections, and each accepted socket gets its own thread running
 * ProcessClientRequest. That method reads the request, parses it into a TRequestInfo, asks
 * ProcessRequestedPage for a body and status, writes a response with Connection: Close, and the
 * socket is then closed. Subclasses override the logging hooks, ProcessRequestedPage, or the whole
 * ProcessClientRequest, as TRedirectorWebServer does to relay raw bytes to another host.
 * ServerCloseReq is the shared stop flag checked by the listener and relay loops.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;
using System.Text;
using System.IO;
using System.Web;
using System.Windows.Forms;

using LandeTec;

namespace WebServer
{
  public class TWebServer
  {
    /// <summary>
    /// One request parameter: val is the text value; bin is the raw bytes, filled only for
    /// multipart form parts.
    /// </summary>
    public class TParam
    {
      public TParam() {}

      public string name;
      public string val;
      public byte[] bin;
    };

    /// <summary>
    /// Carries the parsed request to ProcessRequestedPage and back; the handler sets Status, Mime,
    /// LastModified and Cookies to shape the response headers.
    /// </summary>
    public class TRequestInfo
    {
      public string File;
      public string Header;
      public List<TParam> Params;
      public string Status;
      public string Mime;
      public DateTime LastModified;
      public DateTime IfModifiedSince;
      
      public Socket sk;

      /// <summary>
      /// Linear search that returns the first parameter with this exact name; query, form and
      /// multipart parameters share one list.
      /// </summary>
      public string GetParamValue(string cName, string cDefault)
      {
        for (int i = 0; i < Params.Count; i++)
          if (Params[i].name == cName) return Params[i].val;
        return cDefault;
      }

      /// <summary>
      /// Query and url-encoded parameters have no bin, so for them this returns null; an absent
      /// name returns an empty array.
      /// </summary>
      public byte[] GetParamValueBin(string cName)
      {
        for (int i = 0; i < Params.Count; i++)
          if (Params[i].name == cName) return Params[i].bin;
        return new byte[0];
      }

      /// <summary>
      /// Searches the outgoing cookie list built by SetCookie, not the cookies the client sent.
      /// </summary>
      private TParam GetCookie(string cName)
      {
        for (int i = 0; i < Cookies.Count; i++)
          if (Cookies[i].name == cName) return Cookies[i];
        return null;
      }

      /// <summary>
      /// Reads a cookie sent by the client from the raw Header text, whose lines end in "\n" after
      /// parsing. The value runs from " name=" to the next ';'.
      /// </summary>
      public string GetCookieValue(string cName)
      {
        string s = "";
        int i = Header.IndexOf("\nCookie:");
        int j = -1;
        if (i != -1) j = Header.IndexOf("\n", i + 5);
        if (i == -1 && j == -1) return null;

        // Appending ';' lets the last cookie on the line end the same way as the others. Example:
        // "\nCookie: a=1; b=2" gives "\nCookie: a=1; b=2;", and looking up b yields "2".
        s = Header.Substring(i, j - i) + ";";
        // The match needs a leading space, so the first cookie right after "Cookie:" is found
        // through the space after the colon. LastIndexOf picks the last one if a name repeats.
        i = s.LastIndexOf(" " + cName + "=");
        j = -1;
        if (i != -1) j = s.IndexOf(";", i);
        // The offset skips the space, the name and '=' (name length + 2) to reach the value.
        if (j != -1) return s.Substring(i + cName.Length + 2, j - (i + cName.Length + 2));
        return null;
      }

      /// <summary>
      /// Adds the cookie or replaces its value; each entry is sent as a Set-Cookie header with
      /// path=/.
      /// </summary>
      public void SetCookie(string cName, string cValue)
      {
        TParam p = GetCookie(cName);
        if (p == null)
        {
          p = new TParam();
          p.name = cName;
          Cookies.Add(p);
        }
        p.val = cValue;
      }

      /// <summary>
      /// Cookies to send back in the response, not the ones received.
      /// </summary>
      public List<TParam> Cookies = new List<TParam>();
    }


    /// <summary>
    /// The mask is not used; the result is always the any-address.
    /// </summary>
    public IPAddress[] GetIPAddress(string cMask)
    {
      return new IPAddress[] { IPAddress.Any};
    }

    private TcpListener HTTPListener;

    public string ServerName = "WebServer/1.0";
    public int ServerPort = 80;
    public string DefaultFile = "index.html";
    public string BaseDir = ".";
    /// <summary>
    /// Milliseconds with no incoming data after which reading a request stops.
    /// </summary>
    public int RequestTimeout = 5000;

    /// <summary>
    /// Set by StopListening or by a failed start; polled by the listener and redirector loops.
    /// </summary>
    protected bool ServerCloseReq = false;
    private Thread thServer = null;
    /// <summary>
    /// Connection threads, guarded by lock on the list itself; finished threads are pruned whenever
    /// a new one is added.
    /// </summary>
    private List<Thread> thConnections = new List<Thread>();

    public void StartListening()
    {
      Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
      Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
      ServerCloseReq = false;

      // Only created here; binding happens on the listener thread, so a port already in use is
      // logged there and not thrown to the caller.
      HTTPListener = new TcpListener(IPAddress.Any, ServerPort);

      thServer = new Thread(StartListen);
      thServer.Name = "HTTP Listener";
      thServer.Start();
    }

    /// <summary>
    /// Sets the stop flag, waits up to 2 s for the listener thread, then aborts it and every
    /// connection thread. Another 2 s wait follows if any thread was still running.
    /// </summary>
    public void StopListening()
    {
      const int waittime = 2000; // 2s
      bool anyAlive = false;

      LogWriteLine("Stopping web server...");
      // Stopping a server that was never started only logs the message.
      if (thServer == null) return;

      ServerCloseReq = true;
      thServer.Join(waittime);
      if (thServer.IsAlive) anyAlive = true;
      thServer.Abort();
      lock (thConnections)
      {
        foreach(Thread th in thConnections)
        {
          if (th.IsAlive) anyAlive = true;
          th.Abort();
        }
      }
      if (anyAlive) Thread.Sleep(waittime); // wait until all connections are closed
      thServer = null;
      lock (thConnections) thConnections.Clear();
    }

    /// <summary>
    /// Empty logging hook for subclasses; every log call in this class goes through it.
    /// </summary>
    public virtual void LogWriteLine(string cMsg)
    {
    }

    public virtual void LogWriteLines(string cPrefix, string[] cMsg)
    {
      for (int i = 0; i < cMsg.Length; i++) LogWriteLine(cPrefix + cMsg[i]);
    }

    public virtual void LogWriteLines(string cPrefix, string cMultilineMsg)
    {
      // CRLF is folded to LF before splitting, so both line styles produce one log line per line.
      cMultilineMsg = cMultilineMsg.Replace("\r\n", "\n");
      LogWriteLines(cPrefix, cMultilineMsg.Split('\n'));
    }    



    /// <summary>
    /// Listener thread body; logs any exception and always stops the listener at the end.
    /// </summary>
    private void StartListen()
    {
      try
      {
        try
        {
          HTTPListener.Start();
          LogWriteLine("Web server is listening on " + HTTPListener.LocalEndpoint.ToString());
        }
        catch (SocketException e)
        {
          LogWriteLine("Web server can not be started: " + e.ToString());
          ServerCloseReq = true;
        }
        

        // Polling Pending every 100 ms instead of blocking in AcceptSocket lets the loop see
        // ServerCloseReq within about 100 ms.
        while (!ServerCloseReq)
        {
          while (!ServerCloseReq && !HTTPListener.Pending())
          {
            Thread.Sleep(100);
          }
          if (ServerCloseReq)
          {
            break;
          }
          Socket s = HTTPListener.AcceptSocket();
          if (s.Connected)
          {
            LogWriteLine("Client Connected. IP:" + s.RemoteEndPoint);
            Thread thClient = new Thread(ProcessRequest);
            lock (thConnections)
            {
              // Dead threads are pruned here, so the list grows only with live connections.
              thConnections.RemoveAll(delegate(Thread t) { return !t.IsAlive; });
              thConnections.Add(thClient);
            }
            thClient.Start(s);
          }
        }
      }
      catch (Exception e)
      {
        LogWriteLine("Web server exception: " + e.Message);
      }
      HTTPListener.Stop();
      LogWriteLine("Web server closed on " + HTTPListener.LocalEndpoint.ToString());
    }

    /// <summary>
    /// Per-connection thread entry: sets the en-US culture for this thread, runs the request, logs
    /// any exception, then closes the socket.
    /// </summary>
    private void ProcessRequest(Object data)
    {
      System.Net.Sockets.Socket sk = (System.Net.Sockets.Socket) data;

      Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
      Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

      try
      {
        ProcessClientRequest(sk);

        LogWriteLine("Client terminated. IP:" + sk.RemoteEndPoint);
      }
      catch (Exception e)
      {
        LogWriteLine("Client response exception: " + e.Message);
      }

      sk.Close();
    }

    /// <summary>
    /// Reads one whole request, parses method, URL, parameters and headers, builds the response
    /// headers, and sends headers then body.
    /// </summary>
    protected virtual void ProcessClientRequest(Socket sk)
    {
      int pos = 0;
      string cRequest, cHTTP;
      string cRawData = "";
      byte[] all_bin = new byte[0];
      string url = "";
      string cGetParam = "";
      int post_data_start = 0;
      int lost_time = 0;
      TRequestInfo ri = new TRequestInfo();

      // Polls the socket; each chunk is kept both as ASCII text and as raw bytes. ASCII decoding
      // turns every byte into one char, so string offsets equal byte offsets in all_bin.
      while (sk.Connected)
      {
        // reading all request header
        byte[] bin = new byte[sk.Available];
        if (sk.Available > 0) 
        {
          lost_time = 0;
          sk.Receive(bin);
        }
        else
        {
          LogWriteLine("  waiting more data...");
          Thread.Sleep(200);
          lost_time += 200;
          if (lost_time >= RequestTimeout) break;
        }
        // A silent poll reads zero bytes, so the steps below run with empty data and the timeout
        // counter grows by 200 ms. It resets whenever data arrives.
        string sBuff = Encoding.ASCII.GetString(bin);
        byte[] all_bin_next = new byte[all_bin.Length + bin.Length];
        Array.Copy(all_bin, all_bin_next, all_bin.Length);
        Array.Copy(bin, 0, all_bin_next, all_bin.Length, bin.Length);
        all_bin = all_bin_next;

        if (sBuff.Length > 0) LogWriteLines("  <  ", sBuff);

        cRawData += sBuff;

        // The header ends at the earlier of a bare "\n\n" or "\r\n\r\n", and the body starts after
        // it. Example: CRLFCRLF found at index 40 makes the body start at 44.
        post_data_start = cRawData.IndexOf("\n\n");
        int crlfHeaderEnd = cRawData.IndexOf("\r\n\r\n");
        if (post_data_start < 0 || (crlfHeaderEnd >= 0 && crlfHeaderEnd < post_data_start))
        {
          post_data_start = crlfHeaderEnd;
          if (post_data_start >= 0) post_data_start += 4;
        }
        else
        post_data_start += 2;
        // With no Content-Length the request is complete once the header ends; otherwise reading
        // goes on until that many bytes follow the header.
        if (post_data_start > 0)
        {
          string cContentLength = GetHeaderValue("Content-Length", cRawData);
          if (cContentLength != null)
          {
            // The value is taken from the raw CRLF text, so it keeps a trailing '\r'; int.Parse
            // accepts trailing whitespace.
            int length = int.Parse(cContentLength);
            if (all_bin.Length - post_data_start >= length)
              break; // we have whole block
          }
          else break; // we have whole block
        }
      }


      // parsing request
      ri.Header = cRawData.Substring(0, post_data_start).Replace("\r\n", "\n");
      // Header is stored with LF line endings so GetHeaderValue and GetCookieValue can find
      // "\n"-led lines. The client date is turned to local time to match File.GetLastWriteTime.
      string cMod = GetHeaderValue("If-Modified-Since", ri.Header);
      if (cMod != null) ri.IfModifiedSince = DateTime.Parse(cMod).ToLocalTime();

      // Splits the request line at " HTTP/": the 8 characters after the space are the version,
      // e.g. "HTTP/1.1", and the text before is method and URL, e.g. "GET /a?x=1".
      pos = cRawData.IndexOf(" HTTP/") + 1;
      cHTTP = cRawData.Substring(pos, 8);
      cRequest = cRawData.Substring(0, pos - 1);


      string[] all = cRequest.Split(' ');
      if (all.Length >= 2) url = all[1];
      ri.Params = new List<TParam>();

      int i;
      // The query string is split off before URL-decoding, so an encoded '?' in a path is not
      // taken as the separator.
      i = url.IndexOf("?");
      if (i >= 0)
      {
        cGetParam = url.Substring(i + 1); // for GET method
        url = url.Substring(0, i);
      }

      string cContentType = GetHeaderValue("Content-Type", ri.Header);
      // parsing form or multipart data
      if (cContentType != null && cContentType.StartsWith("multipart/form-data;"))
      {
        // Part delimiter: "--" plus the boundary from Content-Type, or this fixed text when no
        // boundary is given.
        const string sepstr = "\r\n\r\n-------\r\n";
        string cSep = sepstr;
        pos = cContentType.IndexOf("boundary=");
        if (pos >= 0) cSep = "--" + cContentType.Substring(pos + 9);

        // parsing params
        pos = cRawData.IndexOf("\r\n" + cSep + "\r\n");
        // Each part is matched as CRLF + delimiter + CRLF; the header's final CRLF comes before
        // the first delimiter, so the first part is found too.
        while (pos >= 0 && pos < cRawData.Length)
        {
          TParam tp = new TParam();
          // Adding 8 moves past '; name="'. A failed search gives -1 + 8 = 7, which is below 8 and
          // ends the loop.
          int ss = cRawData.IndexOf("; name=\"", pos) + 8;
          if (ss < 8) break;
          int se = cRawData.IndexOf("\"", ss);
          tp.name = cRawData.Substring(ss, se - ss);
          // The part's own headers end at the blank line; the value starts 4 characters later.
          pos = cRawData.IndexOf("\r\n\r\n", se);
          ss = pos + 4;
          // The value ends at the next part delimiter, or at the closing delimiter (boundary
          // followed by "--") for the last part.
          se = cRawData.IndexOf("\r\n" + cSep + "\r\n", ss);
          if (se < 0) se = cRawData.IndexOf("\r\n" + cSep + "--\r\n", ss);
          tp.val = cRawData.Substring(ss, se - ss);
          tp.bin = new byte[se - ss];
          // Raw bytes are copied with the same offsets as the string, which holds because of the
          // one-char-per-byte ASCII decoding.
          Array.Copy(all_bin, ss, tp.bin, 0, tp.bin.Length);
          ri.Params.Add(tp);
          // Moves past CRLF + delimiter + CRLF (4 + delimiter length) to the next part.
          pos = se + 4 + cSep.Length;
        }
      }
      else
      {
        // A non-multipart body is treated as url-encoded and joined to the query. Example:
        // "/p?a=1" with body "b=2" gives "a=1&b=2", so a and b end up in one list.
        cGetParam = cGetParam + "&" + cRawData.Substring(post_data_start);
      }

      string[] items;
      // Empty entries from a missing query or body are dropped. An item without '=' becomes a name
      // with an empty value; names are not URL-decoded, values are.
      if (cGetParam.Length > 0) items = cGetParam.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
      else items = new string[0];
      for (i = 0; i < items.Length; i++)
      {
        TParam tp = new TParam();

        pos = items[i].IndexOf("=");
        if (pos < 0) 
        {
          tp.name = items[i];
          tp.val = "";
        }
        else
        {
          tp.name = items[i].Substring(0, pos);
          tp.val = HttpUtility.UrlDecode(items[i].Substring(pos + 1));
        }
        ri.Params.Add(tp);
      }

      url = HttpUtility.UrlDecode(url);

      ri.File = url;
      ri.Status = "200 OK";
      ri.sk = sk;
      string Response = "";
      byte[] data = null;

      // Any method other than GET or POST gets a fixed 400 page and never reaches
      // ProcessRequestedPage.
      if (all.Length < 1 || (all[0] != "GET" && all[0] != "POST"))
      {
        LogWriteLine("Only GET and POST methods are supported. " + cRequest);
        ri.File = "";
        ri.Status = "400 Bad Request";
        ri.Mime = "text/html";
        data = Encoding.ASCII.GetBytes("<html><head><title>400 Bad Request</title></head><body><h1>Bad Request</h1><p>The request can not be handled.</p></body></html>");
      }
      else
        data = ProcessRequestedPage(ri);

      // Response header lines end in bare "\n". The version echoes the client's request line.
      Response += cHTTP + " " + ri.Status + "\n";
      Response += "Server: " + ServerName + "\n";
      for (i = 0; i < ri.Cookies.Count; i++)
        Response += "Set-Cookie: " + ri.Cookies[i].name + "=" + ri.Cookies[i].val + "; path=/\n";
      if (ri.Mime != null) Response += "Content-Type: " + ri.Mime + "\n";
      // Year 1 means LastModified was never set (or was reset for a 304), so no Last-Modified or
      // Cache-Control header is sent.
      if (ri.LastModified.Year > 1)
      {
        // "G\\MT" writes a literal GMT after the time in universal time, e.g. "Mon, 03 Feb 2020
        // 14:05:09 GMT".
        Response += "Last-Modified: " + ri.LastModified.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss G\\MT") + "\n";
        Response += "Cache-Control: max-age=0\n";
      }
      // No Content-Length is sent when the body is null, as in a 304 reply.
      if (data != null) Response += "Content-Length: " + data.Length.ToString() + "\n";
      Response += "Connection: Close\n";
      Response += "\n";

      LogWriteLines("  >  ", Response);
      sk.Send(Encoding.ASCII.GetBytes(Response));

      if (data != null)
      {
        LogWriteLines("  >  ", Encoding.ASCII.GetString(data));
        sk.Send(data);
      }
    }

    /// <summary>
    /// Returns the text after "Name: " up to the end of that line, or null. The name must follow a
    /// "\n", so the request line itself never matches, and the match is case-sensitive.
    /// </summary>
    private string GetHeaderValue(string cName, string cHeader)
    {
      string val = null;
      int pos = cHeader.IndexOf("\n" + cName + ": ");
      if (pos >= 0)
      {
        // Skips the leading "\n", the name and ": " (3 + name length) to reach the value.
        pos += 3 + cName.Length;
        int pos2 = cHeader.IndexOf("\n", pos);
        val = cHeader.Substring(pos, pos2 - pos);
      }
      return val;
    }

    /// <summary>
    /// Default handler: serves files under BaseDir, returning the body and setting Status, Mime and
    /// LastModified on ri.
    /// </summary>
    protected virtual byte[] ProcessRequestedPage(TRequestInfo ri)
    {
      if (ri.File == "/") ri.File += DefaultFile;
      // The URL path is appended to BaseDir with backslashes. Example: BaseDir "." and
      // "/img/a.png" give ".\img\a.png".
      string filename = BaseDir + ri.File.Replace("/", "\\");
      // A path that resolves outside BaseDir gets the same 404 as a missing file.
      if (!IsInsideBaseDir(filename) || !File.Exists(filename))
      {
        ri.Status = "404 Not Found";
        LogWriteLine("  File not found: " + ri.File);
        ri.Mime = "text/html";
        return Encoding.ASCII.GetBytes("<html><head><title>404 Not Found</title></head><body><h1>Not Found</h1><p>The requested URL was not found on this server.</p></body></html>");
      }

      ri.LastModified = File.GetLastWriteTime(filename);
      // File time and If-Modified-Since are compared in whole seconds; when they differ the file
      // is sent, and when they match a 304 with no body is returned.
      if ((int)(ri.LastModified - ri.IfModifiedSince).TotalSeconds != 0)
      {
        LogWriteLine("  Sending file: " + ri.File);
        byte[] data = File.ReadAllBytes(filename);
        ri.Mime = GetMimeType(filename);
        return data;
      }

      ri.Status = "304 Not Modified";
      // Reset so ProcessClientRequest sends no Last-Modified header on a 304.
      ri.LastModified = DateTime.MinValue;
      return null;
    }

    /// <summary>
    /// Compares full normalized paths, so ".." segments are resolved before the check; any path
    /// error counts as outside.
    /// </summary>
    private bool IsInsideBaseDir(string filename)
    {
      try
      {
        // An empty BaseDir is treated as the root of the current drive.
        string basePath = Path.GetFullPath(string.IsNullOrEmpty(BaseDir) ? "\\" : BaseDir);
        // A trailing separator stops base "C:\web" from accepting "C:\web2\x".
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(filename);
        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Collects every decoded value whose item starts with "name=", for keys that repeat; it works
    /// on a raw split items array, not on ri.Params.
    /// </summary>
    protected string[] GetParamValueArray(string[] items, string cName)
    {
      List<string> l = new List<string>();
      cName += "=";
      for (int i = 0; i < items.Length; i++)
        if (items[i].StartsWith(cName))
          l.Add(HttpUtility.UrlDecode(items[i].Substring(cName.Length)));
      return l.ToArray();
    }

    public static string GetMimeType(string cFile)
    {
      FileInfo fi = new FileInfo(cFile);
      // Matching is by lower-cased extension.
      switch(fi.Extension.ToLower())
      {
        case ".jpg":
        case ".jpeg":
          return "image/jpeg";
        case ".bmp":
          return "image/bmp";
        case ".gif":
          return "image/gif";
        case ".tif":
        case ".tiff":
          return "image/tiff";

        case ".txt":
          return "text/plain";

        case ".png":
          return "image/png";
        case ".zip":
          return "application/zip";
        case ".ico":
          return "image/icon";

        case ".mid":
          return "audio/mid";
        case ".mp3":
          return "audio/mpeg";
        case ".avi":
          return "video/x-msvideo";
        case ".qt":
          return "video/quicktime";
        case ".swf":
          return "application/x-shockwave-flash";
        case ".pdf":
          return "application/pdf";

        case ".js":
          return "text/javascript";
        case ".css":
          return "text/css";
        case ".html":
        case ".htm":
          return "text/html";
        // Unknown or missing extensions are served as HTML.
        default:
          return "text/html";
      }
    }
  }


  /// <summary>
  /// Skips HTTP parsing and relays raw bytes both ways between each client and
  /// RedirectedHost:RedirectedPort.
  /// </summary>
  public class TRedirectorWebServer : TWebServer
  {
    public string RedirectedHost = "127.0.0.1";
    public int RedirectedPort = 8080;

    /// <summary>
    /// Connects to the target, then polls both sockets every 100 ms, forwarding whatever is
    /// available in each direction. A connect failure propagates to ProcessRequest, which logs it;
    /// the target socket is closed in finally and the client socket by ProcessRequest.
    /// </summary>
    protected override void ProcessClientRequest(Socket sk)
    {
      const int traversetimeout = 3000;

      LogWriteLine("  Opening redirected client");
      Socket sk_redirected = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
      try
      {
      sk_redirected.Connect(RedirectedHost, RedirectedPort);

      // Idle countdown in milliseconds, reset to 3000 whenever either side has data. It drops by
      // 100 per idle poll and the loop ends once it goes below zero, after 31 idle polls (about
      // 3.1 s).
      int timeunconnected = traversetimeout;
      while (sk_redirected.Connected && sk.Connected && !ServerCloseReq)
      {
        if (sk.Available + sk_redirected.Available == 0)
        {
          if (timeunconnected < 0) break;
          timeunconnected -= 100;
          Thread.Sleep(100);
        }
        else
        {
          timeunconnected = traversetimeout;
          byte[] data;
          // Client-to-target direction; buffers are sized to what is available now, so each pass
          // forwards one snapshot.
          data = new byte[sk.Available];
          if (data.Length > 0)
          {
            LogWriteLine("    redirecting data > " + sk.Available.ToString());
            sk.Receive(data);
            LogWriteLines("      > ", Encoding.UTF8.GetString(data));
            sk_redirected.Send(data);
          }
          // Target-to-client direction, handled in the same pass after the client data.
          data = new byte[sk_redirected.Available];
          if (data.Length > 0)
          {
            LogWriteLine("    redirecting data < " + sk_redirected.Available.ToString());
            sk_redirected.Receive(data);
            LogWriteLines("      < ", Encoding.UTF8.GetString(data));
            sk.Send(data);
          }
        }
      }
      }
      finally
      {
      LogWriteLine("  Closing redirected client");
      // Only the target-side socket is closed here; the client socket is closed by ProcessRequest.
      sk_redirected.Close();
      }
    }
  }
}
