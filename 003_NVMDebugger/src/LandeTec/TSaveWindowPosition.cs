/*
 * Stores a form's bounds and window state separately for each screen layout in DisplayPosition,
 * one string per layout. The key is the summed size of all monitors. Saving replaces the entry for
 * the current layout or appends a new one. Restoring reads it back and moves windows whose corner
 * would land off every screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// ----------------
// HOW TO USE
// ----------------
// 1) Create a global instance of this class
// TSaveWindowPosition WinPos = new TSaveWindowPosition();
//
// 2) Restore and automatically save window information on exit with 
// WinPos.SetForm(this);
//
// or use these methods to save and restore only position and manually
//
// WinPos.SaveWindowPosition(Form SomeForm);
// WinPos.RestoreWindowPosition(Form SomeForm);
//
// ----------------
// Format of the saved data, one entry per screen layout:
// <Total screen width>x<Total screen height>,<WINDOWSTATE>,Left,Top,Width,Height
// For example:
// 1024x768,0,2,2,1020,729
// 2048x768,0,0,10,633,682

namespace LandeTec
{

public class TSaveWindowPosition
{
  public List<string> DisplayPosition = new List<string>();

  public void SaveWindowPosition(Form frm)
  {
    Size TotalScreenSize = GetTotalScreensDimension();

    // Widths and heights are both summed, so two 1024x768 monitors give the key "2048x1536"
    // however they are arranged.
    string curRes = TotalScreenSize.Width + "x" + TotalScreenSize.Height;

    int idCurrentRes = GetWindowPositionId(curRes);
    FormWindowState prevState = frm.WindowState;
    frm.SuspendLayout();
    // Bounds are read in the Normal state so that a maximized or minimized window records its
    // restored size. The original state is set again afterwards.
    if(prevState != FormWindowState.Normal)
      frm.WindowState = FormWindowState.Normal;
    Rectangle rcBound = frm.Bounds;
    // A minimized window is saved as Normal (0), so it never reopens minimized.
    if(prevState == FormWindowState.Minimized)
      curRes += "," + (int)0;
    else
      curRes += "," + (int)prevState;
    curRes = curRes + "," + rcBound.Left + "," + rcBound.Top + "," + rcBound.Width + "," + rcBound.Height;
    frm.WindowState = prevState;
    frm.ResumeLayout();
    if(idCurrentRes < 0)
      DisplayPosition.Add(curRes);
    else
      DisplayPosition[idCurrentRes] = curRes;
  }

  public bool RestoreWindowPosition(Form frm)
  {
    Size TotalScreenSize = GetTotalScreensDimension();

    string curRes = TotalScreenSize.Width + "x" + TotalScreenSize.Height;

    int idCurrentRes = GetWindowPositionId(curRes);
    if(idCurrentRes >= 0) {
      try {
        string val = DisplayPosition[idCurrentRes];
        string[] tokens = val.Split(new char[]{','});
        Rectangle rcBounds = new Rectangle(int.Parse(tokens[2]),int.Parse(tokens[3]),
                                           int.Parse(tokens[4]),int.Parse(tokens[5]));
        FormWindowState prevState = (FormWindowState) int.Parse(tokens[1]);
        if(prevState != FormWindowState.Maximized)
          ValidateScreenPosition(ref rcBounds);
        frm.SuspendLayout();
        // Bounds are set before the state, so a window restored as maximized keeps the saved size
        // for when it is later restored to normal.
        frm.Bounds = rcBounds;
        frm.WindowState = prevState;
        frm.ResumeLayout();
      } catch {
      }
      // A malformed entry is ignored but still counts as found, so the method returns true.
      return true;
    }
    return false;
  }

  private void ValidateScreenPosition(ref Rectangle Pos)
  {
    Screen scr;
    Screen[] screens = Screen.AllScreens;
    for(int i = 0;i < screens.Length;++i) {
      scr = screens[i];
      bool xOnScreen = (Pos.X >= scr.Bounds.X) && (Pos.X < scr.Bounds.X + scr.Bounds.Width);
      bool yOnScreen = (Pos.Y >= scr.Bounds.Y) && (Pos.Y < scr.Bounds.Y + scr.Bounds.Height);
      // Only the top-left corner is tested. If it lies on no screen, the window takes the primary
      // screen's full bounds.
      if(xOnScreen && yOnScreen) {
        // saved pos is good
        return;
      }
    }
    // we did not find valid position
    // pos is not OK - return primary screen
    Pos = Screen.PrimaryScreen.Bounds;
  }

  private int GetWindowPositionId(string res)
  {
    // The trailing comma stops "1024x768" from matching an entry for "1024x7680".
    res += ",";
    for(int i = 0;i < DisplayPosition.Count;++i) {
      if(DisplayPosition[i].StartsWith(res))
        return i;
    }
    return -1;
  }

  private Size GetTotalScreensDimension()
  {
    Size TotalScreenSize = new Size();
    TotalScreenSize.Height = 0;
    TotalScreenSize.Width = 0;
    Screen screen;
    Screen[] screens = Screen.AllScreens;
    for(int i = 0;i < screens.Length;++i) {
      screen = screens[i];
      TotalScreenSize.Width += screen.Bounds.Width;
      TotalScreenSize.Height += screen.Bounds.Height;
    }
    return TotalScreenSize;
  }

  public void SetForm(Form frm)
  {
    RestoreWindowPosition(frm);
    frm.FormClosing += frm_FormClosing;
  }

  private void frm_FormClosing(object sender, FormClosingEventArgs e)
  {
    if(sender is Form)
      SaveWindowPosition((Form)sender);
  }

};

} // namespace
