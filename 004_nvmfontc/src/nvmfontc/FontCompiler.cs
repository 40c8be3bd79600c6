using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;

namespace nvmfontc
{
	class FontCompiler
	{
		public bool UseDll = true;		// Use DLL if is possible

		public string BmpFontFile = "";
		public string FontName = "Courier New";		// "Arial", "arialnb.ttf"...
		public float FontSize = -1.0f;		// -1 = Defined by Width and Height. >=0 = Defined by FontSize
		public int Width = 16;
		public int Height = 16;
		public int StartAscii = 32;
        public int UseBmpToIntegrateFont;
        public int ShiftX;
        public int ShiftY;
        public FontStyle FontStyle;
		List<Byte[]> FontList = new List<Byte[]>();
		
		public int Compile( String InputFile, String OutputFile )
		{
			string FULLNAME = "font_list/font";
			string fname = "";
			bool DefaultUseDll = UseDll;

			using( XmlTextReader rx = new XmlTextReader( InputFile ) )
			{
				while (rx.Read()) {
					switch (rx.NodeType) {
						case XmlNodeType.Element:		// The node is an element.
							fname += rx.Name + "/";
							break;
						case XmlNodeType.EndElement:
							fname = XMLTools.RemoveLastPath( fname, '/' );
							break;
					}


					// == Element <FONT> found ==
					if ( rx.NodeType == XmlNodeType.Element && fname.IndexOf( FULLNAME ) != -1 ) {
						
						try{
							ResetFontData();

                            Width = int.Parse(XMLTools.CNull(rx.GetAttribute("width"), "6"));
							Height = int.Parse(XMLTools.CNull(rx.GetAttribute("height"), "8"));
							FontName = XMLTools.CNull(rx.GetAttribute("name"), "");
							FontSize = int.Parse(XMLTools.CNull(rx.GetAttribute("size"), "6"));
                            ShiftX = int.Parse(XMLTools.CNull(rx.GetAttribute("shiftx"), "0"));
                            ShiftY = int.Parse(XMLTools.CNull(rx.GetAttribute("shifty"), "0"));
                            String BmpSrcFileName = XMLTools.CNull(rx.GetAttribute("chars_file"), "");
							StartAscii = int.Parse(XMLTools.CNull(rx.GetAttribute("start_ascii"), "32"));

							if (XMLTools.CNull(rx.GetAttribute("bold"), "0") != "0"){
								FontStyle |= FontStyle.Bold;
							}
							if (XMLTools.CNull(rx.GetAttribute("italic"), "0") != "0") { 
								FontStyle |= FontStyle.Italic;
							}
							if (XMLTools.CNull(rx.GetAttribute("underline"), "0") != "0") { 
								FontStyle |= FontStyle.Underline;
							}
							if (XMLTools.CNull( rx.GetAttribute("lowdetails"), "0") != "0"){
								UseDll = false;		// Font Chars are generated without the DLL function, resulting with low details chars
							} else {
								UseDll = DefaultUseDll;
							}

							BmpFontFile = XMLTools.CNull(rx.GetAttribute("bmpintegrate"), ""); 
							if ( BmpFontFile != "" )
							{
								UseBmpToIntegrateFont = 1;	// Font Chars are integrated with the original generated from DLL
							} else {
								BmpFontFile = XMLTools.CNull(rx.GetAttribute("bmp"), ""); 
								if ( BmpFontFile != "" )
								{
									UseBmpToIntegrateFont = 2;	// Font Chars are created from a BMP file (Overlapped or simple grid)
								}
							}
	
							if (BmpSrcFileName == "" ) 				// chars file not specified...
							{
								BmpSrcFileName = XMLTools.CNull(rx.GetAttribute("font_bin"), "");
								if (BmpSrcFileName != "")
								{		// The specified file is a .fnb file... (Chars Font .bin file)
									AddFontFromFontFile(BmpSrcFileName);
								}
								BmpSrcFileName = "";
							} else {
								AddFontFromTrueType(BmpSrcFileName);
							}

							this.ResetFontData();
							

						}catch(Exception ex){
							   throw new XmlException( ex.ToString(), null, rx.LineNumber, 1);
						}//catch
					}//if

					// == Empty Element <???/> found ==
					if (rx.NodeType == XmlNodeType.Element && rx.IsEmptyElement) {
						fname = XMLTools.RemoveLastPath( fname, '/' );
					}
				}//while
				
			}// using

			// Write the output Item File to disk
			WriteOutputFontFile( OutputFile );

			if (Program.DebugMode) {
				if (UseDll) {
					Console.WriteLine("DLL was used.");
				} else {
					Console.WriteLine("DLL was NOT used.");
				}
			}

			return 1;
			
		}

