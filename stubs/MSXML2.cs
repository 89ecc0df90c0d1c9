// Заглушка библиотеки MSXML2 (Microsoft XML), которой здесь нет: документ и узлы поверх System.Xml.
using System.Xml;

namespace MSXML2
{
    /// <summary>
    /// This stub's node has no members, unlike MSXML's IXMLDOMNode, which exposes nodeName, xml and
    /// childNodes.
    /// </summary>
    public interface IXMLDOMNode
    {
    }

    public interface IXMLDOMDocument
    {
        bool loadXML(string xml);
        IXMLDOMNode firstChild { get; }
        IXMLDOMNode appendChild(IXMLDOMNode newChild);
        void save(string fileName);
    }

    public class DOMDocument : IXMLDOMDocument
    {
        private XmlDocument document = new XmlDocument();

        // Разбирает строку; false, если это не XML.
        public bool loadXML(string xml)
        {
            try
            {
                document.LoadXml(xml);
            }
            catch (XmlException)
            {
                return false;
            }
            return true;
        }

        public IXMLDOMNode firstChild
        {
            get { return DOMNode.Wrap(document.FirstChild); }
        }

        // Добавляет узел, созданный и другим документом.
        public IXMLDOMNode appendChild(IXMLDOMNode newChild)
        {
            return DOMNode.Wrap(document.AppendChild(document.ImportNode(((DOMNode)newChild).Node, true)));
        }

        public void save(string fileName)
        {
            document.Save(fileName);
        }
    }

    // Один узел стоит за IXMLDOMNode всех библиотек, между которыми программа его передаёт.
    internal class DOMNode : IXMLDOMNode, ECUConfiguratorLib.IXMLDOMNode, CarExchangeStorageLib.IXMLDOMNode
    {
        internal readonly XmlNode Node;

        private DOMNode(XmlNode node)
        {
            Node = node;
        }

        internal static DOMNode Wrap(XmlNode node)
        {
            return (null == node) ? null : new DOMNode(node);
        }
    }
}
