using System.Collections.Generic;


using System.IO.Ports;
using MyKLibrary_Collection;
using AllaNex;
using veldadex;

using System.Xml;



class AppGlobals
{

    internal static Dictionary<string, int> NameTable;

}
