/*
 * Builds a whole font image: a four-byte header followed by each character's packed bitmap in
 * input order. Every character is rendered through CFontBitmap, using the route chosen from the
 * shared FontCompiler settings. Those settings are also changed here: a failing DLL render
 * switches UseDll off for the rest of the run. GetBestFitFontSize supplies a point size when the
 * caller asks for one.
 */
using System;
using System.Drawing;

namespace nvmfontc
{
  class CFontConverter
  {
    FontCompiler FontC;

    public CFontConverter(FontCompiler f)
    {
      this.FontC = f;
    }

    /// <summary>
    /// Returns 1 on success, or -1 with NecosFont null when the last character code would pass 255.
    /// </summary>
    public int FontConvert(string Characters, out byte[] NecosFont, string cFont, float nFontSize,
                            FontStyle xStyle, int Width, int Height)
    {
      int CharBase = 0;
      int BmpToIntegrateFont = FontC.UseBmpToIntegrateFont;
      int StartAscii = FontC.StartAscii;

      // Codes run upward from StartAscii, one per character. For example, 96 characters starting
      // at 32 end at 127, which fits.
      if (Characters.Length + StartAscii- 1 > 255)
      {
        NecosFont = null;
        return -1;
      }

      // A negative size requests automatic sizing to the cell height.
      if (nFontSize < 0)
      {
        nFontSize = GetBestFitFontSize(Characters, cFont, Width, Height);
      }

      // The header takes 4 bytes, plus Width * ceil(Height/8) bytes per character. Width and
      // Height are stored as single bytes.
      int Size = Characters.Length * Width * ((Height + 7) / 8);
      Size += 4;

      NecosFont = new byte[Size];
      NecosFont[0] = (byte)Width;
      NecosFont[1] = (byte)Height;
      NecosFont[2] = (byte)(StartAscii);
      NecosFont[3] = (byte)(Characters.Length + StartAscii - 1);
      // From here on, Size is reused as the write offset into NecosFont.
      Size = 4;

      for (int i = 0; i < Characters.Length; i++)
      {
        CFontBitmap cfb = new CFontBitmap(FontC);
        cfb.Width = Width; cfb.Height = Height;

        // Mode 1 switches to the bitmap font file at the first character above 0xff, and mode 2
        // switches at the first character. From then on cFont stays the bitmap file, and CharBase
        // makes strip positions count from that character.
        if (BmpToIntegrateFont != 0)
        {
          if ((BmpToIntegrateFont == 1 && Characters[i] > 0xff)
              || (BmpToIntegrateFont == 2))
          {
            cFont = FontC.BmpFontFile;
            CharBase = i;
            BmpToIntegrateFont = 0;
          }
        }

        if (cFont.EndsWith(".bmp"))
          cfb.SetCharacterBmp(Characters.Substring(i, 1), cFont, nFontSize, xStyle, i - CharBase);
        else if (FontC.UseDll)
        {
          try
          {
            cfb.SetCharacterDll(Characters.Substring(i, 1), cFont, nFontSize, xStyle);
          }
          catch
          {
            // dll 사용에 오류가 났다면 이후부터는 dll 제어를 효과를 취소한다.
            FontC.UseDll = false;
          }
        }

        // If the DLL call failed, UseDll is now false, so the same character is redrawn here with
        // GDI+ text drawing.
        if (!FontC.UseDll && !cFont.EndsWith(".bmp"))
        {
          cfb.SetCharacter(Characters.Substring(i, 1), cFont, nFontSize, xStyle);
        }
        byte[] c = cfb.GetNecosBitmap(true);
        if (Program.DebugMode)
        {
          Console.Write(" @" + Size.ToString("X4"));
          Console.Write(": " + GetBufferStr(c));
          Console.WriteLine("");
        }

        for (int k = 0; k < c.Length; k++)
          NecosFont[Size++] = c[k];
      }
      return (1);
    }


    private string GetBufferStr(byte[] buff)
    {
      string rstr = "";
      for (int i = 0; i < buff.Length; i++)
      {
        rstr += buff[i].ToString("X2");
        rstr += " ";
      }

      return (rstr);
    }

    /// <summary>
    /// Starts at ReqHeight points and steps down one point at a time until the font's GetHeight()
    /// no longer exceeds ReqHeight. ReqWidth and the characters do not affect the result.
    /// </summary>
    public float GetBestFitFontSize(string cCharacters, string cFont, int ReqWidth, int ReqHeight)
    {
      float nFontSize = ReqHeight;
      Brush brushForeColor = Brushes.Black;

      Bitmap bmp = new Bitmap(8, 8);
      Graphics g = Graphics.FromImage(bmp);
      g.PageUnit = GraphicsUnit.Pixel;
      Font font;
      while (true)
      {
        font = new Font(cFont, nFontSize, FontStyle.Regular, GraphicsUnit.Point);
        SizeF size = g.MeasureString(cCharacters, font);
        if (font.GetHeight() <= ReqHeight)
          break;
        nFontSize -= 1f;
      }
      return (nFontSize);
    }
  }
}