		public int AddFontFromTrueType(string InputFile)
		{
			CFontConverter fc = new CFontConverter(this);
			Byte[] FontBin;
			string Text = "";
			
			//Read Chars
			try{
				using (StreamReader sr = new StreamReader(InputFile)) {
					String line;
					while ((line = sr.ReadLine()) != null) {	// Read line by line, until EOL
						Text = Text + line;
					}
				}
			}catch{ throw new Exception( "File not found: " + InputFile); }

			//Calculate the number of fonts
			const int MAXlEN = 7 * 32;

			int nfonts = Text.Length / MAXlEN;
			if ( (Text.Length % MAXlEN) != 0 ) {
				nfonts++;
			}
			for ( int idx=0; idx<nfonts; idx++ )
			{
				string ProcessItemChars = Text.Substring ( idx * MAXlEN );
				if (ProcessItemChars.Length > MAXlEN) {
					ProcessItemChars = ProcessItemChars.Substring(0, MAXlEN);
				}
				FontBin = null;
				if (fc.FontConvert (ProcessItemChars, out FontBin, FontName, FontSize, FontStyle, Width, Height) < 0) {
					throw new Exception( "Too many characters (max is 223).");	// Over the maximum characters
				}
				
				/*
				 Font Structure
				 Header: Xsize, Ysize, First char, Last char
				 Each Char Structure= Xsize * ((Ysize+7)/8)
				*/
				
				this.FontList.Add(FontBin);
			}
			return 1;
			
		}

		public int AddFontFromFontFile(string InputFontFile)
		{
            int FontIndex = 0;
            int n = InputFontFile.LastIndexOf(":");
            if (n > 0 && InputFontFile.IndexOfAny(new char[] { '\\', '/' }, n) < 0)
            {
                try
                {
                    FontIndex = (int)decimal.Parse(InputFontFile.Substring(n + 1));
                }
                catch
                { throw new Exception("Invalid font index: " + InputFontFile); }

                InputFontFile = InputFontFile.Substring(0, n);

            }

			// Have Font able to use..., get it
			if ( InputFontFile != "" ) {
				// Read the file... Load the Font
                Byte[] fontbin;
                if (this.ReadFontFromFontFile(out fontbin, InputFontFile, FontIndex) < 0)
                {
                    throw new Exception("Invalid font file or font index: " + InputFontFile + ", FontIdx: " + FontIndex);
                }
                this.FontList.Add(fontbin);
			}
			return 1;
			
		}

		//
		// Extract a font from a .FNB font
		//
		private int ReadFontFromFontFile(out Byte[] fontbin, string FontFileName, int FontIdx) 
		{
			Byte[] DefsBin;
			int fontpos;
			int fontlen, numfonts;
			
            FileStream stFile;
            BinaryReader brReader;

			// Read all
			try {
                stFile = new FileStream(FontFileName, FileMode.Open, FileAccess.Read);
                brReader = new BinaryReader(stFile);

                DefsBin = new Byte[stFile.Length];
                brReader.Read(DefsBin, 0, (int)stFile.Length);  // Read whole file into the buffer.
                brReader.Close();
                stFile.Close();
			} catch {
				fontbin = new Byte[0];
				return -1;
			}

			// Calculate how many fonts are in this file, then which one we're looking for..
			numfonts =  (DefsBin[4]<<8) + DefsBin[5];
			if ((FontIdx >= numfonts) || (FontIdx < 0) ) {
				fontbin = new Byte[0];
				return -1;
			}

			// Calculate the location of the wanted font..
			fontpos = (DefsBin[6 + FontIdx*2]<<8) + DefsBin[7 + FontIdx*2];

			//Calculate the size of the font structure
			int Xsize = DefsBin[fontpos];
			int Ysize = DefsBin[fontpos+1];
            int XYsize = Xsize * ((Ysize + 7) / 8);
			fontlen = XYsize * (DefsBin[fontpos + 3] - DefsBin[fontpos + 2] + 1) + 4;	// Each Char = SizeX * ((SizeY+7)/8)
			
			fontbin = new Byte[fontlen];
			Array.Copy(DefsBin, fontpos, fontbin, 0, fontlen);
		
			return 1;
		}


        /// <summary>
        /// Write all fonts in the output file
        /// </summary>
        /// <param name="OutputFile"></param>
        public void WriteOutputFontFile(String OutputFile )
		{

			using (BinaryWriter Writer = new BinaryWriter(new FileStream(OutputFile, FileMode.Create)))
			{
				Writer.Write( (Byte)(0x00) );
				Writer.Write( (Byte)(0x00) );
				Writer.Write( (Byte)(0x00) );
				Writer.Write( (Byte)(0x02) );
		
				// Write number of fonts
				int n = this.FontList.Count;
				Writer.Write( (Byte)( (n >> 8) & 0xff ));
				Writer.Write( (Byte)( (n >> 0) & 0xff ) );
		
				// Write size of each font
				int indexsize = 6 + (this.FontList.Count * 2);
				for(int i=0; i<this.FontList.Count; i++)
				{
					Writer.Write( (Byte)( (indexsize >> 8) & 0xff ) );
					Writer.Write( (Byte)( (indexsize >> 0) & 0xff ) );
					indexsize += this.FontList[i].Length;
					
				}
		
				// Write all fonts
				for(int i = 0; i < this.FontList.Count; i++)
				{
					Writer.Write( (Byte[]) this.FontList[i] );
				}
		
				Writer.Close();
			}	// END Write... Critical to WRITE DATA TO DISK, + ADD Chcksum...
			
			CFileCHK.AddChecksumToFile( OutputFile );
			
		}

		public void ResetFontData()
		{
			FontSize		= -1.0f;	// -1 = Defined by Width and Height. >=0 = Defined by FontSize
            FontStyle		= FontStyle.Regular;
            ShiftX = 0;
            ShiftY = 0;
			BmpFontFile		= "";
			UseBmpToIntegrateFont = 0;
			StartAscii		= 32;
		}

	}
}
