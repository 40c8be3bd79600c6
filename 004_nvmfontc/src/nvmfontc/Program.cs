/*
 * Command-line front end that selects one of seven modes from its first argument (font, text,
 * image, descriptor, package build, package unpack, zip) and hands the named input and output
 * files to the matching compiler or tool. The work happens in a fixed order: the mode is read from
 * args[0], every argument is scanned once, the required file names are checked, and then either a
 * mode-specific usage text is printed or exactly one mode branch runs. Font options are collected
 * into one shared FontCompiler while arguments are scanned, and only the font branch uses it.
 * Diagnostics use a "file:line: severity: message" form, and Main returns 0 on success or 1 on
 * usage, missing input or failure.
 */
namespace nvmfontc
{
    using System;
    using System.Drawing;
    using System.Collections.Generic;
    using LandeTec;

    internal class Program
    {
        /// <summary>
        /// Printed as the first line of every usage text.
        /// </summary>
        private const string AppVersion = "nvmresc v4.20";
        /// <summary>
        /// Public and static, so its value is shared process-wide; it is only set by -debug and
        /// adds the DLL and "Can run on" notes below.
        /// </summary>
        public static bool DebugMode;

        /// <summary>
        /// Mode codes compared only inside Main; ModeDefault stays set when args[0] is not a known
        /// mode keyword, and it selects the general usage text.
        /// </summary>
        private const int ModeDefault = 0;
        private const int ModeFont = 1;
        private const int ModeText = 2;
        private const int ModeImage = 3;
        private const int ModeDescriptor = 4;
        private const int ModePackage = 5;
        private const int ModeUnpackPk = 6;
        private const int ModeZip = 7;

        /// <summary>
        /// File id passed to TPackageResourceCounter.GetFile to fetch the descriptor entry out of a
        /// package, in both the -desc -info and -unpk paths.
        /// </summary>
        private const long DescriptorFileId = 0x5FFFFE;

