/*
 * Declares the callback signature for handing received bytes to a handler.
 */
using System.Net.Sockets;
using Microsoft.Win32;
using System.Windows.Forms;

namespace TelnetServer
{
    public delegate void ReceivedData(byte[] data);
}
