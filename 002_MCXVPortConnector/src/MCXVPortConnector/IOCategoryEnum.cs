/*
 * Defines four I/O categories numbered 1 to 4; zero, the default value, matches none.
 */
using System.Net.Sockets;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO.Ports;
using System.Collections.Concurrent;

namespace MCXVPortConnector
{
    public enum IOCategoryEnum
    {
        AI = 1,
        AO = 2,
        DI = 3,
        DO = 4,

    }
}
