// Stand-in for npackage.exe, the packager that nvmfontc -pk runs (PackageCompiler); the real one is not in
// this repository. It takes the command line that nvmfontc builds:
//     npackage -pk <out.pk> -add <hi>.<lo>:<file> [-add ...]
// and writes the package in the layout that nvmfontc's readers expect (TPackageResourceCounter.DecodePK):
//     header (24 bytes): "PK", 2 reserved bytes, package length (4), number of files (4), 12 reserved bytes
//     directory at byte 24, entries of 20 bytes: id (4), data offset from byte 24 (4), stored length (4),
//         length (4), 4 reserved bytes; the first entry describes the directory itself (its length is the
//         directory size), the last has id -1
//     the files' data, as they are (uncompressed), in the order given
// Numbers are big-endian; an id is (hi << 8) | lo, both hexadecimal.
using System;
using System.Collections.Generic;
using System.IO;

namespace npackage
{
    internal class Program
    {
        private const int HeaderLen = 24;
        private const int EntryLen = 20;

        private static int Main(string[] args)
        {
            string output = null;
            List<int> ids = new List<int>();
            List<string> names = new List<string>();

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-pk" && i + 1 < args.Length)
                    output = args[++i];
                else if (args[i] == "-add" && i + 1 < args.Length)
                {
                    string arg = args[++i];     // <hi>.<lo>:<file>
                    int colon = arg.IndexOf(':'), dot = arg.IndexOf('.');
                    ids.Add((Convert.ToInt32(arg.Substring(0, dot), 16) << 8) | Convert.ToInt32(arg.Substring(dot + 1, colon - dot - 1), 16));
                    names.Add(arg.Substring(colon + 1));
                }
            }
            if (output == null)
            {
                Console.WriteLine("usage: npackage -pk <out.pk> -add <hi>.<lo>:<file> [-add ...]");
                return 1;
            }

            List<byte[]> data = new List<byte[]>();
            foreach (string name in names)
            {
                if (!File.Exists(name))
                {
                    Console.WriteLine("npackage: error: file not found: " + name);
                    return 1;
                }
                data.Add(File.ReadAllBytes(name));
            }

            int dirLen = (data.Count + 2) * EntryLen;
            int length = HeaderLen + dirLen;
            foreach (byte[] d in data)
                length += d.Length;

            using (BinaryWriter w = new BinaryWriter(File.Create(output)))
            {
                w.Write(new byte[] { (byte)'P', (byte)'K', 0, 0 });
                WriteInt(w, length);
                WriteInt(w, data.Count);
                w.Write(new byte[12]);

                WriteEntry(w, 0, 0, dirLen);
                int offset = dirLen;
                for (int i = 0; i < data.Count; i++)
                {
                    WriteEntry(w, ids[i], offset, data[i].Length);
                    offset += data[i].Length;
                }
                WriteEntry(w, -1, 0, 0);

                foreach (byte[] d in data)
                    w.Write(d);
            }

            for (int i = 0; i < data.Count; i++)
                Console.WriteLine("  0x" + ids[i].ToString("X8") + " " + names[i] + ", " + data[i].Length + " bytes");
            Console.WriteLine(output + ": " + data.Count + " files, " + length + " bytes");
            return 0;
        }

        private static void WriteEntry(BinaryWriter w, int id, int offset, int length)
        {
            WriteInt(w, id);
            WriteInt(w, offset);
            WriteInt(w, length);
            WriteInt(w, length);
            WriteInt(w, 0);
        }

        private static void WriteInt(BinaryWriter w, int v)
        {
            w.Write(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }
    }
}
