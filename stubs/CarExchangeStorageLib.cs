// Заглушка библиотеки CarExchangeStorageLib (COM-библиотека производителя адаптера DiSco), которой здесь нет:
// пакеты KWP2000, пары запрос/ответ и очереди из них.
// Скрипты, которые хранят элементы очереди (SetScriptEventByName), выгружаются вместе с ними, но не исполняются:
// они повторяют или пропускают шаги, на которых ЭБУ стенда не ошибается, и задают таймауты, которые ему не нужны.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CarExchangeStorageLib
{
    public interface IXMLDOMNode
    {
    }

    public interface IPacket
    {
    }

    public enum KWP2000Packet_PacketType
    {
        Physical
    }

    // Один пакет стоит за IPacket и CarAPILib.IKWP2000Packet.
    public class CoKWP2000Packet : IPacket, CarAPILib.IKWP2000Packet
    {
        public KWP2000Packet_PacketType KWP2000Type { get; set; }
        public byte SID { get; set; }
        public byte[] data { get; set; } = new byte[0];
        public byte[] IsEqualOption_DataVerificationMask { get; set; } = new byte[0];

        // Пустой положительный ответ на этот запрос: SID + 0x40, без данных.
        public CoKWP2000Packet CreateEmptyPositiveResponse()
        {
            return new CoKWP2000Packet { KWP2000Type = KWP2000Type, SID = (byte)(SID + 0x40) };
        }

        // Сравнивает ожидаемый ответ с полученным: SID, длина данных и каждый байт данных под своим байтом маски.
        internal bool IsEqual(CoKWP2000Packet answer)
        {
            if ((SID != answer.SID) || (data.Length != answer.data.Length))
            {
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                byte mask = (i < IsEqualOption_DataVerificationMask.Length) ? IsEqualOption_DataVerificationMask[i] : (byte)0xFF;
                if ((data[i] & mask) != (answer.data[i] & mask))
                {
                    return false;
                }
            }
            return true;
        }

        // Пакет из строки шестнадцатеричных байтов "SID данные...".
        internal static CoKWP2000Packet Parse(string hex)
        {
            byte[] bytes = hex.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
            return new CoKWP2000Packet { SID = bytes[0], data = bytes.Skip(1).ToArray() };
        }

        public override string ToString()
        {
            return SID.ToString("X2") + string.Concat(data.Select(b => " " + b.ToString("X2")));
        }
    }

    public interface IExchangeData
    {
        IPacket Request { get; }
        IPacket Response { get; }
    }

    // Одна пара стоит за IExchangeData и CarAPILib.IGeneralExchangeData.
    public class CoExchangeData : IExchangeData, CarAPILib.IGeneralExchangeData
    {
        public IPacket Request { get; set; }
        public IPacket Response { get; set; }

        public object response
        {
            get { return Response; }
        }
    }

    public interface IScriptableExchangeData
    {
        IExchangeData exchangeData { get; set; }
        void SetScriptEventByName(string eventName, string script);
    }

    // Пара со скриптами; в очереди отдаёт запрос и ответ своего exchangeData.
    public class CoScriptableExchangeData : IScriptableExchangeData, IExchangeData
    {
        internal Dictionary<string, string> Scripts = new Dictionary<string, string>();

        public IExchangeData exchangeData { get; set; }

        public IPacket Request
        {
            get { return exchangeData.Request; }
        }

        public IPacket Response
        {
            get { return exchangeData.Response; }
        }

        public void SetScriptEventByName(string eventName, string script)
        {
            Scripts[eventName] = script;
        }
    }

    public interface IExchangeStorage
    {
        void AddItem(IExchangeData item);
        int count { get; }
        IExchangeData get_Items(int index);
        IXMLDOMNode ExportToXML();
    }

    // Одна очередь стоит за IExchangeStorage обеих библиотек.
    public class CoExchangeStorage : IExchangeStorage, CarAPILib.IExchangeStorage
    {
        private List<IExchangeData> items = new List<IExchangeData>();

        public void AddItem(IExchangeData item)
        {
            items.Add(item);
        }

        public int count
        {
            get { return items.Count; }
        }

        public IExchangeData get_Items(int index)
        {
            return items[index];
        }

        // Узел с элементом на каждую пару: запрос и ожидаемый ответ шестнадцатеричными байтами, скрипты.
        public IXMLDOMNode ExportToXML()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement storage = doc.CreateElement("ExchangeStorage");
            foreach (IExchangeData item in items)
            {
                XmlElement element = (XmlElement)storage.AppendChild(doc.CreateElement("ExchangeData"));
                element.SetAttribute("Request", item.Request.ToString());
                if (null != item.Response)
                {
                    element.SetAttribute("Response", item.Response.ToString());
                }
                CoScriptableExchangeData scriptable = item as CoScriptableExchangeData;
                if (null == scriptable)
                {
                    continue;
                }
                foreach (KeyValuePair<string, string> script in scriptable.Scripts)
                {
                    XmlElement scriptElement = (XmlElement)element.AppendChild(doc.CreateElement("Script"));
                    scriptElement.SetAttribute("Event", script.Key);
                    scriptElement.InnerText = script.Value;
                }
            }
            return MSXML2.DOMNode.Wrap(storage);
        }
    }
}
