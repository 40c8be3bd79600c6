/*
 * An XmlHandler whose GetBaseXmlHandler returns whatever handler was assigned to its public field.
 */
namespace GarneTra
{
    public class XmlHandlerSubThread : XmlHandler
    {
        public XmlHandler BaseXmlHandler;

        public override XmlHandler GetBaseXmlHandler()
        {
            return BaseXmlHandler;
        }
    }
}
