// Заглушка библиотеки ECUConfiguratorLib (COM-библиотека производителя адаптера DiSco), которой здесь нет:
// настройки протокола KWP2000.
using System.Xml;
using CarExchangeStorageLib;

namespace ECUConfiguratorLib
{
    public interface IXMLDOMNode
    {
    }

    public class CoProtocol
    {
        // Период проверки связи, мс.
        internal int ConnectionCheckPeriod;
        // Запрос, открывающий соединение.
        internal CoKWP2000Packet ConnectRequest;
        // Запрос проверки связи.
        internal CoKWP2000Packet CheckRequest;

        // Читает настройки протокола из узла; false, если какой-то нет. Программа передаёт в parameter1 и parameter2 null.
        public bool load(IXMLDOMNode node, object parameter1, object parameter2)
        {
            XmlNode settings = ((MSXML2.DOMNode)node).Node;
            XmlNode period = settings.SelectSingleNode("ConnectionCheckPeriod");
            XmlNode connect = settings.SelectSingleNode("ConnectRequest");
            XmlNode check = settings.SelectSingleNode("CheckRequest");
            if ((null == period) || (null == connect) || (null == check))
            {
                return false;
            }
            ConnectionCheckPeriod = int.Parse(period.InnerText);
            ConnectRequest = CoKWP2000Packet.Parse(connect.InnerText);
            CheckRequest = CoKWP2000Packet.Parse(check.InnerText);
            return true;
        }
    }
}
