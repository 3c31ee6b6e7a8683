/*
 * Objects that write their state into and read it from an XmlElement.
 */
using System.Xml;

namespace SolviTra.Core.Infrastructure.Helpers
{
    public interface IXmlStoring
    {
        void Save(XmlElement xmlElement);
        void Load(XmlElement xmlElement);
    }
}
