/*
 * Builds an XML document one element at a time, starting from its declaration.
 */
using System.Xml;

namespace Integrate.SharedFunctions
{
    public class CustomXmlWriter
    {
        public XmlDocument Document { get; } = new XmlDocument();

        public CustomXmlWriter(string version, string encoding, string standalone)
        {
            Document.AppendChild(Document.CreateXmlDeclaration(version, encoding, standalone));
        }

        /// <summary>
        /// Appends an element to the parent (which may be the document itself); a null value leaves
        /// the element empty.
        /// </summary>
        public XmlNode CreateAndAppendElement(string name, string value, XmlNode parent)
        {
            var element = Document.CreateElement(name);
            if (value != null) element.InnerText = value;
            return parent.AppendChild(element);
        }

        public void AttachAttribute(string name, string value, XmlNode node)
        {
            var attribute = Document.CreateAttribute(name);
            attribute.Value = value;
            node.Attributes?.Append(attribute);
        }
    }
}
