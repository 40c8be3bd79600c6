/*
 * Listens on a TCP socket, on loopback unless PublicServer is set, and serves one client at a time
 * on a background thread. Incoming bytes are stripped of telnet control sequences and handed to
 * ReceivedData, which raises OnReceivedData. Serial settings carried in subnegotiations update
 * Baudrate, DataBit, Parity, StopBit and Flow. Write sends to the most recently accepted client.
 * StartListening creates the listener and thread, so it must run before StopListening, which sets
 * ServerCloseReq, waits for the thread and then aborts it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

namespace TelnetServer
{
	public class TTelnetServer
	{
		public int Parity = 0;
		public int Flow = 0;
		public bool PublicServer;
		
		public void StartListening()
		{
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
			Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
			ServerCloseReq = false;
			TelnetListener = new TcpListener(PublicServer ? IPAddress.Any : IPAddress.Loopback, ServerPort);
			thServer = new Thread(new ThreadStart(StartListen));
			thServer.Name = "Telnet Listener";
			thServer.Start();
		}
		
		public void StopListening()
		{
			// The same 2000 ms serves as the join timeout and as the extra sleep given when a
			// thread was still running.
			int waitST = 2000;
			bool SlowExit = false;
			LogWriteLine("Stopping server...");
			if (thServer == null) {
				return;
			}
			ServerCloseReq = true;
			thServer.Join(waitST);
			if (thServer.IsAlive) {
				SlowExit = true;
			}
			thServer.Abort();
			foreach (Thread th in thConnections) {
				if (th.IsAlive) {
					SlowExit = true;
				}
				th.Abort();
			}
			if (SlowExit) {
				// gets some more time to close transfer in progress...
				Thread.Sleep(waitST);
			}
			thServer = null;
			thConnections.Clear();
		}

		public virtual void LogWriteLine(String cMsg)
		{
		}


		public virtual void LogWriteLines(String cPrefix, String[] cMsg)
		{
			for (int j = 0; j < cMsg.Length; j++)
			{
				LogWriteLine(cPrefix + cMsg[j]);
			}
		}


		public virtual void LogWriteLines(String cPrefix, String cMultilineMsg)
		{
			cMultilineMsg = cMultilineMsg.Replace("\r\n", "\n");
			string[] vet = cMultilineMsg.Split(new char[] { '\n' });
			LogWriteLines(cPrefix, vet);
		}

		
		public int ServerPort = 23;
		public int Baudrate = 19200;
		public int DataBit = 8;
		public int StopBit = 1;
		public event ReceivedData OnReceivedData;
		/// <summary>
		/// Polled by the accept loop and the client loop on the listener thread, while
		/// StopListening sets it from the caller's thread.
		/// </summary>
		protected bool ServerCloseReq;
		private TcpListener TelnetListener;
		private Thread thServer;
		private List<Thread> thConnections = new List<Thread>();

		/// <summary>
		/// Last accepted socket; it stays assigned after the client leaves, so Write checks
		/// Connected before sending.
		/// </summary>
		private Socket theClient = null;
		
		private void StartListen()
		{
			try {
				try {
					TelnetListener.Start();
					LogWriteLine("Telnet server is listening on " + TelnetListener.LocalEndpoint.ToString());
				} catch (SocketException ex) {
					LogWriteLine("Server can not be started: " + ex.ToString());
					ServerCloseReq = false;
				}
				while (!ServerCloseReq) {
					// Pending is polled every 100 ms so a close request is seen without blocking
					// inside AcceptSocket.
					while (!ServerCloseReq && !TelnetListener.Pending()) {
						Thread.Sleep(100);
					}
					if (ServerCloseReq) { break; }
					Socket sk = TelnetListener.AcceptSocket();
					if (sk.Connected) {
						// Stopping the listener while a client is served limits it to one
						// connection; ProcessRequest runs on this same thread, and Start(1)
						// reopens with a backlog of one when it returns.
						TelnetListener.Stop();
						LogWriteLine("Client Connected. IP:" + sk.RemoteEndPoint);
						theClient = sk;
						ProcessRequest(sk);
						TelnetListener.Start(1);
					}
				}
			} catch (Exception ex) {
				LogWriteLine("Server exception: " + ex.Message);
			}
			TelnetListener.Stop();
			LogWriteLine("Server closed on " + TelnetListener.LocalEndpoint.ToString());
		}
		
		private void ProcessRequest(object data)
		{
			Socket sk = (Socket)data;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
			Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
			try {
				ProcessClientRequest(sk);
				LogWriteLine("Client terminated. IP:" + sk.RemoteEndPoint);
			} catch (Exception ex) {
				LogWriteLine("Client response exception: " + ex.Message);
			}
			sk.Close();
		}
		
		/// <summary>
		/// Process the requests from the client connected to sk socket.
		/// </summary>
		protected virtual void ProcessClientRequest(Socket sk)
		{
			while (sk.Connected && !ServerCloseReq) {
				if (sk.Available > 0) {
					byte[] bv = new byte[sk.Available];
					sk.Receive(bv);
					ProcessTelnetCommands(ref bv);
					if (bv.Length > 0) {
						ReceivedData(bv);
					}
				} else {
					// With nothing buffered, Poll waits 1 microsecond; readable with zero bytes
					// available means the peer closed, otherwise the loop sleeps 10 ms.
					if (sk.Poll(1, System.Net.Sockets.SelectMode.SelectRead)) {
						// In this case, either the socket is closed or there is data available
						if (sk.Available == 0) { // no data available => closed client
							break;
						}
					} else {
						Thread.Sleep(10);
					}
				}
			}
		}
		
		public bool Write(byte[] data, int iStart, int iLen)
		{
			if ((theClient != null) && (theClient.Connected)) {
				// each data byte 255 goes doubled, as ProcessTelnetCommands reads it
				List<byte> bv = new List<byte>();
				for (int i = iStart; i < iStart + iLen; i++) {
					bv.Add(data[i]);
					if (data[i] == 255) {
						bv.Add(255);
					}
				}
				theClient.Send(bv.ToArray());
			}
			// Returns true whether or not bytes were sent.
			return true;
		}
		
		public virtual void ReceivedData(byte[] data)
		{			
			if (OnReceivedData != null) {
				OnReceivedData.Invoke(data);
			}
		}

								
		/// <summary>
		/// Removes any telnet command from the received string
		/// </summary>
		private void ProcessTelnetCommands(ref byte[] xBuffer)
		{
			int i = 0;
			// Byte 255 starts a control message; each one is cut out of the buffer and scanning
			// resumes where it began. The loop stops before the last byte, so a lone trailing 255
			// is kept. Example: 65,255,255,66 becomes 65,255,66, and the doubled 255 yields one
			// data byte that is not passed on as a command.
			while (i < xBuffer.Length - 1) {
				if (xBuffer[i] == 255) {
					int iStart = i; // start of control message
					// A subnegotiation runs to the first 240. Example:
					// 255,250,44,1,0,0,75,0,255,240 spans all ten bytes and is handed whole to
					// ProcessOneTelnetCommand.
					if (xBuffer[i + 1] == 250) {
						// subnegotiation message (e.g. baudrate), up to its end marker
						for (; (i < xBuffer.Length) && (xBuffer[i] != 240); i++);
					} else if (xBuffer[i + 1] == 255) {
						// single char, jump next byte
						iStart++;
						i++;
					} else {
						// normal command, 2 bytes, or 3 with the option byte of WILL/WONT/DO/DONT
						i = Math.Min(i + (xBuffer[i + 1] >= 251 ? 2 : 1), xBuffer.Length - 1);
					}
					
					int iLen = i - iStart + 1;
					if (xBuffer[i] != 255) { // we don't know yet the last char...
						LogWriteLine("Command received");
						ProcessOneTelnetCommand(xBuffer, iStart, iLen);
					}
					
					// removes control message
					byte[] nBuffer = new byte[xBuffer.Length - iLen];
					Array.Copy(xBuffer, 0, nBuffer, 0, iStart);
					Array.Copy(xBuffer, i + 1, nBuffer, iStart, xBuffer.Length - i - 1);
					xBuffer = nBuffer;
					i = iStart;
				} else {
					i++;
				}
			}
		}
		
		private void ProcessOneTelnetCommand(byte[] xBuffer, int iStart, int iLen)
		{
			int i = iStart;
			// A setting needs at least seven bytes, with 250 after the leading 255 and then option
			// byte 44; the fourth byte picks the setting and its value follows. The baud rate is
			// read big-endian from four bytes, so 0,0,75,0 gives 75 << 8 = 19200.
			if ((iLen >= 7) && (xBuffer[i + 1] == 250) && (xBuffer[i + 2] == 44)) {
				switch (xBuffer[i + 3])
				{
					case 1: // BaudRate
						Baudrate = (xBuffer[i + 4] << 24) + (xBuffer[i + 5] << 16) + (xBuffer[i + 6] << 8) + xBuffer[i + 7];
						LogWriteLine("  Baudrate: " + Baudrate);
						break;
					case 2: // DataBit
						DataBit = xBuffer[i + 4];
						LogWriteLine("  DataBit: " + DataBit);
						break;
					case 3: // Parity
						// Parity stores the received byte minus one, so 1 becomes 0.
						Parity = xBuffer[i + 4] - 1;
						LogWriteLine("  Parity: " + Parity);
						break;
					case 4: // StopBit
						StopBit = xBuffer[i + 4];
						LogWriteLine("  StopBit: " + StopBit);
						break;
					case 5: // Flow
						Flow = xBuffer[i + 4];
						LogWriteLine("  Flow: " + Flow);
						break;
				}
			}
		}
	}
	
	public delegate void ReceivedData(byte[] data);
}
