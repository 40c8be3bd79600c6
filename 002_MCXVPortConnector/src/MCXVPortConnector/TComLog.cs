/*
 * Shows live Modbus RTU traffic from the link object and keeps per-node statistics on it. The
 * logger callback appends each received chunk to a shared queue or merges it into the previous
 * packet. It then cuts the newest packet wherever a running CRC closes, and passes each packet
 * that can no longer change to ProcessStatistics, which pairs requests with answers. Both
 * virtual-mode grids read the queue and the sorted stats list on demand, decode each packet once
 * and cache the text, while a timer only keeps their row counts in step. Every access to the
 * queue, the stats and the pending/last packet fields happens under a lock on ComQueue. The send
 * box turns typed text into bytes for the link, and saved logs can be reloaded to rebuild the
 * statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace MCXVPortConnector
{
	/// <summary>
	/// Form that lets you see the logged MODBUS communication.
	/// </summary>

	public partial class TComLog : Form
	{
		/// <summary>
		/// Upper bound on kept packets; once an arrival pushes the count past it, the oldest
		/// entries are removed from the front.
		/// </summary>
		private const int QueueLimit = 10000;
		/// <summary>
		/// Single window instance reused by Show; a new one is built only when none exists or the
		/// previous one was disposed.
		/// </summary>
		static TComLog frm = null;
		/// <summary>
		/// Shared settings read for PacketTimeout, ComLogDecodeModbus and TimeFormat; the command
		/// history is read on load and written back on close.
		/// </summary>
		frmMain.TConfig Config = frmMain.Config;
		MCXVCOMAccess caltatra;
		/// <summary>
		/// Origin for the elapsed-time formats in DecodePacket; set on load and not reset when the
		/// log is cleared.
		/// </summary>
		DateTime LogStartTime;

		/// <summary>
		/// Logged packets in arrival order; this list is also the lock object for DeviceStats,
		/// PendingRequestP and LastResponseP.
		/// </summary>
		List<TComPacket> ComQueue = new List<TComPacket>();
		/// <summary>
		/// Kept sorted by NodeID ascending; the NodeID 0 entry is both the totals row and the entry
		/// for packets whose first byte is 0.
		/// </summary>
		List<TDeviceStats> DeviceStats = new List<TDeviceStats>();
		/// <summary>
		/// Request still waiting for its answer; if another request arrives while this is set, the
		/// request's node gets a timeout.
		/// </summary>
		private TComPacket PendingRequestP = null;
		/// <summary>
		/// Most recent answer, used to measure the quiet time before the next request; cleared as
		/// soon as that request is recorded.
		/// </summary>
		private TComPacket LastResponseP = null;

		/// <summary>
		/// Private so the form is only created through Show.
		/// </summary>
		TComLog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// On a repeat call while the window is alive, only Show runs, so the icon and link passed
		/// then are not applied.
		/// </summary>
		public static void Show(Icon ico, MCXVCOMAccess caltatra)
		{
			if (frm == null || frm.IsDisposed)
			{
				frm = new TComLog();
				frm.Icon = ico;
				frm.caltatra = caltatra;
			}
			frm.Show();
		}

		/// <summary>
		/// Order matters: the timer is stopped and the callback detached before the queue is
		/// emptied, so nothing refills it afterwards.
		/// </summary>
		void TComLog_FormClosing(object sender, FormClosingEventArgs e)
		{
			tmrRefresh.Enabled = false;
			caltatra.cbCOMLogger -= caltatra_cbCOMLogger;
			lock (ComQueue)
			{
				ComQueue.Clear();
			}

			// The combo box items, newest first, replace the stored history wholesale.
			Config.COMcmdHistory = new List<string>();
			foreach (string cCmd in txtSendCom.Items)
			{
				Config.COMcmdHistory.Add(cCmd);
			}
		}

		void TComLog_Load(object sender, EventArgs e)
		{
			// Loading is still reachable by dropping a .log file onto the log grid.
			mnuImportLog.Visible = false;		// to hide this feature if not used
			if (Config.COMcmdHistory != null)
			{
				foreach (string cCmd in Config.COMcmdHistory)
				{
					txtSendCom.Items.Add(cCmd);
				}
			}

			lock (ComQueue)
			{
				ComQueue.Clear();
			}
			// Zero rows means the grid asks for no cells until the timer syncs the row count.
			grdLog.RowCount = 0;

			// Log all tx & rx binary packets sent to UDP or serial port
			caltatra.cbCOMLogger += caltatra_cbCOMLogger;

			LogStartTime = DateTime.Now;
			tmrRefresh.Enabled = true;
		}

		/// <summary>
		/// Receives sz valid bytes from data; a nonzero Error marks a failed reception and prevents
		/// both merging and splitting. Example with PacketTimeout 20: a 5-byte chunk at t=0 and a
		/// 3-byte chunk at t=12 end up as one 8-byte packet stamped t=0.
		/// </summary>
		private void caltatra_cbCOMLogger(int sz, byte[] data, byte Error)
		{
			if (sz < 1)
				return;
			lock (ComQueue)
			{
				// The entry that was newest before this call has not been analysed yet because it
				// could still grow; this is -1 when the queue was empty.
				int QueueEntryAnalyzeFirstIndex = ComQueue.Count - 1;	// index of first element list to analyze with ProcessStatistics()
				// check previous packet, if Elapsed time since last rx packet copy new data packet to previous packet (for recompose packets splitted)
				bool u32Merge = false;		// True meanns merge new packet into previous
				DateTime now = DateTime.Now;
				// Merging needs both the new chunk and the previous packet error-free and a
				// positive timeout; a timeout of 0 keeps every chunk as its own row.
				if (ComQueue.Count > 0 && Error == 0 && ComQueue[ComQueue.Count - 1].Error == 0 && Config.PacketTimeout > 0)
				{
					// The gap is measured from the packet's Time, which a merge never updates, so
					// every piece must arrive within PacketTimeout of the first piece.
					if ((now - ComQueue[ComQueue.Count - 1].Time).TotalMilliseconds < Config.PacketTimeout)
					{
						u32Merge = true;
					}
				}
				if (u32Merge)
				{
					TComPacket LastP = ComQueue[ComQueue.Count - 1];
					byte[] buff = new byte[LastP.sz + sz];
					Array.Copy(LastP.data, 0, buff, 0, LastP.sz);
					Array.Copy(data, 0, buff, LastP.sz, sz);
					LastP.data = buff;
					LastP.sz = buff.Length;
					// A null DecodedTime makes DecodePacket rebuild all three columns for the
					// grown packet.
					LastP.DecodedTime = null;		// force decode data
				}
				else
				{
					// add new entry to Com Queue, create new packet
					TComPacket pNew = new TComPacket(now, sz, data, Error);
					ComQueue.Add(pNew);
				}

				// Split packet modbus comes from multiple packets for example for File Record Access packets
				if (Config.ComLogDecodeModbus && ComQueue.Count > 0 && Error == 0)
				{
					// check CRC and split on end of Modbus RTU packets if CRC OK
					while (true)
					{
						// Only the newest entry is examined; any remainder split off becomes the
						// newest entry and is examined on the next pass, so three back-to-back
						// frames in one buffer are cut twice.
						TComPacket p = ComQueue[ComQueue.Count - 1];
						// Example: an 8-byte read request followed by 7 bytes of its answer gives
						// a CRC of 0 after byte index 7, so 8 is returned, the 7 bytes move to a
						// new entry and the first keeps 8.
						int nLenRTU = SplitPacketOnModbusCRC(p.data);
						// No CRC closes before the end of the buffer, or the frame ends exactly at
						// the end, so there is nothing left to cut.
						if (nLenRTU >= p.sz)
							break;
						byte[] buff2 = new byte[p.data.Length - nLenRTU];
						Array.Copy(p.data, nLenRTU, buff2, 0, buff2.Length);
						// The split-off part shares the arrival time of the buffer and is marked
						// error-free.
						TComPacket pNew = new TComPacket(now, buff2.Length, buff2, 0);
						ComQueue.Add(pNew);
						buff2 = new byte[nLenRTU];
						Array.Copy(p.data, 0, buff2, 0, buff2.Length);
						p.data = buff2;
						p.sz = p.data.Length;
						// Clears the decode cache of the shortened first part so its row is
						// rebuilt.
						p.DecodedTime = null;
					}
				}

				// update statistics
				if (QueueEntryAnalyzeFirstIndex < 0)
					QueueEntryAnalyzeFirstIndex = 0;
				// Stops before the last entry, which a later chunk could still merge into or
				// split; pieces split off during this call are included. Example: if the queue
				// held indexes 0 to 4 and a new chunk becomes index 5, only index 4 is analysed.
				for (int i = QueueEntryAnalyzeFirstIndex; i < ComQueue.Count - 1; i++)
				{
					TComPacket p = ComQueue[i];
					ProcessStatistics(p);
				}

				// crop queue if needed
				if (ComQueue.Count > QueueLimit)
				{
					// The grid row count catches up on the next timer tick.
					ComQueue.RemoveRange(0, ComQueue.Count - QueueLimit);
				}
			}	// lock (ComQueue)
		}

		/// <summary>
		/// Virtual-mode handler: the packet is decoded on first request and its cached strings are
		/// returned for the asked column.
		/// </summary>
		private void grdLog_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
		{
			lock (ComQueue)
			{
				if (e.RowIndex >= 0 && e.RowIndex < ComQueue.Count)
				{
					TComPacket p = ComQueue[e.RowIndex];
					DecodePacket(p);

					if (e.ColumnIndex == colTime.Index)
					{
						e.Value = p.DecodedTime;
					}
					else if (e.ColumnIndex == colBinary.Index)
					{
						e.Value = p.DecodedBinary;
					}
					else if (e.ColumnIndex == colDecoded.Index)
					{
						e.Value = p.DecodedProtocol;

						// Set cell color depending on the operation.
						Color bc;

						// Colour depends on the type set by ProcessStatistics: green for read
						// requests, blue for writes including broadcasts, red for faults and
						// unexpected answers, black for the rest, including OtherRequest and
						// packets not analysed yet (Unknown).
						if (p.PacketType == TComPacket.PacketTypeEnum.ReadRequest)
							bc = Color.Green;
						else if (p.PacketType == TComPacket.PacketTypeEnum.WriteRequest || p.PacketType == TComPacket.PacketTypeEnum.WriteBroadcastRequest)
							bc = Color.Blue;
						else if (p.PacketType == TComPacket.PacketTypeEnum.Invalid ||
							p.PacketType == TComPacket.PacketTypeEnum.CRCError ||
							p.PacketType == TComPacket.PacketTypeEnum.SlaveAnswerAbort||
							p.PacketType == TComPacket.PacketTypeEnum.UnexpectedPacket
							)
						{
							bc = Color.Red;
						}
						else //Slave answer
							bc = Color.Black;

						// Colours the whole row, but only when the decoded column's value is
						// requested.
						this.grdLog.Rows[e.RowIndex].DefaultCellStyle.ForeColor = bc;
					}
				}
			}
		}

		/// <summary>
		/// Takes the ComQueue lock because DeviceStats is changed under that same lock by the
		/// callback and by the loader.
		/// </summary>
		private void grdStats_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
		{
			lock (ComQueue)
			{
				if (e.RowIndex >= 0 && e.RowIndex < DeviceStats.Count)
				{
					TDeviceStats stats = DeviceStats[e.RowIndex];

					if (e.ColumnIndex == colID.Index)
					{
						e.Value = stats.NodeID;
					}
					else if (e.ColumnIndex == colStat.Index)
					{
						// Totals row: the Invalid count covers error and CRC-failed packets plus
						// aborts from id 0; MinTimeBeforeRequest shows -1 until a gap has been
						// measured.
						if (stats.NodeID == 0)
						{
							e.Value = "Invalid: " + stats.NumResponseAbort + ", MaxResponseTime: " + Math.Max(stats.MaxReadResponseTime, stats.MaxWriteResponseTime).ToString("0") + ", MaxLen: " + stats.MaxMessageLength + ", MinTimeBeforeRequest: " + stats.MinTimeBeforeRequest.ToString("0");
						}
						else
						{
							// The Read/Write total also counts other requests; only read response
							// times are shown for a node.
							e.Value = "Read/Write: " + (stats.NumRead + stats.NumWrite + stats.NumOther) + ", Timeout: " + stats.NumTimeouts + ", MaxResponseTime: " + stats.MaxReadResponseTime.ToString("0") + ", AvgResponseTime: " + stats.AvgReadResponseTime.ToString("0");
							if (stats.NumUnexpectedPacket > 0)
							{
								// Unexpected answers are prefixed so they stand out in the row.
								e.Value = "UnexpectedPacket: " + stats.NumUnexpectedPacket + ", " + e.Value;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A null DecodedTime is the "not yet decoded" flag, so the work is done once per packet
		/// until a merge or split clears it. TimeFormat 0 gives a blank field, 3 gives the clock
		/// time, 1 gives seconds since load, and any other value gives milliseconds since load.
		/// </summary>
		private void DecodePacket(TComPacket p)
		{
			if (p.DecodedTime == null)
			{
				string xBinary = "";
				string xDecode = "";

				// Time preparation
				string xTime;
				if (Config.TimeFormat == 0)
				{
					// Twelve spaces match the width of the padded elapsed formats.
					xTime = "            ";
				}
				else if (Config.TimeFormat == 3)
				{
					xTime = p.Time.ToString("HH:mm:ss.fff");
				}
				else
				{
					TimeSpan TimeElapsedSinceLogStart = p.Time - LogStartTime;
					if (Config.TimeFormat == 1)
					{
						// Example: 1.5 s after load gives "1.500 s" left-padded to 12 characters,
						// with an invariant decimal point.
						xTime = TimeElapsedSinceLogStart.TotalSeconds.ToString("###0.000 s", System.Globalization.CultureInfo.InvariantCulture).PadLeft(12);
					}
					else
					{
						// Truncated to whole milliseconds before padding.
						xTime = ((int)(TimeElapsedSinceLogStart.TotalMilliseconds) + " ms").PadLeft(12);
					}
				}

				// Binary packet
				if (p.Error != 0)
				{
					xBinary = "**** ERROR **** ";
				}
				else
				{
					// Two uppercase hex digits per byte with a trailing space, e.g. "01 03 00 64
					// 00 02 ".
					for (int i = 0; i < p.sz; i++)
					{
						xBinary += p.data[i].ToString("X2") + " ";
					}
				}

				// decode field
				if (Config.ComLogDecodeModbus)
				{
					// These three types are set only by ProcessStatistics; a packet it has not
					// reached yet still has Unknown here and is decoded by function code.
					if (p.PacketType == TComPacket.PacketTypeEnum.Invalid)
						xDecode = "MBE: *** INVALID ***";
					else if (p.PacketType == TComPacket.PacketTypeEnum.CRCError)
						xDecode = "MBE: *** CRC ERROR ***";
					else if (p.PacketType == TComPacket.PacketTypeEnum.SlaveAnswerAbort)
						xDecode = "MBE: *** ABORT ***";
					else
					{
						// Any index past the end of a short packet throws, and the text becomes
						// "???".
						try
						{
							if (p.data[1] == 0x03 || p.data[1] == 0x04)
							{
								// For function 3/4, an 8-byte frame (id, fn, address, count, CRC)
								// is a request; any other length is an answer, and only its first
								// register is shown, as a signed value from bytes 3-4. Example: 01
								// 03 02 FF FE ... shows val=-2.
								if (p.sz == 8)
								{
									xDecode = "MBR: id=" + p.data[0] + " addr=" + ((p.data[2] << 8) + p.data[3]) + " cnt=" + ((p.data[4] << 8) + p.data[5]);
								}
								else
								{
									xDecode = "MBRA: id=" + p.data[0] + " val=" + (short)((p.data[3] << 8) + p.data[4]);
								}
							}
							else if (p.data[1] == 0x06)
							{
								// An 8-byte frame is shown as the write with a signed value; other
								// lengths use the answer form with the value unsigned.
								if (p.sz == 8)
								{
									xDecode = "MBW: id=" + p.data[0] + " addr=" + ((p.data[2] << 8) + p.data[3]) + " val=" + (short)((p.data[4] << 8) + p.data[5]);
								}
								else
								{
									xDecode = "MBWA: id=" + p.data[0] + " addr=" + ((p.data[2] << 8) + p.data[3]) + " val=" + ((p.data[4] << 8) + p.data[5]);
								}
							}
							else if (p.data[1] == 0x10)
							{
								// For function 0x10 the answer is the 8-byte frame; any longer
								// frame is taken as the request.
								if (p.sz == 8)
								{
									// answer
									xDecode = "MBWA: id=" + p.data[0] + " addr=" + ((p.data[2] << 8) + p.data[3]);
								}
								else
								{
									// request
									xDecode = "MBW: id=" + p.data[0] + " addr=" + ((p.data[2] << 8) + p.data[3]) + " cnt=" + ((p.data[4] << 8) + p.data[5]);
								}
							}
							else if (p.data[1] == 0x14)
							{
								// A 12-byte frame is read as the request, with file, record and
								// count taken from bytes 4-9.
								if (p.sz == 12)
								{
									xDecode = "MBR: id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2") + " (ReadFile) file=0x" + (p.data[4] * 256 + p.data[5]).ToString("X4") + " Record=0x" + (p.data[6] * 256 + p.data[7]).ToString("X4") + " Count=0x" + (p.data[8] * 256 + p.data[9]).ToString("X4");
								}
								else
								{
									// answer
									try
									{
										xDecode = DecodeReadFileAnswer(p);
									}
									catch
									{
										xDecode = "MBRA: ERROR!";
									}
								}
							}
							else if (p.data[1] == 0x15)
							{
								// A request has a length of 12 plus twice the record count in
								// bytes 8-9; for example, count 2 gives 16 bytes.
								if (p.sz >= 12 && p.sz == (12 + (p.data[8] * 256 + p.data[9]) * 2))
								{
									//request: len(21) + RSA fn (6) + file num (2 bytes) + starting record (2 bytes) + Record count (2 bytes) + data (2 bytes by record)
									if(p.data[3] == 0x09)
									{
										// Dorrevia write RTC
										long sec = (p.data[10] * 256L + p.data[11]) * 65536L + (p.data[12] * 256 + p.data[13]);
										// Bytes 10-13 form a big-endian seconds count added to
										// this base; byte 14 equal to 1 adds one hour, and byte 15
										// is printed as it stands.
										DateTime date = new DateTime(1970, 1, 1);
										date = date.AddSeconds(sec);
										byte u8LightFlag = p.data[14];
										byte s8TZ = p.data[15];
										if (u8LightFlag == 1) date = date.AddHours(1);
										xDecode = "MBW: id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2") + " (Dorrevia_WriteRTC) Date(Y-M-D)=" + date.ToString("yyyy-MM-dd HH:mm:ss") + " DayLightFlag=" + u8LightFlag + " TZ=" + s8TZ;
									}
									else
									{
										xDecode = "MB : id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2") + " (WriteFile) file=0x" + (p.data[4] * 256 + p.data[5]).ToString("X4") + " Record=0x" + (p.data[6] * 256 + p.data[7]).ToString("X4") + " Count=0x" + (p.data[8] * 256 + p.data[9]).ToString("X4");
									}
								}
								else if (p.sz >= 10)
								{
									//answer: len(21) + RSA fn (6)+ file num (2 bytes) + starting record (2 bytes) + Record count (2 bytes)
									xDecode = "MB : id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2") + " (WriteFile) file=0x" + (p.data[4] * 256 + p.data[5]).ToString("X4") + " Record=0x" + (p.data[6] * 256 + p.data[7]).ToString("X4") + " Count=0x" + (p.data[8] * 256 + p.data[9]).ToString("X4");
								}
								else
								{
									// short length packet
									xDecode = "MB: ERROR!";
								}
							}
							else if (p.data[1] == 0x2B)
							{
								// A 7-byte frame is the request; bytes 2-4 are printed in hex.
								if (p.sz == 7)
								{
									xDecode = "MBR: id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2") + " (ReadDeviceID) subfn=0x" + p.data[2].ToString("X2") + " 0x" + p.data[3].ToString("X2") + " 0x" + p.data[4].ToString("X2");
								}
								else
								{
									// answer
									try
									{
										xDecode = DecodeReadDeviceIDAnswer(p);
									}
									catch
									{
										xDecode = "MBRA: ERROR!";
									}
								}
							}
							else if (p.data[1] == 0x47)
							{
								// Request and answer share the layout: file in bytes 2-3,
								// big-endian 32-bit offset in bytes 4-7, length in bytes 8-9.
								if (p.sz == 12)
								{
									xDecode = "MBF: id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2") + " (Dorrevia_ReadFile) file=0x" + ((p.data[2] << 8) + p.data[3]).ToString("X4") + " offset=" + ((p.data[4] << 24) + (p.data[5] << 16) + (p.data[6] << 8) + p.data[7]) + " len=" + ((p.data[8] << 8) + p.data[9]);
								}
								else
								{
									// answer
									xDecode = "MBFA: id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2") + " file=0x" + ((p.data[2] << 8) + p.data[3]).ToString("X4") + " offset=" + ((p.data[4] << 24) + (p.data[5] << 16) + (p.data[6] << 8) + p.data[7]) + " len=" + ((p.data[8] << 8) + p.data[9]);
								}
							}
							else
							{
								// other
								xDecode = "MB: id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2");
							}
						}
						catch
						{
							// The index errors thrown above end here.
							xDecode = "???";
						}
					}
				}
				// DecodedTime is assigned with the other two, which marks the packet as decoded
				// for later calls.
				p.DecodedTime = xTime;
				p.DecodedBinary = xBinary;
				p.DecodedProtocol = xDecode;
			}
		}

		/// <summary>
		/// The object count is read from byte 7, and objects start at byte 8 as id, length and text
		/// bytes. Example: 00 03 41 42 43 gives " VendorName=ABC" and moves to byte 13. A truncated
		/// object throws, and the caller shows "MBRA: ERROR!".
		/// </summary>
		private string DecodeReadDeviceIDAnswer(TComPacket p)
		{
			if (p.sz < 10)
				return "MBRA: id=" + p.data[0] + " fn=ReadDeviceID" + " " + " Invalid response";

			// decode first six bytes
			string xDecode = "MBRA: id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2") + " subfn=0x" + p.data[2].ToString("X2") + " 0x" + p.data[3].ToString("X2") + " 0x" + p.data[4].ToString("X2");

			// Decode objects list
			string cTemp = "";
			int nIndex = 8;
			for (int i = 0; i < p.data[7]; i++)
			{
				// Checks only that the object id byte exists, not the length or the text bytes.
				if (nIndex >= p.sz)
				{
					cTemp += " MISSING DATA!";
					break;
				}
				if (p.data[nIndex] < 0x07)
				{
					switch (p.data[nIndex])
					{
						case 0:
							cTemp += " VendorName";
							break;
						case 1:
							cTemp += " ProductCode";
							break;
						case 2:
							cTemp += " MajorMinorRevision";
							break;
						case 3:
							cTemp += " VendorUrl";
							break;
						case 4:
							cTemp += " ProductName";
							break;
						case 5:
							cTemp += " ModelName";
							break;
						case 6:
							cTemp += " UserApplicationName";
							break;
						default:
							break;
					}
					cTemp += "=";
					int nLen = p.data[nIndex + 1];
					for (int j = 0; j < nLen; j++)
						cTemp += (char)p.data[2 + nIndex + j];
					nIndex += 2 + nLen;
				}
				else
				{
					// An id of 7 or above stops decoding of the rest of the list.
					cTemp += " UNKONWN OBJECT!";
					break;
				}
			}

			return xDecode + cTemp;
		}

		/// <summary>
		/// Adds text only when byte 4 is 7 and the frame is 23 bytes long; bytes 5 onward are read
		/// as characters up to the first zero byte or the end of the frame.
		/// </summary>
		private string DecodeReadFileAnswer(TComPacket p)
		{
			// Shorter frames get only the invalid note.
			if (p.sz < 7)
				return "MBRA: id=" + p.data[0] + " fn=ReadFile" + " " + " Invalid response";

			// decode first three bytes
			string xDecode = "MBRA: id=" + p.data[0] + " fn=0x" + p.data[1].ToString("X2");

			// file : 4 = File number
			if (p.data[4] == 7)
			{
				// File 7 is the equipment details file
				if (p.sz == 23)
				{
					string cTemp = "=";
					for (int j = 5; j < p.sz; j++)
					{
						if (p.data[j] == 0)
							break;
						cTemp += (char)p.data[j];
					}

					return xDecode + " S/O number=" + cTemp;
				}
			}

			return xDecode;
		}

		// cut buffer on end of modbus RTU packets, check CRC
		// if CRC is OK return location to spli packet
		// Return buff.Length if no CRC detected
		private int SplitPacketOnModbusCRC(byte[] buff)
		{
			// The CRC register is updated byte by byte; it reaches 0 right after a prefix that
			// ends with its own CRC sent low byte first, which marks a frame boundary.
			int n = buff.Length;
			ushort u16Crc = 0xffff;
			for (int i = 0; i < n; i++)
			{
				u16Crc = (ushort)(u16Crc ^ buff[i]);
				for (byte j = 0; j < 8; j++)
				{
					byte a = (byte)(u16Crc & 0x0001);
					u16Crc = (ushort)(u16Crc >> 1);
					// 0xA001 is the reflected polynomial of the standard Modbus CRC-16, with the
					// register starting at 0xFFFF.
					if (a != 0) u16Crc = (ushort)(u16Crc ^ 0xA001);
				}
				// start checking when MODBUS RTU packet has the three first bytes, do not check last three bytes
				if (i >= 4 && u16Crc == 0)
				{
					// Because i must be at least 4, the shortest frame cut off is five bytes; the
					// returned value is that frame's length.
					return i + 1;
				}
			}
			return n;
		}

		// return calculated CRC on buff
		private static int CRCModbus(byte[] buff)
		{
			// Same CRC as the splitter, over the whole buffer; sending the result low byte first
			// after the frame makes the CRC of the extended frame 0, which ValidCRC tests.
			int n = buff.Length;
			ushort u16Crc = 0xffff;
			for (int i = 0; i < n; i++)
			{
				u16Crc = (ushort)(u16Crc ^ buff[i]);
				for (byte j = 0; j < 8; j++)
				{
					byte a = (byte)(u16Crc & 0x0001);
					u16Crc = (ushort)(u16Crc >> 1);
					if (a != 0) u16Crc = (ushort)(u16Crc ^ 0xA001);
				}
			}
			return u16Crc;
		}

		/// <summary>
		/// Runs every 300 ms: the grids pull their data through CellValueNeeded, so only row counts
		/// and a repaint are set here.
		/// </summary>
		private void tmrRefresh_Tick(object sender, EventArgs e)
		{
			lock (ComQueue)
			{
				if (grdLog.RowCount != ComQueue.Count)
				{
					bool attachToBottom = false;

					// The view follows new rows only when nothing is selected or the last row is
					// selected, so a user looking at older rows is not moved.
					if (grdLog.CurrentCell == null)
					{
						attachToBottom = true;
					}
					else if (grdLog.CurrentCell != null && grdLog.CurrentCell.RowIndex == (grdLog.RowCount - 1))
					{
						attachToBottom = true;
					}

					// The lock is re-entrant on the same thread, so cell requests raised by this
					// change can take it again.
					grdLog.RowCount = ComQueue.Count;

					if (attachToBottom && grdLog.RowCount > 0)
					{
						grdLog.CurrentCell = grdLog.Rows[grdLog.RowCount - 1].Cells[0];
					}
				}

				if (grdStats.RowCount != DeviceStats.Count)
				{
					grdStats.RowCount = DeviceStats.Count;
				}
				// Stats values change without the row count changing, so the grid is repainted
				// every tick.
				grdStats.Refresh();
			}
		}

		private void mnuSaveLogTo_Click(object sender, EventArgs e)
		{
			SaveFileDialog d = saveFileDialog1;

			if (d.ShowDialog() == DialogResult.OK)
			{
				SaveLog(d.FileName);
			}
		}

		private void mnuClearLog_Click(object sender, EventArgs e)
		{
			ResetLogAndStatistics();
		}

		private void mnuImportLog_Click(object sender, EventArgs e)
		{
			// create open file dialog
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Title = "Import RS485 log file";
			dlg.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
			dlg.FileName = "quicklog.log";
			// The loader clears the current log without asking first.
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				LoadLog(dlg.FileName);
			}
		}

		private void picHelpCom_Click(object sender, EventArgs e)
		{
			string cTmp = "Send a text on com.\n\n";
			cTmp += "Command syntax is as follow:\n";
			cTmp += "$sendbyte <byte1> <byte2> ...  Send bytes to COM\n\n";
			cTmp += "$mb <ident> <fncode> <addr> <data1> <data2> ... Send modbus request. CRC is added automatically.\n\n";
			cTmp += "$mb <ident> 0x03 <addr> <count>    read holding registers.\n";
			cTmp += "$mb <ident> 0x01 <addr> <count>    read coils.\n";
			cTmp += "$mb <ident> 0x05 <addr> <val1>     write single coil.\n";
			cTmp += "$mb <ident> 0x06 <addr> <val1>     write holding register.\n";
			cTmp += "$mb <ident> 0x10 <addr> <val1> <val2> ...   write multiple registers.\n";
			cTmp += "$mb <ident> 0x08 <addr> <count>    modbus diagnostic request.\n";
			cTmp += "\nCommand line is not case sensitive.\n";
			cTmp += "Numbers can be specified in decimal or hex (with 0x prefix, e.g. 0x12).\n";
			cTmp += "Strings can be specified by enclosing them in double quote (e.g. \"text\").\n";
			HelpForm.ShowHelp(cTmp);
		}

		/// <summary>
		/// Only Enter with text sends; nothing is sent or recorded in the history while the link is
		/// closed.
		/// </summary>
		private void txtSendCom_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r' && txtSendCom.Text != "")
			{
				if (!caltatra.IsCommunicationOpen())
				{
					MessageBox.Show("You are not online!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				// limit history
				if (txtSendCom.Items.Count >= 30)
					txtSendCom.Items.RemoveAt(txtSendCom.Items.Count - 1);
				// Any earlier copy is removed and the command is put at index 0, so each command
				// appears once with the newest first, within 30 entries.
				string cCommand = txtSendCom.Text;
				txtSendCom.Items.Remove(txtSendCom.Text);
				txtSendCom.Items.Insert(0, cCommand);

				DecodeAndSendCom(cCommand);
				txtSendCom.Text = "";
			}
		}

		// decode a command into a byte[] buffer
		public static byte[] DecodeComCommand(string cCommand)
		{
			// case empty
			if (string.IsNullOrEmpty(cCommand))
			{
				// Callers treat null as an invalid command.
				return null;
			}

			// case directive
			if (cCommand.StartsWith("$"))
			{
				// detect command type
				List<byte> s32Buff = new List<byte>();
				// Tokens are split on spaces, so a quoted string token cannot contain a space.
				string[] xArg = cCommand.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				try
				{
					// convert 0x to decimal
					for (int i = 0; i < xArg.Length; i++)
					{
						// Hex tokens become decimal strings so later parsing is decimal only; only
						// the lowercase "0x" prefix is recognised.
						if (xArg[i].StartsWith("0x"))
						{
							long b = (long)long.Parse(xArg[i].Substring(2), System.Globalization.NumberStyles.HexNumber);
							xArg[i] = b.ToString();
						}
					}

					// The command word is compared case-insensitively.
					switch (xArg[0].ToLower())
					{
						// send bytes on com port
						case "$sendbyte":
							for (int j = 1; j < xArg.Length; j++)
							{
								// The characters between the first and last character of the token
								// are each cast to one byte.
								if (xArg[j].StartsWith("\""))
								{
									// write string using double quote if necessary
									for (int k = 1; k < (xArg[j].Length - 1); k++)
										s32Buff.Add((byte)xArg[j][k]);
								}
								else if (xArg[j].StartsWith(@"\n"))
								{
									s32Buff.Add(0x0A);
								}
								else if (xArg[j].StartsWith(@"\r"))
								{
									s32Buff.Add(0x0D);
								}
								else
								{
									// Values above 255 throw and end in the null return below.
									byte b = byte.Parse(xArg[j]);
									s32Buff.Add(b);
								}
							}
							break;
						// send modbus request
						case "$mb":
							{
								// Example: "$mb 1 3 100 2" gives 01 03 00 64 00 02, followed by
								// the two CRC bytes.
								int nSlaveId, nFunctionCode, nAddr;
								nSlaveId = int.Parse(xArg[1]);
								nFunctionCode = int.Parse(xArg[2]);
								nAddr = int.Parse(xArg[3]);
								s32Buff.Add((byte)nSlaveId);
								s32Buff.Add((byte)nFunctionCode);
								// Functions up to 16, except 8, get a 2-byte address and 16-bit
								// big-endian values. For 16, a register count and a byte count are
								// added: "$mb 1 16 10 5 6" gives 01 10 00 0A 00 02 04 00 05 00 06,
								// since s32Buff[5] holds the count 2.
								if (nFunctionCode != 8 && nFunctionCode <= 16)
								{
									s32Buff.Add((byte)(nAddr >> 8));
									s32Buff.Add((byte)(nAddr));
									if (nFunctionCode == 16)
									{
										s32Buff.Add(0x00);
										s32Buff.Add((byte)(xArg.Length - 4));
										s32Buff.Add((byte)(s32Buff[5] * 2));
									}
									for (int i = 4; i < xArg.Length; i++)
									{
										int nVal = int.Parse(xArg[i]);
										s32Buff.Add((byte)(nVal >> 8));
										s32Buff.Add((byte)(nVal));
									}
								}
								else
								{
									// For function 8 and for codes above 16, the address and each
									// later argument are sent as a single byte.
									for (int i = 3; i < xArg.Length; i++)
									{
										int nVal = int.Parse(xArg[i]);
										s32Buff.Add((byte)(nVal));
									}
								}
								// The CRC is appended low byte first.
								int nCrc = CRCModbus(s32Buff.ToArray());
								s32Buff.Add((byte)nCrc);
								s32Buff.Add((byte)(nCrc >> 8));
							}
							break;
						default:
							// Unknown directives give null.
							return null;
					}

					return s32Buff.ToArray();
				}
				catch
				{
					// Parse errors and missing arguments also give null, so the user sees "Invalid
					// command".
					return null;
				}
			}

			// case regular serial text
			else
			{
				// Plain text: each character is cut to one byte and CR LF is appended.
				byte[] u8Buff = new byte[cCommand.Length + 2];
				for (int i = 0; i < cCommand.Length; i++)
					u8Buff[i] = (byte)cCommand[i];
				u8Buff[u8Buff.Length - 2] = 0x0D;
				u8Buff[u8Buff.Length - 1] = 0x0A;
				return u8Buff;
			}
		}

		// decode a command and send it COM port
		void DecodeAndSendCom(string cCommand)
		{
			if (cCommand == null)
				return;

			byte[] buff = DecodeComCommand(cCommand);
			if (buff == null)
			{
				MessageBox.Show("Invalid command", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}
			// The sent frame comes back through the logger callback if the link reports
			// transmitted bytes.
			caltatra.SendCOMFrame(buff);
		}

		/// <summary>
		/// Must be called once per packet in arrival order, because pairing relies on
		/// PendingRequestP and LastResponseP carried over from the previous call. The method sets
		/// PacketType and updates the node's counters and timings.
		/// </summary>
		private void ProcessStatistics(TComPacket p)
		{
			// Creates the totals row on the first packet.
			TDeviceStats TotalComDevice = AddDeviceStatistics(0);
			// The type set below changes the decoded text, so any cached text is rebuilt.
			p.DecodedTime = null;

			// Check for invalid packet, CRC Error
			if (p.Error != 0)
			{
				p.PacketType = TComPacket.PacketTypeEnum.Invalid;
				TotalComDevice.NumResponseAbort++;
				return;
			}

			// ValidCRC also needs more than 4 bytes, so shorter frames land here.
			if (!p.ValidCRC)
			{
				p.PacketType = TComPacket.PacketTypeEnum.CRCError;
				TotalComDevice.NumResponseAbort++;
				return;
			}

			// max len
			if (TotalComDevice.MaxMessageLength < p.sz)
				TotalComDevice.MaxMessageLength = p.sz;

			// rx/tx statistics for each device
			TDeviceStats ModbusDevice = AddDeviceStatistics(p.data[0]);
			// Packets addressed to id 0 share the totals row, which counts them as other traffic.
			if (ModbusDevice.NodeID == 0)
				ModbusDevice.NumOther++;

			// max len
			if (ModbusDevice.MaxMessageLength < p.sz)
				ModbusDevice.MaxMessageLength = p.sz;


			// detect packet type
			bool fAnswer = false;
			if (p.Error != 0 || p.sz < 4)
			{
				p.PacketType = TComPacket.PacketTypeEnum.Invalid;
			}
			else if (p.ValidCRC == false)
			{
				p.PacketType = TComPacket.PacketTypeEnum.CRCError;
			}
			else if ((p.data[1] & 0x80) != 0)					// RSA abort response
			{
				p.PacketType = TComPacket.PacketTypeEnum.SlaveAnswerAbort;
				ModbusDevice.NumResponseAbort++;
				fAnswer = true;
			}
			else if (p.data[1] == 0x03 || p.data[1] == 0x04)	// RSA modbus Read
			{
				// For function 3/4, an 8-byte frame is the request; any other length is an answer.
				if (p.sz == 8)
				{
					p.PacketType = TComPacket.PacketTypeEnum.ReadRequest;
					ModbusDevice.NumRead++;
				}
				else
				{
					p.PacketType = TComPacket.PacketTypeEnum.SlaveAnswerOk;
					fAnswer = true;
				}
			}
			else if (p.data[1] == 0x06)							// RSA modbus Write with single register
			{
				// The answer echoes the request, so an 8-byte frame is the answer when it follows a write
				// request of function 06 to the same node.
				bool fEcho = PendingRequestP != null && PendingRequestP.PacketType == TComPacket.PacketTypeEnum.WriteRequest && PendingRequestP.data[0] == p.data[0] && PendingRequestP.data[1] == 0x06;
				if (p.sz == 8 && !fEcho)
				{
					// Id 0 is a broadcast, which expects no answer and is not counted as a write.
					if (p.data[0] != 0)
					{
						ModbusDevice.NumWrite++;
						p.PacketType = TComPacket.PacketTypeEnum.WriteRequest;
					}
					else
					{
						p.PacketType = TComPacket.PacketTypeEnum.WriteBroadcastRequest;
					}
				}
				else
				{
					p.PacketType = TComPacket.PacketTypeEnum.SlaveAnswerOk;
					fAnswer = true;
				}
			}
			else if (p.data[1] == 0x10)							// RSA modbus Write with multiple registers
			{
				if (p.sz == 8)
				{
					p.PacketType = TComPacket.PacketTypeEnum.SlaveAnswerOk;
					fAnswer = true;
				}
				else
				{
					if (p.data[0] != 0)
					{
						ModbusDevice.NumWrite++;
						p.PacketType = TComPacket.PacketTypeEnum.WriteRequest;
					}
					else
					{
						p.PacketType = TComPacket.PacketTypeEnum.WriteBroadcastRequest;
					}
				}
			}
			else if (p.data[1] == 0x14)							// read request file access
			{
				if (p.sz == 12)
				{
					ModbusDevice.NumOther++;
					p.PacketType = TComPacket.PacketTypeEnum.OtherRequest;
				}
				else
				{
					p.PacketType = TComPacket.PacketTypeEnum.SlaveAnswerOk;
					fAnswer = true;
				}
			}
			else if (p.data[1] == 0x15)							// write request file access
			{
				// Request and echo have the same length, so a frame that arrives while any request
				// is pending is taken as the answer. Frames of other lengths keep their Unknown
				// type and are then treated as requests.
				if (p.sz >= 12 && p.sz == (12 + (p.data[8] * 256 + p.data[9]) * 2))
				{
					if (PendingRequestP == null)
					{
						ModbusDevice.NumOther++;
						p.PacketType = TComPacket.PacketTypeEnum.OtherRequest;
					}
					else
					{
						p.PacketType = TComPacket.PacketTypeEnum.SlaveAnswerOk;
						fAnswer = true;
					}
				}
			}
			else if (p.data[1] == 0x47)							// read request Dorrevia file access
			{
				if (p.sz == 12)
				{
					ModbusDevice.NumOther++;
					p.PacketType = TComPacket.PacketTypeEnum.OtherRequest;
				}
				else
				{
					p.PacketType = TComPacket.PacketTypeEnum.SlaveAnswerOk;
					fAnswer = true;
				}
			}
			else if (p.data[1] == 0x2B)							// read request device ID
			{
				if (p.sz == 7)
				{
					ModbusDevice.NumOther++;
					p.PacketType = TComPacket.PacketTypeEnum.OtherRequest;
				}
				else
				{
					p.PacketType = TComPacket.PacketTypeEnum.SlaveAnswerOk;
					fAnswer = true;
				}
			}
			else
			{
				// other than read/write
				p.PacketType = TComPacket.PacketTypeEnum.OtherRequest;
				ModbusDevice.NumOther++;
			}

			// response time
			if (!fAnswer)
			{
				// The quiet time runs from the last answer to this request; -1 means no value has
				// been stored yet.
				if (LastResponseP != null)
				{
					var rx_delay = (p.Time - LastResponseP.Time).TotalMilliseconds;
					if (ModbusDevice.MinTimeBeforeRequest == -1 || ModbusDevice.MinTimeBeforeRequest > rx_delay)
						ModbusDevice.MinTimeBeforeRequest = rx_delay;
					if (TotalComDevice.MinTimeBeforeRequest == -1 || TotalComDevice.MinTimeBeforeRequest > rx_delay)
						TotalComDevice.MinTimeBeforeRequest = rx_delay;
				}
				// Example: a request to id 5 followed by a request to id 6, with no answer between
				// them, adds one timeout to id 5.
				if (PendingRequestP != null)
				{
					// timeout, last request was not answered
					TDeviceStats LastDevice = AddDeviceStatistics(PendingRequestP.data[0]);
					LastDevice.NumTimeouts++;
				}
				PendingRequestP = p;
				LastResponseP = null;
				return;
			}
			else
			{
				if (p.PacketType == TComPacket.PacketTypeEnum.SlaveAnswerOk)
				{
					// An answer with no pending request, or with a different id, is marked
					// unexpected.
					if (PendingRequestP == null || PendingRequestP.data[0] != p.data[0])
					{
						p.PacketType = TComPacket.PacketTypeEnum.UnexpectedPacket;
						ModbusDevice.NumUnexpectedPacket++;
					}
					else if (PendingRequestP.PacketType == TComPacket.PacketTypeEnum.ReadRequest)
					{
						int ObjectCount = 1;
						// Response time in milliseconds between the two timestamps; merged chunks
						// keep the time of their first chunk.
						double ResponseTime = (p.Time - PendingRequestP.Time).TotalMilliseconds / ObjectCount;
						ModbusDevice.TotalReadResponseTime += ResponseTime;
						if (ModbusDevice.MaxReadResponseTime < ResponseTime)
							ModbusDevice.MaxReadResponseTime = ResponseTime;
						if (TotalComDevice.MaxReadResponseTime < ResponseTime)
							TotalComDevice.MaxReadResponseTime = ResponseTime;
					}
					else if (PendingRequestP.PacketType == TComPacket.PacketTypeEnum.WriteBroadcastRequest)
					{
						// A broadcast gets no answer, so any answer after it is unexpected.
						p.PacketType = TComPacket.PacketTypeEnum.UnexpectedPacket;
						ModbusDevice.NumUnexpectedPacket++;
					}
					else if (PendingRequestP.PacketType == TComPacket.PacketTypeEnum.WriteRequest)
					{
						int ObjectCount = 1;
						double ResponseTime = (p.Time - PendingRequestP.Time).TotalMilliseconds / ObjectCount;
						ModbusDevice.TotalWriteResponseTime += ResponseTime;
						if (ModbusDevice.MaxWriteResponseTime < ResponseTime)
							ModbusDevice.MaxWriteResponseTime = ResponseTime;
						if (TotalComDevice.MaxWriteResponseTime < ResponseTime)
							TotalComDevice.MaxWriteResponseTime = ResponseTime;
					}
				}
			}
			// Every answer, including aborts and unexpected ones, clears the pending request, so
			// one answer closes at most one request.
			LastResponseP = p;
			PendingRequestP = null;
		}

		/// <summary>
		/// Finds the entry for id, or inserts a new one before the first larger NodeID to keep the
		/// list sorted. Example: [0,3,7] with id 5 inserts at index 2; an id larger than all is
		/// appended.
		/// </summary>
		private TDeviceStats AddDeviceStatistics(int id)
		{
			TDeviceStats res = null;
			for (int i = 0; i < DeviceStats.Count; i++)
			{
				if (DeviceStats[i].NodeID == id)
				{
					res = DeviceStats[i];
					break;
				}
				else if (DeviceStats[i].NodeID > id)
				{
					res = new TDeviceStats();
					DeviceStats.Insert(i, res);
					break;
				}
			}
			if (res == null)
			{
				res = new TDeviceStats();
				DeviceStats.Add(res);
			}
			res.NodeID = id;
			return res;
		}

		/// <summary>
		/// LogStartTime is kept, so elapsed times after a clear still count from load.
		/// </summary>
		private void ResetLogAndStatistics()
		{
			lock (ComQueue)
			{
				ComQueue.Clear();
				DeviceStats.Clear();
				LastResponseP = null;
				PendingRequestP = null;
			}
		}
		/// <summary>
		/// Writes one line per packet: clock time (the time LoadLog reads, whatever the time format
		/// shown), hex, "| ", decoded text, "|". Packets never shown are decoded here.
		/// </summary>
		private void SaveLog(string cPath)
		{
			List<string> cLines = new List<string>();
			lock (ComQueue)
			{
				foreach (TComPacket cp in ComQueue)
				{
					DecodePacket(cp);
					cLines.Add(cp.Time.ToString("HH:mm:ss.fff") + " " + cp.DecodedBinary + "| " + cp.DecodedProtocol + "|");
				}
			}
			File.WriteAllLines(cPath, cLines.ToArray());
		}

		/// <summary>
		/// Rebuilds the queue and statistics from a saved log; a clock-only time parses as that
		/// time on the current day.
		/// </summary>
		private void LoadLog(string cPath)
		{
			try
			{
				this.Cursor = Cursors.WaitCursor;
				ResetLogAndStatistics();

				using (StreamReader sr = new StreamReader(cPath))
				{
					string cLine;
					while ((cLine = sr.ReadLine()) != null)
					{
						// decode line
						string[] cSplit = cLine.Split(' ');
						DateTime date;
						// Lines with two tokens or fewer, or whose first token is not a date, are
						// skipped.
						if (cSplit.Length > 2 && DateTime.TryParse(cSplit[0], out date))
						{
							List<byte> dataList = new List<byte>();
							byte error = 0;
							for (int i = 1; i < cSplit.Length; i++)
							{
								if (!string.IsNullOrEmpty(cSplit[i]))
								{
									// The "|" token ends the hex field; a token starting with "*"
									// comes from the error marker and makes an error packet.
									// Tokens that are not hex bytes are ignored.
									if (cSplit[i] == "|")
									{
										break;
									}
									else if (cSplit[i].StartsWith("*"))
									{
										error = 1;
										break;
									}
									byte b;
									if (byte.TryParse(cSplit[i], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b))
									{
										dataList.Add(b);
									}
								}
							}
							TComPacket p = new TComPacket(date, dataList.Count, dataList.ToArray(), error);
							lock (ComQueue)
							{
								ComQueue.Add(p);
								// Unlike live capture, packets are not merged or split, and the
								// last packet is analysed at once.
								ProcessStatistics(p);
							}
						}
					}
				}

				// pause to let GUI a time to refresh
				System.Threading.Thread.Sleep(5000);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// Runs after the catch, so the cursor is restored even when reading fails.
			this.Cursor = Cursors.Default;
		}

		private void grdLog_DragOver(object sender, DragEventArgs e)
		{
			// Only file drops are accepted.
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effect = DragDropEffects.Copy;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}

		private void grdLog_DragDrop(object sender, DragEventArgs e)
		{
			// check if current log needs clearing
			if (ComQueue.Count > 0)
			{
				// The user is asked only when the log already holds packets; any answer other than
				// Yes cancels.
				if (MessageBox.Show("This will clear existing log. Do you want to proceed?", Application.ProductName, MessageBoxButtons.YesNoCancel) != DialogResult.Yes)
				{
					return;
				}
			}

			// decode file dropped
			object o = e.Data.GetData(DataFormats.FileDrop);
			if (o is string[])
			{
				string[] aFiles = (string[])o;
				// Loads only when exactly one file ending in ".log" is dropped; anything else is
				// ignored without a message.
				if (aFiles.Length == 1 && aFiles[0].ToLower().EndsWith(".log"))
					LoadLog(aFiles[0]);
			}
		}

		/// <summary>
		/// One logged communication packet.
		/// </summary>
		private class TComPacket
		{
			public enum PacketTypeEnum
			{
				/// <summary>
				/// Every packet stays Unknown until ProcessStatistics classifies it.
				/// </summary>
				Unknown = 0,
				Invalid = 1,
				CRCError = 2,
				ReadRequest = 3,
				WriteRequest = 4,
				WriteBroadcastRequest = 5,
				SlaveAnswerOk = 6,
				SlaveAnswerAbort = 7,
				OtherRequest = 8,
				UnexpectedPacket = 9,
			}

			public DateTime Time;
			public int sz;
			public byte[] data;
			public byte Error;
			public string DecodedTime;
			public string DecodedBinary;
			public string DecodedProtocol;
			public PacketTypeEnum PacketType;
			/// <summary>
			/// Cached result, so the CRC is computed only once per packet.
			/// </summary>
			private int CRC_ok;		// 0 = not checked, 1 = CRC valid, 2 = CRC invalid

			public bool ValidCRC
			{
				get
				{
					if (CRC_ok == 0)
					{
						// Computed over data, not sz; frames of 4 bytes or fewer are never valid.
						if (data.Length > 4 && CRCModbus(data) == 0)
							CRC_ok = 1;
						else
							CRC_ok = 2;
					}
					return CRC_ok == 1;
				}
			}

			/// <summary>
			/// When sz is smaller than the buffer, a trimmed copy is kept so that data.Length
			/// equals sz; otherwise the caller's array is stored as it is.
			/// </summary>
			public TComPacket(DateTime dt, int sz, byte[] data, byte Error)
			{
				Time = dt;
				this.sz = sz;
				this.data = data;
				this.Error = Error;
				if (sz < data.Length)
				{
					this.data = new byte[sz];
					Array.Copy(data, this.data, sz);
				}
			}

			/// <summary>
			/// Gives the clock time followed by the same hex field that the Binary column shows.
			/// </summary>
			public override string ToString()
			{
				string xBinary = "";
				if (Error != 0)
				{
					xBinary = "**** ERROR **** ";
				}
				else
				{
					for (int i = 0; i < sz; i++)
					{
						xBinary += data[i].ToString("X2") + " ";
					}
				}
				return Time.ToString("HH:mm:ss.fff") + " " + xBinary;
			}
		}

		/// <summary>
		/// Communication statistics of one device.
		/// </summary>
		private class TDeviceStats
		{
			public int NodeID;
			public int NumRead;
			public int NumWrite;
			public int NumOther;
			public int NumTimeouts;
			public int NumResponseAbort;
			public int NumUnexpectedPacket;
			public int MaxMessageLength;
			public double TotalReadResponseTime;
			public double TotalWriteResponseTime;
			public double MaxReadResponseTime;
			public double MaxWriteResponseTime;
			/// <summary>
			/// -1 means no quiet time has been measured for this node yet.
			/// </summary>
			public double MinTimeBeforeRequest = -1;

			/// <summary>
			/// Divides the total of the measured response times by the request count for the same
			/// kind.
			/// </summary>
			public double AvgReadResponseTime
			{
				get { return TotalReadResponseTime / NumRead; }
			}

			public double AvgWriteResponseTime
			{
				get { return TotalWriteResponseTime / NumWrite; }
			}

			public double AvgResponseTime
			{
				get { return (TotalReadResponseTime + TotalWriteResponseTime) / (NumRead + NumWrite); }
			}
		}
	}
}
