/*
 * Keeps a form's bounds and window state separately for each screen layout. The layout key is the
 * summed width and height of all screens. Each DisplayPosition entry is a comma string
 * "WxH,state,left,top,width,height", and GetWindowPositionId finds it by its key prefix. SetForm
 * restores the matching entry at once and hooks FormClosing, so the current placement is saved by
 * replacing the entry for that layout or appending a new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LandeTec
{
	public class TSaveWindowPosition
	{
		public List<string> DisplayPosition = new List<string>();
		
		public void SaveWindowPosition(Form frm)
		{
			Size scr = GetTotalScreensDimension();
			string res = scr.Width + "x" + scr.Height;
			int id = GetWindowPositionId(res);
			FormWindowState FrmState = frm.WindowState;
			frm.SuspendLayout();
			// Bounds is read in Normal state so a maximized window stores its restored rectangle,
			// not the full-screen one; the original state is put back afterwards.
			if (FrmState != FormWindowState.Normal) {
				frm.WindowState = FormWindowState.Normal;
			}
			Rectangle pos = frm.Bounds;
			// A minimized window is stored as state 0 (Normal), so it never reopens minimized.
			if (FrmState == FormWindowState.Minimized) {
				res += "," + 0;
			} else {
				res += "," + ((int)FrmState);
			}
			res += "," + pos.Left + "," + pos.Top + "," + pos.Width + "," + pos.Height;
			frm.WindowState = FrmState;
			frm.ResumeLayout();
			if (id < 0) {
				DisplayPosition.Add(res);
			} else {
				DisplayPosition[id] = res;
			}
		}
		
		public bool RestoreWindowPosition(Form frm)
		{
			Size scr = GetTotalScreensDimension();
			string res = scr.Width + "x" + scr.Height;
			int id = GetWindowPositionId(res);
			if (id >= 0) {
				try {
					string[] vals = DisplayPosition[id].Split(',');
					Rectangle pos = new Rectangle(
						int.Parse(vals[2]), int.Parse(vals[3]),
						int.Parse(vals[4]), int.Parse(vals[5]));
					var FrmState = (FormWindowState)int.Parse(vals[1]);
					// Only the top-left corner is checked; if it lies on no screen, the window
					// takes the primary screen's bounds.
					if (FrmState != FormWindowState.Maximized) {
						ValidateScreenPosition(ref pos);
					}
					frm.SuspendLayout();
					frm.Bounds = pos;
					frm.WindowState = FrmState;
					frm.ResumeLayout();
				} catch {
					// ignore
				}
				return true;
			}
			return false;
		}
		
		private void ValidateScreenPosition(ref Rectangle Pos)
		{
			foreach (Screen scr in Screen.AllScreens) {
				bool Xok = Pos.X >= scr.Bounds.X && Pos.X < scr.Bounds.Right;
				bool Yok = Pos.Y >= scr.Bounds.Y && Pos.Y < scr.Bounds.Bottom;
				if (Xok && Yok) {
					return;
				}
			}
			// revert to default
			Pos = Screen.PrimaryScreen.Bounds;
		}
		
		private int GetWindowPositionId(string res)
		{
			// The trailing comma keeps the key "1920x1080" from matching an entry keyed
			// "1920x10800".
			res += ",";
			for (int j = 0; j < DisplayPosition.Count; j++) {
				if (DisplayPosition[j].StartsWith(res)) {
					return j;
				}
			}
			return -1;
		}
		
		private Size GetTotalScreensDimension()
		{
			Size tot;
			tot = new Size(0, 0);
			foreach (Screen scr in Screen.AllScreens) {
				tot.Width += scr.Bounds.Width;
				tot.Height += scr.Bounds.Height;
			}
			return tot;
		}
		
		/// <summary>
		/// Gestisce la procedura di ripristino e salvataggio della posizione della finestra
		/// </summary>
		public void SetForm(Form frm)
		{
			RestoreWindowPosition(frm);
			frm.FormClosing += frm_FormClosing;
		}
		
		void frm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (sender is Form) {
				SaveWindowPosition((Form)sender);
			}
		}
	}
}
