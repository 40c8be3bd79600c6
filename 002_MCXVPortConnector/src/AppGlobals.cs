/*
 * Holds one shared static table mapping string names to integers.
 */
using System.Collections.Generic;


using System.IO.Ports;
using AllaNex;
using veldadex;

using System.Xml;



class AppGlobals
{

    internal static Dictionary<string, int> NameTable;

}
