/*
 * Compiles an XML string table into a binary file. Each string is re-encoded as indexes into a
 * character list, which grows as new characters appear and can be written back to its chars file.
 * CompileStringTable(string, string) parses the XML, loading the list for each string's font via
 * GetCharList and encoding the text via TranslateWithCharList. The array overload then lays out
 * the bytes. The character list, its source file and its original length are state shared between
 * these calls. A grown list is flushed only when another file is loaded, or when GetCharList("")
 * runs at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.IO;

namespace nvmfontc
{
  class TextCompiler
  {
    /// <summary>
    /// Default chars file path from the string_table element. Per-font paths are made from it by
    /// replacing "0." with the font number.
    /// </summary>
    public string CharFile;
    public bool UpdateCF;
    public bool CharOverflow = false;
    int CharOverflowLine;
    string CharList = null;
    string CharListFile;     // the chars file that CharList was read from
    /// <summary>
    /// List length at load time. A longer list means characters were appended and may need saving.
    /// </summary>
    int OrigCharListLength;

    public bool CompactDuplicates = true;

    public int CompileStringTable(string InputFile, string OutputFile)
    {
      List<TStringData> SListOrg = new List<TStringData>();
      TStringData[] SList;

      byte[] StringTable;
      int MaxId = -1;
      bool bError = false;

      using (XmlTextReader reader = new XmlTextReader(InputFile))
      {
        reader.XmlResolver = null;
        try
        {
          int State = 0;
          bool Next = false;     // true: ReadElementString has already moved to the next node
          while (Next || reader.Read())
          {
            Next = false;
            switch (reader.NodeType)
            {
              case XmlNodeType.Element:
                if (reader.Name == "string_table")
                {
                  State = 1;
                  {
                    string atr = reader.GetAttribute("chars_file");
                    if (atr != null)
                      this.CharFile = atr;
                  }
                }
                else if (State == 1 && reader.Name == "string")
                {
                  int font = 0;
                  {
                    string atr = reader.GetAttribute("font");
                    if (atr != null)
                      font = int.Parse(atr);
                  }

                  // A string without an id attribute takes one more than the highest id so far.
                  // For example, ids 5, none, none give 5, 6, 7.
                  int id = MaxId + 1;
                  {
                    string atr = reader.GetAttribute("id");
                    if (atr != null)
                      id = int.Parse(atr);
                  }
                  if (id >= 10000)
                  {
                    Console.WriteLine(InputFile+":"+reader.LineNumber + ": error: Too high string id.");
                    bError = true;
                  }

                  // A duplicate is reported but still added. When the array is built, the later
                  // one overwrites the earlier.
                  foreach (TStringData s in SListOrg)
                  {
                    if (s.id == id)
                    {
                      Console.WriteLine(InputFile+":" + reader.LineNumber + ": error: Duplicated string id.");
                      bError = true;
                    }
                  }

                  string chars_file = reader.GetAttribute("chars_file");
                  if (chars_file == null)
                  {
                    chars_file = this.CharFile;
                    if (chars_file != null)
                      chars_file = chars_file.Replace("0.", font.ToString() + ".");
                  }
                  this.GetCharList(chars_file);

                  // ReadElementString leaves the reader on the node after the element. Next tells
                  // the loop not to call Read again, which would skip that node.
                  string src = reader.ReadElementString();
                  Next = true;
                  src = this.TranslateWithCharList(src);

                  SListOrg.Add(new TStringData(id, src));
                  {
                    if (MaxId < id)
                        MaxId = id;
                  }

                  // Only the first line seen with CharOverflow set is kept for the error message.
                  if (CharOverflow && CharOverflowLine == 0)
                  {
                    CharOverflowLine = reader.LineNumber;
                  }
                }
                break;

              case XmlNodeType.EndElement:
                if (State == 1 && reader.Name == "string_table")
                {
                  State = 0;
                }
                break;
            }
          }

          // The array is indexed by id, so unused ids leave entries with a null string. These are
          // later compiled as empty strings.
          SList = new TStringData[MaxId+1];
          foreach (TStringData s in SListOrg)
          {
            SList[s.id] = s;
          }
        }
        catch (Exception e)
        {
          // Any failure, including a bad number in an attribute, surfaces as an XmlException
          // carrying the reader's current line.
          throw new System.Xml.XmlException(e.ToString(), null, reader.LineNumber, 1);
        }
      }

      // The table file is written even when errors were found; only the return value reports them.
      CompileStringTable(SList, out StringTable);
      {
        using (BinaryWriter fm = new BinaryWriter(new FileStream(OutputFile, FileMode.Create)))
        {
          fm.Write(StringTable);
          fm.Close();
        }
        CFileCHK.AddChecksumToFile(OutputFile);
      }

      // Loading the empty name flushes a grown list to its file when UpdateCF is set, then resets
      // to the built-in list.
      GetCharList("");
      if (CharOverflow)
      {
        Console.Write(InputFile+":" + CharOverflowLine + ": error: Too many characters on font.");
        return (-1);
      }

      if (bError)
        return(-1);

      return(1);
    }

    /// <summary>
    /// Layout: bytes 0,0,0,3, then a big-endian 16-bit entry count, then one big-endian 16-bit
    /// address per id. After that comes each distinct string as a length byte followed by one byte
    /// per character. For example, two entries "AB" and "AB" give data starting at 6+4 = 10, both
    /// pointing to 10, for 13 bytes in total.
    /// </summary>
    public void CompileStringTable(TStringData[] StringList, out byte[] BinaryStringTable)
    {
      int wcount = 0;
      int apos = 6 + 2 * StringList.Length;
      for (int i = 0; i < StringList.Length; i++)
      {
        if (StringList[i].str == null)
        {
          StringList[i].str = "";
        }

        // With CompactDuplicates, an entry reuses the address of the first earlier identical
        // string. Assigned addresses are at least 6, so 0 marks an entry that still needs one.
        for (int j = 0; j < i; j++)
        {
          if (CompactDuplicates && StringList[j].str == StringList[i].str)
          {
            StringList[i].addr = StringList[j].addr;
            break;
          }
        }
        if (StringList[i].addr == 0)
        {
          StringList[i].addr = apos;
          apos += StringList[i].str.Length + 1;
          wcount += StringList[i].str.Length + 1;
        }
      }

      int wsize = 6 + 2 * StringList.Length + wcount;
      BinaryStringTable = new byte[wsize];
      int Top = 0;
      BinaryStringTable[Top++] = (byte)0;
      BinaryStringTable[Top++] = (byte)0;
      BinaryStringTable[Top++] = (byte)0;
      BinaryStringTable[Top++] = (byte)3;

      int lpos = StringList.Length;
      BinaryStringTable[Top++] = (byte)(lpos >> 8);
      BinaryStringTable[Top++] = (byte)(lpos & 0xff);

      for (int i = 0; i < StringList.Length; i++)
      {
        BinaryStringTable[Top++] = (byte)(StringList[i].addr >> 8);
        BinaryStringTable[Top++] = (byte)(StringList[i].addr & 0xff);
      }

      for (int i = 0; i < StringList.Length; i++)
      {
        // Only the entry that owns an address writes data there. Entries sharing an earlier
        // address lie behind Top and are skipped, which keeps writes in address order.
        if (StringList[i].addr == Top)
        {
          BinaryStringTable[Top++] = (byte)(StringList[i].str.Length);
          char[] ca = StringList[i].str.ToCharArray();
          for (int j = 0; j < ca.Length; j++)
            BinaryStringTable[Top++] = (byte)(ca[j]);
        }
      }

      if (Program.DebugMode)
      {
        for (int j = 0; j < StringList.Length; j++)
        {
          System.Console.WriteLine(j.ToString().PadLeft(5) + " @"
                                         + StringList[j].addr.ToString().PadLeft(5) + " = "
                                         +StringList[j].str);
        }
      }
    }

    public struct TStringData
    {
      public int id;
      public string str;
      public int addr;

      public TStringData(int i, string s)
      {
        this.id = i; this.str = s; this.addr = 0;
      }
    }

    /// <summary>
    /// Cached: asking again for the loaded file does nothing. null means the built-in list.
    /// </summary>
    private void GetCharList(string cFile)
    {
      if (cFile == null)
        cFile = "";

      if (cFile == this.CharListFile && this.CharList != null)
        return;

      if (this.CharList != null && OrigCharListLength != this.CharList.Length)
      {
        if (this.UpdateCF)
          File.WriteAllText(this.CharListFile, this.CharList, Encoding.Unicode);
      }

      if (cFile == "")
      {
        // Printable ASCII sits at index c - 0x20, so after translation those characters keep their
        // own codes. For example, 'A' is index 33, which gives 0x20 + 33 = 0x41.
        this.CharList = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~ ";
        this.CharList += "                                                °";
      }
      else
      {
        // The file's lines are joined without separators.
        this.CharList = String.Concat(File.ReadAllLines(cFile));
      }

      this.CharListFile = cFile;
      OrigCharListLength = this.CharList.Length;
    }

    /// <summary>
    /// Each character becomes 0x20 plus its index within a 224-entry page of CharList, giving codes
    /// 0x20 to 0xFF. A character missing from the page is appended to CharList if the page has
    /// room. If any character does not fit, the whole string is redone against the next page, and
    /// the output is prefixed with 0x11 and the page number. For example, a full first page and one
    /// new character give 0x11, 0x01, then page-1 codes. All characters of one string share one
    /// page.
    /// </summary>
    private string TranslateWithCharList(string p)
    {
      string wstr = "";
      int cl = 224;
      bool bOverflow = false;

      p = ReverseR2LString(p);
      int skip = 0;

      while (true)
      {
        bOverflow = false;
        wstr = "";

        for (int i = 0; i < p.Length; i++)
        {
          string ql = String.Empty;
          if (this.CharList.Length > skip*cl)
            ql = this.CharList.Substring(skip*cl);
          if (ql.Length > cl)
            ql = ql.Substring(0, cl);

          int k = ql.IndexOf(p[i]);
          if (k < 0)
          {
            k = ql.Length;
            if (k >= cl)
            {
              bOverflow = true;
            }
            else
            {
              // Appended characters stay in CharList even if this pass later overflows and moves
              // on to the next page.
              this.CharList += p[i];
            }
          }
          wstr += (char)(0x20 + k);
        }

        if (!bOverflow)
          break;
        skip++;
      }

      if (skip > 0)
      {
        wstr = ((char)0x11).ToString() + (char)skip + wstr;
      }
      return (wstr);
    }


    /// <summary>
    /// At the first character in U+05D0–U+05EA (Hebrew letters), keeps the text before it and
    /// appends everything from there to the end in reverse. For example, "ab" followed by Hebrew X,
    /// Y and then "c" becomes "ab", "c", Y, X. Strings without such a character are returned
    /// unchanged.
    /// </summary>
    private string ReverseR2LString(string p)
    {
      string wstr = "";

      for (int i = 0; i < p.Length; i++)
      {
        if (p[i] >= 0x5d0 && p[i] <= 0x5ea)
        {
          int prefix = i;
          int pos = p.Length-1;
          wstr += p.Substring(wstr.Length, prefix);
          for (; pos >= prefix; pos--)
          {
            wstr += p.Substring(pos, 1);
          }
          i = p.Length - 1;
        }
      }

      if (wstr == "")
        return p;
      return (wstr);
    }
  }
}