        /// <summary>
        /// Returns the process exit code: 1 for usage, missing input, a failed compile or a caught
        /// exception, and 0 otherwise.
        /// </summary>
        private static int Main(string[] args)
        {
            // Created before parsing because options such as -f, -s, -b and -a configure it, and
            // -n and -a add fonts to it as they are met.
            FontCompiler compiler = new FontCompiler();
            string output_file_name = "";
            string input_file_name = "";
            bool print_usage = false;
            // SingleFont is set by -f, -s, -w and -h and cleared by -n; UseFontName marks that a
            // font was described on the command line; UseFontSource marks that -n or -a already
            // added fonts. The font branch picks its action from these three flags.
            bool SingleFont = false;
            bool UseFontName = false;
            bool UseFontSource = false;
            bool CreateDefines = false;
            // Set by -info; in descriptor and package modes it switches to reporting an existing
            // file instead of compiling, and in unpack mode it lists files without extracting
            // them.
            bool list_files = false;
            int parameter_mode = ModeDefault;
            string font_options_file = "";
            string dir_prefix = "";
            // Set by -updcf and handed to TextCompiler.UpdateCF in text mode.
            bool save_updated_file = false;

            // Device names collected from every -march=<device> argument; each is checked after a
            // package build or -pk -info.
            List<string> req_march = new List<string>();

            // default culture to what's used in development to avoid rounding errors
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

            // With no arguments only the general usage is possible, because the mode stays
            // ModeDefault.
            if (args.Length < 1)
            {
                print_usage = true;
            }
            else
            {
                // Only args[0] decides the mode; a mode keyword given later is accepted by the
                // switch below but changes nothing.
                if (args[0] == "-font")
                    parameter_mode = ModeFont;
                else if (args[0] == "-text")
                    parameter_mode = ModeText;
                else if (args[0] == "-image")
                    parameter_mode = ModeImage;
                else if (args[0] == "-desc")
                    parameter_mode = ModeDescriptor;
                else if (args[0] == "-pk")
                    parameter_mode = ModePackage;
                else if (args[0] == "-unpk")
                    parameter_mode = ModeUnpackPk;
                else if (args[0] == "-zip")
                    parameter_mode = ModeZip;
                else
                    print_usage = true;
                // A mode keyword alone, such as "nvmresc -image", asks for that mode's help text.
                if (args.Length < 2)
                    print_usage = true;
            }

            // Single pass over all arguments, args[0] included; iArg always points at the next
            // unread argument.
            int iArg = 0;
            while (iArg < args.Length)
            {
                // Post-increment moves past the option itself, so for options with a value iArg
                // already indexes that value and the extra iArg++ in those cases consumes it.
                switch (args[iArg++])
                {
                    // Mode keywords are matched here only so they are not treated as file names or
                    // unknown options.
                    case "-text": break;
                    case "-desc": break;
                    case "-font": break;
                    case "-image": break;
                    case "-pk": break;
                    case "-unpk": break;
                    case "-zip": break;
                    // -help and ? only force the usage text; all other arguments are still parsed,
                    // so the help shown is the one for the mode in args[0].
                    case "-info": list_files = true; break;
                    case "-help": print_usage = true; break;
                    case "?": print_usage = true; break;

                    // A value missing at the end of the list becomes "" through GetStringOption;
                    // the check after the loop then reports usage.
                    case "-o":
                        output_file_name = GetStringOption(args, iArg++);
                        break;
                    case "-c":
                        input_file_name = GetStringOption(args, iArg++);
                        break;

                    // -f, -s, -w and -h each select the single-font path, which renders
                    // input_file_name as a TrueType font after parsing ends.
                    case "-f":
                        compiler.FontName = GetStringOption(args, iArg++);
                        SingleFont = true;
                        UseFontName = true;
                        break;
                    case "-s":
                        // GetNumOption yields 0 for a missing or unparsable value; the int casts
                        // below drop the fraction, so "-w 6.7" sets Width to 6.
                        compiler.FontSize = (float)GetNumOption(args, iArg++);
                        SingleFont = true;
                        UseFontName = true;
                        break;
                    case "-w":
                        compiler.Width = (int)GetNumOption(args, iArg++);
                        SingleFont = true;
                        UseFontName = true;
                        break;
                    case "-h":
                        compiler.Height = (int)GetNumOption(args, iArg++);
                        SingleFont = true;
                        UseFontName = true;
                        break;
                    case "-sx":
                        compiler.ShiftX = (int)GetNumOption(args, iArg++);
                        break;
                    case "-sy":
                        compiler.ShiftY = (int)GetNumOption(args, iArg++);
                        break;
                    // Each style option replaces FontStyle instead of combining with it, so with
                    // "-b -i" the style ends as Italic.
                    case "-b":
                        compiler.FontStyle = FontStyle.Bold;
                        break;
                    case "-i":
                        compiler.FontStyle = FontStyle.Italic;
                        break;
                    case "-u":
                        compiler.FontStyle = FontStyle.Underline;
                        break;
                    // UseDll is reported as "DLL was used" or "DLL was NOT used" after a
                    // single-font build when -debug is set.
                    case "-lowdetails":
                        compiler.UseDll = false;
                        break;
                    // Adds a font from input_file_name as it stands at this point in the scan, so
                    // -c must come before -n for that name to be used. It also cancels any earlier
                    // request for usage and clears SingleFont, so the later write path is the
                    // UseFontSource one.
                    case "-n":
                        compiler.AddFontFromTrueType(input_file_name);
                        print_usage = false;
                        SingleFont = false;
                        UseFontName = true;
                        UseFontSource = true;
                        compiler.ResetFontData();
                        break;
                    // -cf and -CustomFont both set the same field, so whichever comes last decides
                    // the character file name.
                    case "-cf":
                        font_options_file = GetStringOption(args, iArg++);
                        break;
                    case "-updcf":
                        save_updated_file = true;
                        break;
                    case "-CustomFont":
                        font_options_file = "font0.def";
                        break;
                    // Adds fonts from the named file straight away, so the output is written
                    // through the UseFontSource branch without reading input_file_name again.
                    case "-a":
                        compiler.AddFontFromFontFile(GetStringOption(args, iArg++));
                        UseFontName = true;
                        UseFontSource = true;
                        break;
                    case "-debug":
                        DebugMode = true;
                        break;
                    // 1 and 2 are the only values set here; any non-zero value makes the
                    // single-font path derive a .bmp file name next to the output file.
                    case "-bmpintegrate":
                        compiler.UseBmpToIntegrateFont = 1;
                        UseFontName = true;
                        break;
                    case "-bmp":
                        compiler.UseBmpToIntegrateFont = 2;
                        UseFontName = true;
                        break;
                    case "-d":
                        CreateDefines = true;
                        break;
                    // The prefix is handed to ImageCompiler.DirPrefix in image mode.
                    case "-p":
                        dir_prefix = GetStringOption(args, iArg++);
                        break;
                    default:
                        // args[iArg - 1] is the argument just read by the switch, because iArg was
                        // already advanced.
                        if (args[iArg - 1].StartsWith("-march="))
                        {
                            // Skips the 7 characters of "-march=", so "-march=dev1" adds "dev1".
                            req_march.Add(args[iArg - 1].Substring(7));
                        }
                        else if (!args[iArg - 1].StartsWith("-"))
                        {
                            // Zip takes its positional names as output then source folder, the
                            // reverse of the other modes, matching "-zip <output.zip>
                            // <source_folder>"; a third positional name asks for usage.
                            if (parameter_mode == ModeZip)
                            {
                                if (output_file_name == "")
                                    output_file_name = args[iArg - 1];
                                else if (input_file_name == "")
                                    input_file_name = args[iArg - 1];
                                else
                                    print_usage = true;
                            }
                            else
                            {
                                // Other modes fill the input name first, so "nvmresc -unpk app.pk"
                                // sets only input_file_name, which is all unpack needs.
                                if (input_file_name == "")
                                    input_file_name = args[iArg - 1];
                                else if (output_file_name == "")
                                    output_file_name = args[iArg - 1];
                                else
                                    print_usage = true;
                            }
                        }
                        else
                            print_usage = true;
                        // Any other argument starting with "-" falls through to usage.
                        break;
                }
            }

            // An input name is required in every mode, by -c or by position.
            if (input_file_name == "") print_usage = true;
            // An output name may be omitted only with -info or in unpack mode, since both just
            // read the input.
            if (!list_files && (parameter_mode != ModeUnpackPk) && output_file_name == "") print_usage = true;

            // Usage wins over everything else: nothing is compiled and 1 is returned, with help
            // text chosen by the mode from args[0].
            if (print_usage)
            {
                Console.WriteLine(AppVersion);
                // General help lists the mode keywords; the mode-specific texts follow.
                if (parameter_mode == ModeDefault)
                {
                    Console.WriteLine("usage: nvmresc (-font | -text | -image | -desc | -pk | -unpk | -zip)");
                    Console.WriteLine("");
                    Console.WriteLine("-font to compile font file.");
                    Console.WriteLine("-text to compile string table file.");
                    Console.WriteLine("-desc to compile descriptor file.");
                    Console.WriteLine("-image to compile images.");
                    Console.WriteLine("-pk to create a pk file.");
                    Console.WriteLine("-unpk to unpack a pk file.");
                    Console.WriteLine("-zip to zip a folder into a zip file.");
                    Console.WriteLine();
                    Console.WriteLine("To get specific help for one of the option use: nvmresc <mode_option>");
                    Console.WriteLine("E.g. to get help for image option: nvmresc -image");
                }
                else if (parameter_mode == ModeFont)
                {
                    Console.WriteLine("usage: -font -c resources.xml -o font.bin");
                    Console.WriteLine("");
                    Console.WriteLine("-c resources.xml is the file that define the fonts to be included.");
                    Console.WriteLine("-o font.bin      is the output binary file that will be generated.");
                    Console.WriteLine();
                    Console.WriteLine("The resources.xml file will look like this:");
                    Console.WriteLine("<resources>");
                    Console.WriteLine("  <font_list>");
                    Console.WriteLine("    <font id=\"0\" chars_file=\"Font0_we.def\" name=\"Terminal\" size=\"6\" width=\"6\" height=\"8\" />");
                    Console.WriteLine("    <font id=\"1\" chars_file=\"Font0_we.def\" name=\"Terminal\" size=\"12\" width=\"12\" height=\"16\" />");
                    Console.WriteLine("  </font_list>");
                    Console.WriteLine("</resources>");
                    Console.WriteLine("");
                }
                else if (parameter_mode == ModeText)
                {
                    Console.WriteLine("usage: -text -c resources.xml -o text.bin");
                    Console.WriteLine("");
                    Console.WriteLine("-c resources.xml is the file generated by the compiler, that must be processed.");
                    Console.WriteLine("-o text.bin      is the output binary file that will be generated.");
                    Console.WriteLine("-cf font0.def    is the font description file (e.g. font0.def).");
                    Console.WriteLine("-updcf           update the font description file on exit with new characters required.");
                    Console.WriteLine("-CustomFont      will use default custom font file (font0.def).");
                    Console.WriteLine();
                    Console.WriteLine("The resources.xml file will look like this:");
                    Console.WriteLine("<resources>");
                    Console.WriteLine("  <string_table>");
                    Console.WriteLine("    <string id=\"0\" font=\"0\">Main Menu</string>");
                    Console.WriteLine("    <string id=\"1\">Setpoint</string>");
                    Console.WriteLine("  </string_table>");
                    Console.WriteLine("</resources>");
                    Console.WriteLine("");
                }
                else if (parameter_mode == ModeImage)
                {
                    Console.WriteLine("usage: -image [-d] -c resources.xml -o graph.bin");
                    Console.WriteLine("");
                    Console.WriteLine("-c resources.xml is the file that define the images to be included.");
                    Console.WriteLine("-o graph.bin     is the output binary file that will be generated.");
                    Console.WriteLine("-d               generate also the defines file (AGF_resources.c).");
                    Console.WriteLine("-p <path>        Directory prefix for all image file (added to src attribute of each image).");
                    Console.WriteLine();
                    Console.WriteLine("The resources.xml file will look like this:");
                    Console.WriteLine("<resources>");
                    Console.WriteLine("  <image_list>");
                    Console.WriteLine("    <image id=\"0\" src=\"alarm24.bmp\" name=\"imgALARM\" />");
                    Console.WriteLine("    <image id=\"1\" src=\"service24.bmp\" />");
                    Console.WriteLine("  </image_list>");
                    Console.WriteLine("</resources>");
                    Console.WriteLine("");
                }
                else if (parameter_mode == ModeDescriptor)
                {
                    Console.WriteLine("usage: -desc -c resources.xml -o desc.bin");
                    Console.WriteLine("");
                    Console.WriteLine("-c resources.xml is the file that define the images to be included.");
                    Console.WriteLine("-o desc.bin     is the output binary file that will be generated.");
                    Console.WriteLine();
                    Console.WriteLine("The resources.xml file will look like this:");
                    Console.WriteLine("<resources>");
                    Console.WriteLine("  <descriptor_file>");
                    Console.WriteLine("    <app file_id=\"02\" file_name=\"app.o\" />");
                    Console.WriteLine("    <file tbl_id=\"1\" mpx=\"0\" file_id=\"01\" file_name=\"font.bin\" />");
                    Console.WriteLine("    <file tbl_id=\"3\" mpx=\"0\" file_id=\"06\" file_name=\"graph.bin\" />");
                    Console.WriteLine("    <file tbl_id=\"4\" mpx=\"1\" file_id=\"04\" file_name=\"text.bin\" />");
                    Console.WriteLine("    <file tbl_id=\"7\" mpx=\"0\" file_id=\"21\" file_name=\"MMI.o\" />");
                    Console.WriteLine("    <file tbl_id=\"6\" mpx=\"0\" file_id=\"06\" file_name=\"graph.bin\" />");
                    Console.WriteLine("    <file tbl_id=\"4\" mpx=\"2\" file_id=\"12\" file_name=\"text_EN.bin\" />");
                    Console.WriteLine("  </descriptor_file>");
                    Console.WriteLine("</resources>");
                    Console.WriteLine("");
                    Console.WriteLine("alternate usage: -desc -info desc.bin");
                    Console.WriteLine("");
                    Console.WriteLine("Print information on descriptor. Input file can be a descriptor or a package.");
                    Console.WriteLine();
                }
                else if (parameter_mode == ModePackage)
                {
                    Console.WriteLine("usage: -pk -c resources.xml -o app.pk");
                    Console.WriteLine("");
                    Console.WriteLine("-c resources.xml is the file that define the images to be included.");
                    Console.WriteLine("-o app.pk        is the output binary file that will be generated.");
                    Console.WriteLine();
                    Console.WriteLine("The description file is generated automatically using information in package section.");
                    Console.WriteLine("The resources.xml file will look like this:");
                    Console.WriteLine("<resources>");
                    Console.WriteLine("  <package>");
                    Console.WriteLine("    <app file_name=\"main.o\" />");
                    Console.WriteLine("    <ui  file_name=\"useri.o\" />");
                    Console.WriteLine("    <grp file_name=\"graph.bin\" />");
                    Console.WriteLine("    <file tbl_id=\"1\" mpx=\"0\" file_id=\"01\" file_name=\"font.bin\" />");
                    Console.WriteLine("    <file file_id=\"22\" file_name=\"task2.o\" />");
                    Console.WriteLine("    <text lang=\"1\" src=\"text_EN.rc\" font=\"font_WE.bin\" />");
                    Console.WriteLine("    <text lang=\"2\" src=\"text_IT.rc\" font=\"font_WE.bin\" />");
                    Console.WriteLine("    <text lang=\"3\" src=\"text_RU.rc\" font=\"font_RU.bin\" chars_file=\"font0.def\" />");
                    Console.WriteLine("  </package>");
                    Console.WriteLine("</resources>");
                    Console.WriteLine("");
                    Console.WriteLine("- mpx and lang attribute have the same meaning.");
                    Console.WriteLine("- file_id is specified as 2 hex digits.");
                    Console.WriteLine("- if file_id is not specified, the next free id from 0x31 is used.");
                    Console.WriteLine("- for special tags (e.g. <app>) a predefined file_id will be used.");
                    Console.WriteLine("- file_name, when specified, must refer to an existing file.");
                    Console.WriteLine("- the <text> tag will compile the string table file specified in src,");
                    Console.WriteLine("    using the font characters specified in chars_file.");
                    Console.WriteLine("    If chars_file is not specified, will use the font name with .def extension.");
                    Console.WriteLine("");
                    Console.WriteLine("alternative usage: -pk -info [-march=<device1>] [-march=<device2>] -c app.pk");
                    Console.WriteLine("");
                    Console.WriteLine("  Give resource information of the specified package.");
                    Console.WriteLine("     -c app.pk    is the PK file.");
                    Console.WriteLine("     -march       check if specified device can run the application.");
                    Console.WriteLine();
                }
                else if (parameter_mode == ModeUnpackPk)
                {
                    Console.WriteLine("usage: -unpk [-info] app.pk");
                    Console.WriteLine();
                    Console.WriteLine("  Unpack all files inside the pk package.");
                    Console.WriteLine("  Print also information about the descriptor file.");
                    Console.WriteLine("     app.pk       is the PK file.");
                    Console.WriteLine("     -info        don't extract files, just print informations.");
                    Console.WriteLine();
                }
                else if (parameter_mode == ModeZip)
                {
                    Console.WriteLine("usage: -zip <output.zip> <source_folder>");
                    Console.WriteLine();
                    Console.WriteLine("  Zip all files inside source_folder into output.zip.");
                    Console.WriteLine("  Sub-folders are added as well, with relative path from source_folder.");
                    Console.WriteLine("     <output.zip>    is the ZIP file.");
                    Console.WriteLine("     <source_folder> folder where files are in.");
                    Console.WriteLine();
                }
                // Every usage path ends here with exit code 1.
                Console.WriteLine("");
                return 1;
            }

            // Zip reads a folder, every other mode reads a file, so the existence check differs.
            if (parameter_mode == ModeZip)
            {
                if (!System.IO.Directory.Exists(input_file_name))
                {
                    Console.WriteLine(input_file_name + ":0: error: nvmresc input folder not found (" + input_file_name + ")");
                    return 1;
                }
            }
            else if (!System.IO.File.Exists(input_file_name))
            {
                // The message keeps the "file:0: error:" form used by all diagnostics here.
                Console.WriteLine(input_file_name + ":0: error: nvmresc input file not found (" + input_file_name + ")");
                return 1;
            }

            // Any exception from the compilers is caught below and turned into a diagnostic and
            // exit code 1.
            try
            {
                // Text mode hands the character file and update flag to TextCompiler; a negative
                // result from CompileStringTable maps to exit code 1.
                if (parameter_mode == ModeText)
                {
                    TextCompiler compiler_text = new TextCompiler();
                    compiler_text.CharFile = font_options_file;
                    compiler_text.UpdateCF = save_updated_file;
                    int retval = compiler_text.CompileStringTable(input_file_name, output_file_name);
                    return retval < 0 ? 1 : 0;
                }
                else if (parameter_mode == ModeFont)
                {
                    // Font branches are tried in order: options on the command line, fonts already
                    // added by -n or -a, then the XML resources file when no font options were
                    // given. If UseFontName is set without SingleFont or UseFontSource, as with
                    // -bmp alone, none of the three runs and 0 is returned.
                    if (SingleFont)
                    {
                        if (compiler.UseBmpToIntegrateFont != 0)
                        {
                            // Builds the bitmap name by replacing the extension text of the full
                            // output path, so C:\res\font.bin becomes C:\res\font.bmp.
                            System.IO.FileInfo fi = new System.IO.FileInfo(output_file_name);
                            compiler.BmpFontFile = fi.FullName.Replace(fi.Extension, ".bmp");
                        }
                        compiler.AddFontFromTrueType(input_file_name);
                        compiler.WriteOutputFontFile(output_file_name);
                        if (DebugMode)
                        {
                            if (compiler.UseDll)
                            {
                                Console.WriteLine("DLL was used.");
                            }
                            else
                            {
                                Console.WriteLine("DLL was NOT used.");
                            }
                        }
                    }
                    else if (UseFontSource)
                    {
                        // Fonts were already added while arguments were parsed, so only the write
                        // is left.
                        compiler.WriteOutputFontFile(output_file_name);
                    }
                    else if (!UseFontName)
                    {
                        // Font list and sizes come from the <font_list> of the resources file.
                        compiler.Compile(input_file_name, output_file_name);
                    }
                }
                else if (parameter_mode == ModeImage)
                {
                    // DefinesFile is only set with -d; the defines file goes into the output
                    // file's folder, so "out\graph.bin" gives "out\AGF_resources.c".
                    ImageCompiler compiler_image = new ImageCompiler();
                    if (CreateDefines)
                    {
                        compiler_image.DefinesFile = new System.IO.FileInfo(output_file_name).DirectoryName + "\\AGF_resources.c";
                    }
                    compiler_image.DirPrefix = dir_prefix;
                    compiler_image.Compile(input_file_name, output_file_name);
                }
                else if (parameter_mode == ModeDescriptor)
                {
                    // Stays 0 on the -info path, which only prints.
                    int retval = 0;
                    if (!list_files)
                    {
                        DescrCompiler compiler_descr = new DescrCompiler();
                        retval = (compiler_descr.Compile(input_file_name, output_file_name));
                    }
                    else
                    {
                        DescrCompiler compiler_descr = new DescrCompiler();
                        TPackageResourceCounter prc = new TPackageResourceCounter();
                        List<DescrCompiler.TDescriptorEntry> descr = null;
                        // CalculateResourceUsed succeeding means the input is read as a package,
                        // so the descriptor is taken from its file list; otherwise the input is
                        // decoded as a bare descriptor file.
                        if (prc.CalculateResourceUsed(input_file_name))
                        {
                            TPackageResourceCounter.TPKFile file_descr = prc.GetFile(DescriptorFileId);
                            if (file_descr != null)
                            {
                                descr = compiler_descr.DecodeDescriptor(file_descr.content);
                            }
                            List<TPackageResourceCounter.TMPXInfo> mpx_list = prc.GetMPXInfo();
                            // One line per MPX, with file ids as two hex digits, e.g. "MPX1:  01,
                            // 1F, " for ids 1 and 31.
                            foreach (TPackageResourceCounter.TMPXInfo mpx in mpx_list)
                            {
                                Console.Write(("MPX" + mpx.mpx + ": ").PadRight(7));
                                foreach (int iFileId in mpx.FilesInMpx)
                                {
                                    Console.Write(iFileId.ToString("X2") + ", ");
                                }
                                Console.WriteLine();
                            }

                        }
                        else
                        {
                            // Fallback for a plain descriptor file given to -desc -info.
                            descr = compiler_descr.DecodeDescriptor(input_file_name);
                        }

                        // descr stays null when a package has no entry with DescriptorFileId, and
                        // then no details are printed.
                        if (descr != null)
                        {
                            Console.WriteLine();
                            Console.WriteLine("Descriptor details:");
                            for (int iDesc = 0; iDesc < descr.Count; iDesc++)
                            {
                                // Index padded to three characters, so "0:" prints as "0: " and
                                // columns line up for up to 100 entries.
                                Console.Write((iDesc.ToString() + ":").PadRight(3));
                                Console.Write(" tbl_id=" + descr[iDesc].tbl_id.ToString().PadRight(2));
                                Console.Write(" assign=" + descr[iDesc].assign);
                                Console.Write(" mpx=" + descr[iDesc].mpx.ToString().PadRight(2));
                                Console.Write(" file_id=0x" + descr[iDesc].file_id.ToString("X2") + " file_id=" + descr[iDesc].file_id.ToString().PadRight(2));
                                Console.WriteLine();
                            }
                        }
                    }

                    return retval < 0 ? 1 : 0;
                }
                else if (parameter_mode == ModePackage)
                {
                    // retval collects the build result and then any failed -march check.
                    int retval = 0;
                    if (!list_files)
                    {
                        PackageCompiler compiler_package = new PackageCompiler();
                        retval = compiler_package.Compile(input_file_name, output_file_name);
                        // A failed build stops here, before any resource report.
                        if (retval < 0)
                        {
                            return 1;
                        }
                    }
                    else
                    {
                        // With -info the input is an existing package, so the report below reads
                        // it in place of a freshly built output.
                        output_file_name = input_file_name;
                    }
                    TPackageResourceCounter prc = new TPackageResourceCounter();
                    // Memory totals are printed only when the package can be read.
                    if (prc.CalculateResourceUsed(output_file_name))
                    {
                        Console.WriteLine(output_file_name + ":0: note: UI:   e2p=" + prc.MaxE2P_UI + ", ram=" + prc.MaxRAM_UI + ", rom=" + prc.MaxROM_UI);
                        Console.WriteLine(output_file_name + ":0: note: MAIN: e2p=" + prc.MaxE2P + ", ram=" + prc.MaxRAM + ", rom=" + prc.MaxROM + ", upload=" + prc.MaxUPLOAD + ", rom0=" + prc.MaxROM0);
                        // Logging happens only when a debug.log file already exists in the current
                        // directory; each run appends two lines stamped with local date and time.
                        if (System.IO.File.Exists("debug.log"))
                        {
                            DateTime now = DateTime.Now;
                            string sLog = now.ToString("yyyyMMdd HHmmss ") + output_file_name + ":0: note: ";
                            System.IO.File.AppendAllText("debug.log", sLog + "UI:   e2p=" + prc.MaxE2P_UI + ", ram=" + prc.MaxRAM_UI + ", rom=" + prc.MaxROM_UI + "\r\n");
                            System.IO.File.AppendAllText("debug.log", sLog + "MAIN: e2p=" + prc.MaxE2P + ", ram=" + prc.MaxRAM + ", rom=" + prc.MaxROM + ", upload=" + prc.MaxUPLOAD + ", rom0=" + prc.MaxROM0 + "\r\n");
                        }
                    }
                    // Called whether or not the resource count succeeded.
                    prc.UpdateSymFile(output_file_name);

                    // Every requested device is checked, so all devices that can't run the package
                    // are reported, not just the first.
                    foreach (var march in req_march)
                    {
                        // A negative limit means the package does not fit the device; the error
                        // sets retval so the exit code becomes 1 after all checks.
                        int iLimit = prc.CheckMemory(march);
                        if (iLimit < 0)
                        {
                            Console.WriteLine(output_file_name + ":0: error: Can't run on " + march);
                            retval = -1;
                        }
                        else if (DebugMode)
                        {
                            Console.WriteLine(output_file_name + ":0: note: Can run on " + march);
                        }
                    }
                    return retval < 0 ? 1 : 0;
                }
                else if (parameter_mode == ModeUnpackPk)
                {
                    // retval is never set to a failure value in this branch.
                    int retval = 0;
                    DescrCompiler compiler_descr = new DescrCompiler();
                    TPackageResourceCounter prc = new TPackageResourceCounter();
                    List<DescrCompiler.TDescriptorEntry> descr = null;
                    // All output depends on the file reading as a package; otherwise only "Invalid
                    // PK file." is printed.
                    if (prc.CalculateResourceUsed(input_file_name))
                    {
                        if (list_files)
                        {
                            Console.WriteLine("Files:");
                        }
                        else
                        {
                            Console.WriteLine("Extracting files:");
                        }
                        // With -info files are only listed; otherwise each one is also written to
                        // the current directory.
                        foreach (var file in prc.GetFiles())
                        {
                            Console.Write("File 0x" + file.id.ToString("X8") + ": ");
                            // Names indexed by the value from GetFileType; "VM " keeps three
                            // characters so it lines up with the others.
                            string[] sFileTypes = { "DES", "MSK", "FON", "TXT", "GRP", "LST", "ANI", "Generic", "Reserved", "VM ", "ZIP" };
                            int iFileType = prc.GetFileType(file.content);
                            // A type outside the table prints as its number instead of throwing.
                            if ((iFileType < 0) || (iFileType >= sFileTypes.Length))
                            {
                                Console.Write("type=" + iFileType);
                            }
                            else
                            {
                                Console.Write("type=" + sFileTypes[iFileType]);
                            }
                            if (!list_files)
                            {
                                // Named from the lowest byte of the id in lowercase hex, so id
                                // 0x00000031 is saved as "u_31.bin".
                                string sOut = "u_" + (file.id & 0xFF).ToString("x2") + ".bin";
                                System.IO.File.WriteAllBytes(sOut, file.content);
                                Console.Write(" saved as " + sOut);
                            }
                            Console.Write(", " + file.content.Length + " bytes");
                            // Index 9 is the "VM " entry in sFileTypes; only those files print RAM
                            // and E2P figures.
                            if (iFileType == 9) // VM file
                            {
                                Console.Write(", RAM:" + file.MaxRAM + ", E2P:" + file.MaxE2P);
                            }
                            Console.WriteLine();
                        }

                        Console.WriteLine();
                        Console.WriteLine("Descriptor decode file table (hex values):");
                        List<TPackageResourceCounter.TMPXInfo> mpx_list = prc.GetMPXInfo();
                        TPackageResourceCounter.TPKFile file_descr = prc.GetFile(DescriptorFileId);
                        if (file_descr != null)
                        {
                            descr = compiler_descr.DecodeDescriptor(file_descr.content);
                        }

                        // The header gets as many "[n]" columns as the longest FilesInMpx list.
                        int nColumns = 0;
                        foreach (TPackageResourceCounter.TMPXInfo mpx in mpx_list)
                        {
                            if (mpx.FilesInMpx.Length > nColumns)
                            {
                                nColumns = mpx.FilesInMpx.Length;
                            }
                        }
                        // Eight spaces match the PadRight(8) row labels below, so the "[n]"
                        // headers start where the file ids do.
                        Console.Write("        ");
                        for (int i = 0; i < nColumns; i++)
                        {
                            Console.Write("[" + i + "] ");
                        }
                        Console.WriteLine();
                        foreach (TPackageResourceCounter.TMPXInfo mpx in mpx_list)
                        {
                            Console.Write(("MPX" + mpx.mpx + ": ").PadRight(8));
                            foreach (int iFileId in mpx.FilesInMpx)
                            {
                                Console.Write(iFileId.ToString("X2") + ", ");
                            }
                            Console.WriteLine();
                        }

                    }
                    else
                    {
                        // With an invalid package descr stays null, so no descriptor details
                        // follow.
                        Console.WriteLine("Invalid PK file.");
                    }

                    // Same detail layout as the -desc -info listing.
                    if (descr != null)
                    {
                        Console.WriteLine();
                        Console.WriteLine("Descriptor details:");
                        for (int iDesc = 0; iDesc < descr.Count; iDesc++)
                        {
                            Console.Write((iDesc.ToString() + ":").PadRight(3));
                            Console.Write(" tbl_id=" + descr[iDesc].tbl_id.ToString().PadRight(2));
                            Console.Write(" assign=" + descr[iDesc].assign);
                            Console.Write(" mpx=" + descr[iDesc].mpx.ToString().PadRight(2));
                            Console.Write(" file_id=0x" + descr[iDesc].file_id.ToString("X2") + " file_id=" + descr[iDesc].file_id.ToString().PadRight(2));
                            Console.WriteLine();
                        }

                    }

                    return retval < 0 ? 1 : 0;
                }
                else if (parameter_mode == ModeZip)
                {
                    // The third argument is passed as null; a negative result is reported as an
                    // error with exit code 1.
                    ZipArchieve arch = new ZipArchieve();
                    if (arch.CreateZip(output_file_name, input_file_name, null) < 0)
                    {
                        Console.WriteLine(output_file_name + ":0: error: Error creating " + output_file_name + " from folder \"" + input_file_name + "\"");
                        return 1;
                    }
                }

                // Font, image and a successful zip end here with exit code 0.
                return 0;
            }
            catch (System.Xml.XmlException xe)
            {
                // XML errors carry the line number, so the message points into the resources file.
                Console.WriteLine(input_file_name + ":" + xe.LineNumber + ": error: " + xe.Message);
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(input_file_name + ":0: error: " + e.Message);
                return 1;
            }

        }

        /// <summary>
        /// Returns the argument at iIndex with one pair of surrounding double quotes removed, so
        /// "\"My Font\"" gives My Font; an index past the end returns "", which callers treat as a
        /// missing value.
        /// </summary>
        private static string GetStringOption(string[] args, int iIndex)
        {
            if (iIndex < args.Length)
            {
                string sBase = args[iIndex];
                // Quotes are stripped only when the value both starts and ends with one; a value
                // quoted on one side is returned unchanged.
                if (sBase.StartsWith("\"") && sBase.EndsWith("\""))
                {
                    sBase = sBase.Substring(1, sBase.Length - 2);
                }
                return sBase;
            }
            return "";
        }

        /// <summary>
        /// Parses the argument at iIndex as a double using the thread culture, which Main sets to
        /// en-US first, so "6.5" reads as 6.5 on any machine.
        /// </summary>
        private static double GetNumOption(string[] args, int iIndex)
        {
            try
            {
                return double.Parse(args[iIndex]);
            }
            catch
            {
                // A missing argument or an unparsable value both give 0, so "-s abc" sets FontSize
                // to 0 without any message.
                return 0;
            }
        }

    }
}
