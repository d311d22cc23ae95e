// Stand-in for the host SDK's XML helper (PriraTor.Connectors.Sdk.Data), over System.Xml.
using System.IO;
using System.Xml;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Data
{
    public class SimpleXmlNode
    {
        private readonly XmlElement _element;

        internal SimpleXmlNode(XmlElement element)
        {
            _element = element;
        }

        public SimpleXmlNode AppendChildNode(string name)
        {
            return new SimpleXmlNode((XmlElement)_element.AppendChild(_element.OwnerDocument.CreateElement(name)));
        }

        public SimpleXmlNode AppendChildNodeWithText(string name, string text)
        {
            SimpleXmlNode node = AppendChildNode(name);
            node._element.InnerText = text ?? "";
            return node;
        }
    }

    public class SimpleXmlDocument
    {
        private readonly XmlDocument _document = new XmlDocument();
        private readonly ILogger _logger;

        public SimpleXmlDocument(ILogger logger)
        {
            _logger = logger;
        }

        public SimpleXmlNode CreateDefaultDocumentNode(string name)
        {
            _document.AppendChild(_document.CreateXmlDeclaration("1.0", "utf-8", null));
            return new SimpleXmlNode((XmlElement)_document.AppendChild(_document.CreateElement(name)));
        }

        public void Save(TextWriter writer, bool indent)
        {
            _logger.LogDebugMessage(LogLevel.Trace, "Saving XML document");
            using (XmlWriter xml_writer = XmlWriter.Create(writer, new XmlWriterSettings { Indent = indent }))
            {
                _document.Save(xml_writer);
            }
        }
    }
}
