/*
 * Keeps strings in most-recent-first order, capped at MaxItems, and copies them into a menu's
 * drop-down or a combo box. SetMRUFileMenu attaches a menu and a click handler. After that, each
 * Add rebuilds the menu, and clicking an entry moves it to the top before the handler gets its
 * text. MRUList takes part in XML serialization, while MaxItems is left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;


namespace LandeTec
{

public class TMRUListHelper
{
  [XmlIgnore]
  public int MaxItems = 10;
  public List<string> MRUList = new List<string>();
  private ToolStripMenuItem AttachedMenu = null;

  public delegate void OnClickEvent(string cFile);
  private OnClickEvent MenuHandler;

  public List<string> GetMRUList()
  {
    return MRUList;
  }
  public void SetMRUList(List<string> lst)
  {
    MRUList = lst;
  }

  public void AddFile(string cFile)
  {
    // The full path makes relative and absolute spellings of the same file into one entry.
    Add(Path.GetFullPath(cFile));
  }

  public void Add(string cText)
  {
    // Removing the text first prevents duplicates: with [a,b,c], Add("b") gives [b,a,c]. The list
    // is then trimmed to MaxItems entries.
    MRUList.Remove(cText);
    MRUList.Insert(0, cText);
    if (MRUList.Count > MaxItems)
      MRUList.RemoveRange(MaxItems, MRUList.Count - MaxItems);
    if (AttachedMenu != null)
      SetMRUFileMenu(AttachedMenu, MenuHandler);
  }

  public void Clear()
  {
    // Unlike Add, an attached menu keeps its old entries until SetMRUFileMenu runs again.
    MRUList.Clear();
  }

  public void SetMRUFileMenu(ToolStripMenuItem Control, OnClickEvent ev)
  {
    MenuHandler = ev;
    AttachedMenu = Control;
    Control.DropDownItems.Clear();
    foreach (string s in MRUList) {
      ToolStripMenuItem mnu = new ToolStripMenuItem(s);
      mnu.Tag = s;
      mnu.Click += m_Click;
      Control.DropDownItems.Add(mnu);
    }
    // An empty list gets a disabled "---" placeholder so the submenu never opens blank.
    if(Control.DropDownItems.Count==0) {
      ToolStripMenuItem mnu = new ToolStripMenuItem("---");
      mnu.Enabled = false;
      mnu.ToolTipText = "(none)";
      Control.DropDownItems.Add(mnu);
    }
  }

  public virtual void OnClick(ToolStripMenuItem mnu, string cFile)
  {
    if (MenuHandler != null)
      MenuHandler(cFile);
  }

  private void m_Click(object sender, EventArgs e)
  {
    if (sender is ToolStripMenuItem) {
      ToolStripMenuItem mnu = (ToolStripMenuItem)sender;
      if (AttachedMenu != null) {
        Add((string)mnu.Tag);
        SetMRUFileMenu(AttachedMenu, MenuHandler);
      }
      OnClick(mnu, (string)mnu.Tag);
    }
  }

  public void SetMRUComboBox(ComboBox Control)
  {
    // The text the user typed is put back after the items are reloaded.
    string sPrev = Control.Text;
    Control.Items.Clear();
    foreach (string s in MRUList)
      Control.Items.Add(s);
    Control.Text = sPrev;
    Control.SelectAll();
  }
};

} // namespace
