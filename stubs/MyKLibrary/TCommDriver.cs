/*
 * Stand-in for TCommDriver of the maker's MyKLibrary.dll (can't be had): the base class of a CAN
 * driver. A driver sends frames with CanWrite and reports the frames it receives and sends through
 * OnReceivedCANframe and OnSentCANframe; TCANopenMng talks through the driver given to SetDriver.
 */
using System;

namespace MyKLibrary
{
    public delegate void DllEventHandlerCOMframeReceived(byte[] data, byte Error);

    public class TCommDriver
    {
        public delegate void ReceivedCANframeEventHandler(uint CobID, bool Extended, byte Len, byte[] Data, byte Error);

        public event ReceivedCANframeEventHandler OnReceivedCANframe;
        public event ReceivedCANframeEventHandler OnSentCANframe;

        public virtual bool IsCommunicationOpen()
        {
            return false;
        }

        public virtual bool CanWrite(UInt32 CobID, bool Extended, int Len, byte[] Data)
        {
            return false;
        }

        public bool CanWrite(UInt32 CobID, byte[] Data, bool Extended)
        {
            return CanWrite(CobID, Extended, Data.Length, Data);
        }

        protected void Raise_OnReceivedCANframeEvent(UInt32 CobID, bool Extended, byte Len, byte[] Data, byte Error)
        {
            ReceivedCANframeEventHandler ev = OnReceivedCANframe;
            if (ev != null)
                ev(CobID, Extended, Len, Data, Error);
        }

        protected void Raise_OnSentCANframeEvent(UInt32 CobID, bool Extended, byte Len, byte[] Data)
        {
            ReceivedCANframeEventHandler ev = OnSentCANframe;
            if (ev != null)
                ev(CobID, Extended, Len, Data, 0);
        }
    }
}
