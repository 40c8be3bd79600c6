/*
 * Renders one character onto a white bitmap twice the cell size, then packs the cell into a 1-bit
 * byte array. The character can come from GDI+ text drawing, from a cell cut out of a strip bitmap
 * file, or from pixels fetched through DllInterface. Each Set* method replaces bmp and must run
 * before GetNecosBitmap, which reads bmp starting at the compiler's ShiftX/ShiftY offset. The
 * doubled canvas leaves room for that offset. The gdi32 declarations and RECT mirror Win32 types
 * for native calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace nvmfontc
{
  class CFontBitmap
  {
    /// <summary>
    /// Current rendering: black ink on white, Width*2 by Height*2 pixels. Every Set* call replaces
    /// it.
    /// </summary>
    public Bitmap bmp;
    FontCompiler FontC;

    /// <summary>
    /// Cell size in pixels. Callers set both before any Set* call, because the canvas and the
    /// packed buffer are sized from them.
    /// </summary>
    public int Height = 16;
    public int Width = 16;

    public CFontBitmap(FontCompiler f)
    {
      this.FontC = f;
    }

    /// <summary>
    /// Draws the character with GDI+ in the named installed font, with the size in points.
    /// </summary>
    public void SetCharacter(string cCharacter, string cFont, float nFontSize, FontStyle xStyle)
    {
      bmp = new Bitmap(Width * 2, Height * 2);
      Graphics g = Graphics.FromImage(bmp);
      g.FillRectangle(Brushes.White, 0, 0, bmp.Width, bmp.Height);

      Font font = new Font(cFont, nFontSize, xStyle, GraphicsUnit.Point);
      // The glyph is drawn at the canvas origin. The ShiftX/ShiftY offset read later moves the
      // sampling window over this canvas.
      g.DrawString(cCharacter, font, Brushes.Black, new Point(0, 0));
      font.Dispose();
      g.Dispose();
    }

    public void SetCharacterBmp(string cCharacter, string cFont, float nFontSize, FontStyle xStyle, int iCharPos)
    {
      bmp = new Bitmap(Width * 2, Height * 2);
      Graphics g = Graphics.FromImage(bmp);
      g.FillRectangle(Brushes.White, 0, 0, bmp.Width, bmp.Height);

      Bitmap bmpFont = null;
      try
      {
        // A missing or unreadable file only prints a warning. bmp then stays all white, which
        // gives an empty glyph.
        bmpFont = (Bitmap)Bitmap.FromFile(cFont);
      }
      catch
      {
        Console.WriteLine(cFont + ":0: warning: font bitmap not found: " + cFont);
      }

      if (bmpFont != null)
      {
        // The remap turns black in the strip into white, and both silver and white into black, so
        // the strip's light pixels become ink. Colours not listed pass through unchanged.
        ColorMap[] colorMap = new ColorMap[3];

        colorMap[0] = new ColorMap();
        colorMap[0].OldColor = Color.Black;
        colorMap[0].NewColor = Color.White;

        colorMap[1] = new ColorMap();
        colorMap[1].OldColor = Color.Silver;

        colorMap[1].NewColor = Color.Black;


        colorMap[2] = new ColorMap();
        colorMap[2].OldColor = Color.White;
        colorMap[2].NewColor = Color.Black;

        ImageAttributes imageAttr = new ImageAttributes();
        imageAttr.SetRemapTable(colorMap);
        imageAttr.SetWrapMode(WrapMode.Tile);

        Rectangle rectDest = new Rectangle(0, 0, Width, Height);

        // Characters sit side by side in one row of the strip, and character iCharPos is copied
        // from x = iCharPos*Width. For example, position 3 with Width 16 takes columns 48 to 63
        // into the top-left cell.
        g.DrawImage(bmpFont,
                    rectDest,
                    iCharPos * Width, 0,
                    Width, Height,
                    GraphicsUnit.Pixel,
                    imageAttr);
        bmpFont.Dispose();
      }
      g.Dispose();
    }

    public void SetCharacterTest(string cCharacter, string cFont, float nFontSize, FontStyle xStyle)
    {
      Brush brushForeColor = Brushes.Black;

      bmp = new Bitmap(Width * 2, Height * 2);
      Graphics g = Graphics.FromImage(bmp);
      g.FillRectangle(Brushes.White, 0, 0, bmp.Width, bmp.Height);

      Font font = new Font(cFont, nFontSize, xStyle, GraphicsUnit.Point);
      g.DrawString(cCharacter, font, brushForeColor, new Point(0, 0));
      g.Dispose();
    }

    [DllImport("gdi32.dll")]
    private static extern bool ExtTextOut(
      IntPtr hdc,                   // handle of device context
      int X,                        // x-coordinate of reference point
      int Y,                        // y-coordinate of reference point
      uint fuOptions,               // text-output options
      [In] ref RECT lprc,                 // optional clipping and/or opaquing rectangle
      string lpString,              // points to string
      uint cbCount,                 // number of characters in string
      [In] int[] lpDx);                   // array of spacing values

    /// <summary>
    /// Field order Left, Top, Right, Bottom matches the Win32 RECT layout that native calls expect.
    /// Width and Height are derived from these fields, not stored.
    /// </summary>
    [Serializable]
    private struct RECT
    {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;

      public RECT(int left_, int top_, int right_, int bottom_)
      {
        Left = left_; Top = top_; Right = right_; Bottom = bottom_;
      }

      public int Height { get { return Bottom - Top; } }
      public int Width { get { return Right - Left; } }
      public Size Size { get { return new Size(Width, Height); } }

      public Point Location { get { return new Point(Left, Top); } }

      // Handy method for converting to a System.Drawing.Rectangle
      public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }

      public static RECT FromRectangle(Rectangle rectangle)
      {
        return new RECT
          (rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
      }

      public override int GetHashCode()
      {
        return Left ^ ((Top << 13) | (Top >> 0x13))
          ^ ((Width << 0x1a) | (Width >> 6))
          ^ ((Height << 7) | (Height >> 0x19));
      }

      public static implicit operator Rectangle(RECT rect) { return rect.ToRectangle(); }
      public static implicit operator RECT(Rectangle rect) { return FromRectangle(rect); }
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

    public void SetCharacterDll(string cCharacter, string cFont, float nFontSize, FontStyle xStyle)
    {
      bmp = new Bitmap(Width * 2, Height * 2);
      Graphics g = Graphics.FromImage(bmp);
      g.FillRectangle(Brushes.White, 0, 0, bmp.Width, bmp.Height);

      // Only the first character of cCharacter is used.
      ushort ch = cCharacter[0];
      // For the Terminal font, code 176 is sent as 0xf8 instead.
      if ((cFont == "Terminal") && (ch == 176))   // normal
        ch = 0xf8;

      char[] pixels = new char[128 * 128];
      // The size goes out multiplied by ten and truncated, so 10.5 points becomes 105. pixels is a
      // 128 by 128 character grid.
      DllInterface.GetCharacterImage(ch, cFont, (uint)(nFontSize * 10), (uint)xStyle, pixels.Length, pixels);

      // Only the top-left Width by Height corner of the grid is copied, using a row stride of 128.
      // A space in the grid becomes black and anything else becomes white, while the rest of the
      // canvas keeps its white fill.
      for (int y = 0; y < Height; y++) {
        for (int x = 0; x < Width; x++) {
          bool bBlack = (pixels[y * 128 + x] == ' ');
          bmp.SetPixel(x, y, bBlack ? Color.Black : Color.White);
        }
      }

      g.Dispose();
    }

    public byte[] GetNecosBitmap(bool Reverse)
    {
      int nXShift = FontC.ShiftX;
      int nYShift = FontC.ShiftY;

      // One byte per column for each band of eight rows, with the band count rounded up. For
      // example, 16 by 12 gives 16*2 = 32 bytes.
      byte[] lpBmp = new byte[Width * ((Height + 7) / 8)];

      for (int y = 0; y < Height; y++)
      {
        for (int x = 0; x < Width; x++)
        {
          bool bBlack;
          // Sampling starts at (ShiftX, ShiftY), so the shifts must keep every x+shift and y+shift
          // inside the doubled canvas, or GetPixel throws.
          int iC = bmp.GetPixel(x+nXShift, y+nYShift).ToArgb();
          // A blue channel of 127 or more counts as light. Reverse flips this, so with Reverse
          // true, dark ink sets bits.
          bBlack = ((iC & 255) >= 127) ^ Reverse;
          if (Program.DebugMode)
          {
            if (bBlack)
              Console.Write("X");
            else
              Console.Write(" ");
          }
          if (bBlack)
            lpBmp[x + (y / 8) * Width] |= (byte)(1 << (y & 7));
        }
        if (Program.DebugMode)
          Console.WriteLine("");
      }
      if (Program.DebugMode)
      {
        // In debug mode the cell is printed as X marks with a separator of Width dashes, and the
        // canvas is saved to char.bmp in the working directory.
        Console.Write("------------------------------------------------------------------".Substring(0, Width));
        bmp.Save("char.bmp");
      }
      return (lpBmp);
    }
  }
}
