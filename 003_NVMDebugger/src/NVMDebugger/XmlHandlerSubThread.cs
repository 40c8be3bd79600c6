/*
 * An XmlHandler whose GetBaseXmlHandler returns the public BaseXmlHandler field, which stays null
 * until something assigns it.
 */
namespace NVMDebugger
{
    public class XmlHandlerSubThread : XmlHandler
    {
        public XmlHandler BaseXmlHandler = null;

        public override XmlHandler GetBaseXmlHandler()
        {
            return BaseXmlHandler;
        }
    }
}
