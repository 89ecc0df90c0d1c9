// Заглушка библиотеки CarAPILib (COM-библиотека производителя адаптера DiSco), которой здесь нет.
// Вместо адаптеров и ЭБУ на стенде — простая модель: любой открытый адаптер доходит до одного ЭБУ (BenchECU),
// который отвечает, пока линия питания UPLOAD включена.
// Скрипты элементов очереди (см. CarExchangeStorageLib.cs) обмен не исполняет.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CarExchangeStorageLib;
using ECUConfiguratorLib;

namespace CarAPILib
{
    public enum DeviceType
    {
        SMART_MODULE,
        COM,
        ELM327,
        DSCO2CAN,
        SCANMASTERCAN
    }

    public enum DeviceFunctionality
    {
        CAN,
        OBDII,
        DiSco2CAN
    }

    public enum PowerLine
    {
        UPLOAD
    }

    public enum PowerLineState
    {
        LINE_OFF,
        LINE_ON
    }

    public enum ConnectionState
    {
        InitiatingConnection,
        Connected,
        Checking,
        CheckECU,
        Disconnecting,
        StopConnecting,
        Disconnected
    }

    public interface IExchangeStorage
    {
    }

    public interface IGeneralExchangeData
    {
        object response { get; }
    }

    public interface IKWP2000Packet
    {
        byte[] IsEqualOption_DataVerificationMask { get; set; }
    }

    public delegate void ConnectionStateEventHandler(ConnectionState connectionState, double progress);
    public delegate void SequenceStepEventHandler(IExchangeStorage seq, object taskID, UInt32 currentStepIndex, UInt32 sequenceSize);
    public delegate void SequenceCompleteEventHandler(IExchangeStorage seq, object taskID, bool succeeded);

    public interface IGeneralExchange
    {
        IExchangeStorage exchangeStorage { get; }
        event SequenceStepEventHandler OnSequenceStep;
        event SequenceCompleteEventHandler OnSequenceComplete;
    }

    public interface IKWP2000Exchange
    {
        // option, option1 и option2 программа передаёт как false, 0, 0.
        bool ProcessSequence(IExchangeStorage storage, object taskID, bool option, UInt32 option1, UInt32 option2);
    }

    public interface IConnectionControl
    {
        void Connect();
        void Disconnect();
        ConnectionState ConnectionState { get; }
        IGeneralExchange Exchange { get; }
        event ConnectionStateEventHandler OnConnectionStateChanged;
    }

    public interface IDiagnosticsDevice
    {
        bool AttachDevice(DeviceType deviceType, string serial, string guid);
        void DetachDevice();
        bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality);
        void OpenDeviceFunctionality(DeviceFunctionality functionality);
    }

    // Общее у всех адаптеров: подключается только к своему типу устройства и открывает только то, что предлагает.
    public abstract class CoDiagnosticsDevice : IDiagnosticsDevice
    {
        private readonly DeviceType deviceType;
        private readonly DeviceFunctionality functionality;
        private bool attached = false;
        private bool opened = false;

        protected CoDiagnosticsDevice(DeviceType deviceType, DeviceFunctionality functionality)
        {
            this.deviceType = deviceType;
            this.functionality = functionality;
        }

        public bool AttachDevice(DeviceType deviceType, string serial, string guid)
        {
            attached = (this.deviceType == deviceType);
            return attached;
        }

        public void DetachDevice()
        {
            attached = false;
            opened = false;
        }

        public bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality)
        {
            return attached && (this.functionality == functionality);
        }

        public void OpenDeviceFunctionality(DeviceFunctionality functionality)
        {
            if (false == IsDeviceFunctionalityAvailableForOpening(functionality))
            {
                throw new InvalidOperationException("Функция устройства недоступна");
            }
            opened = true;
        }

        // Передаёт запрос ЭБУ на стенде; null, если устройство не открыто или ЭБУ не ответил.
        internal CoKWP2000Packet Send(CoKWP2000Packet request)
        {
            return opened ? BenchECU.Answer(request) : null;
        }
    }

    public class CoDiagnosticsDevice_SMClass : CoDiagnosticsDevice
    {
        public CoDiagnosticsDevice_SMClass() : base(DeviceType.SMART_MODULE, DeviceFunctionality.CAN)
        {
        }
    }

    public class CoDiagnosticsDevice_COMClass : CoDiagnosticsDevice
    {
        public CoDiagnosticsDevice_COMClass() : base(DeviceType.COM, DeviceFunctionality.CAN)
        {
        }
    }

    public class CoDiagnosticsDevice_ELM327Class : CoDiagnosticsDevice
    {
        public CoDiagnosticsDevice_ELM327Class() : base(DeviceType.ELM327, DeviceFunctionality.OBDII)
        {
        }
    }

    public class CoDiagnosticsDevice_DiSco2CANClass : CoDiagnosticsDevice
    {
        public CoDiagnosticsDevice_DiSco2CANClass() : base(DeviceType.DSCO2CAN, DeviceFunctionality.DiSco2CAN)
        {
        }
    }

    public class CoDiagnosticsDevice_ScanMasterCANClass : CoDiagnosticsDevice
    {
        public CoDiagnosticsDevice_ScanMasterCANClass() : base(DeviceType.SCANMASTERCAN, DeviceFunctionality.CAN)
        {
        }
    }

    // Питание ЭБУ на стенде: линия UPLOAD устройства, к которому подключено управление питанием.
    public class CoPowerManagment
    {
        private IDiagnosticsDevice device = null;

        public void AttachDevice(IDiagnosticsDevice device)
        {
            this.device = device;
        }

        // Без устройства линия питание не держит.
        public void DetachDevice()
        {
            device = null;
            BenchECU.SetPower(false);
        }

        public void SetPowerLineState(PowerLine line, PowerLineState state)
        {
            if (null == device)
            {
                throw new InvalidOperationException("Устройство не подключено");
            }
            BenchECU.SetPower(PowerLineState.LINE_ON == state);
        }
    }

    public class CoPrioritySender
    {
        internal CoPrioritySender(IConnectionControl connectionControl)
        {
            ConnectionControl = connectionControl;
        }

        public IConnectionControl ConnectionControl { get; }
    }

    public class CoProtocolManager
    {
        private CoDiagnosticsDevice device = null;
        internal CoProtocol Protocol = null;

        public CoProtocolManager()
        {
            PrioritySender = new CoPrioritySender(new CoConnectionControl(this));
        }

        public CoPrioritySender PrioritySender { get; }

        public void AttachDevice(IDiagnosticsDevice device)
        {
            this.device = (CoDiagnosticsDevice)device;
        }

        public void DetachDevice()
        {
            device = null;
        }

        public void LoadProtocol(CoProtocol protocol)
        {
            Protocol = protocol;
        }

        // Передаёт запрос через подключённое устройство; null, если ответа нет.
        internal CoKWP2000Packet Send(CoKWP2000Packet request)
        {
            return device.Send(request);
        }
    }

    // Соединение с ЭБУ в своём потоке: открывается запросом протокола и, пока не идёт очередь,
    // проверяется его запросом проверки каждый период проверки.
    internal class CoConnectionControl : IConnectionControl
    {
        private readonly CoProtocolManager manager;
        private readonly CoKWP2000Exchange exchange;
        private readonly AutoResetEvent disconnectRequested = new AutoResetEvent(false);
        private volatile ConnectionState state = ConnectionState.Disconnected;

        public event ConnectionStateEventHandler OnConnectionStateChanged;

        internal CoConnectionControl(CoProtocolManager manager)
        {
            this.manager = manager;
            exchange = new CoKWP2000Exchange(this, manager);
        }

        public ConnectionState ConnectionState
        {
            get { return state; }
        }

        public IGeneralExchange Exchange
        {
            get { return exchange; }
        }

        public void Connect()
        {
            if (ConnectionState.Disconnected != state)
            {
                return;
            }
            disconnectRequested.Reset();
            SetState(ConnectionState.InitiatingConnection, 0);
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            if (ConnectionState.Disconnected != state)
            {
                disconnectRequested.Set();
            }
        }

        private void Run()
        {
            SetState(ConnectionState.CheckECU, 50);
            if (false == IsAnsweredPositively(manager.Protocol.ConnectRequest))
            {
                SetState(ConnectionState.StopConnecting, 0);
                SetState(ConnectionState.Disconnected, 0);
                return;
            }
            SetState(ConnectionState.Connected, 100);

            while (false == disconnectRequested.WaitOne(manager.Protocol.ConnectionCheckPeriod))
            {
                if (exchange.Running)
                {
                    continue;
                }
                SetState(ConnectionState.Checking, 100);
                if (false == IsAnsweredPositively(manager.Protocol.CheckRequest))
                {
                    SetState(ConnectionState.Disconnected, 0);
                    return;
                }
                SetState(ConnectionState.Connected, 100);
            }

            SetState(ConnectionState.Disconnecting, 0);
            exchange.Stop();
            SetState(ConnectionState.Disconnected, 0);
        }

        private bool IsAnsweredPositively(CoKWP2000Packet request)
        {
            CoKWP2000Packet answer = manager.Send(request);
            return (null != answer) && (request.CreateEmptyPositiveResponse().SID == answer.SID);
        }

        private void SetState(ConnectionState state, double progress)
        {
            this.state = state;
            OnConnectionStateChanged?.Invoke(state, progress);
        }
    }

    // Обмен очередями пар запрос/ответ с ЭБУ; exchangeStorage — журнал последней очереди: каждый посланный запрос
    // с пришедшим на него ответом.
    internal class CoKWP2000Exchange : IGeneralExchange, IKWP2000Exchange
    {
        private readonly CoConnectionControl connection;
        private readonly CoProtocolManager manager;
        private readonly object sync = new object();
        private CoExchangeStorage log = new CoExchangeStorage();
        private volatile Thread sequence = null;
        private volatile bool stopRequested = false;

        public event SequenceStepEventHandler OnSequenceStep;
        public event SequenceCompleteEventHandler OnSequenceComplete;

        internal CoKWP2000Exchange(CoConnectionControl connection, CoProtocolManager manager)
        {
            this.connection = connection;
            this.manager = manager;
        }

        public IExchangeStorage exchangeStorage
        {
            get { return log; }
        }

        internal bool Running
        {
            get { return null != sequence; }
        }

        // Запускает очередь в своём потоке; false, если нет соединения или очередь уже идёт.
        public bool ProcessSequence(IExchangeStorage storage, object taskID, bool option, UInt32 option1, UInt32 option2)
        {
            lock (sync)
            {
                ConnectionState state = connection.ConnectionState;
                if (((ConnectionState.Connected != state) && (ConnectionState.Checking != state)) || (null != sequence))
                {
                    return false;
                }
                log = new CoExchangeStorage();
                stopRequested = false;
                sequence = new Thread(() => Run(storage, taskID)) { IsBackground = true };
                sequence.Start();
            }
            return true;
        }

        // Шлёт запрос каждой пары и сравнивает ответ с ожидаемым; на первом расхождении или без ответа останавливается.
        private void Run(IExchangeStorage storage, object taskID)
        {
            CarExchangeStorageLib.IExchangeStorage items = (CarExchangeStorageLib.IExchangeStorage)storage;
            bool succeeded = true;
            for (int i = 0; succeeded && (i < items.count); i++)
            {
                if (stopRequested)
                {
                    sequence = null;
                    return;
                }
                IExchangeData item = items.get_Items(i);
                CoKWP2000Packet request = (CoKWP2000Packet)item.Request;
                CoKWP2000Packet answer = manager.Send(request);
                log.AddItem(new CoExchangeData { Request = request, Response = answer });
                succeeded = (null != answer) && ((CoKWP2000Packet)item.Response).IsEqual(answer);
                if (succeeded)
                {
                    OnSequenceStep?.Invoke(storage, taskID, (UInt32)(i + 1), (UInt32)items.count);
                }
            }
            sequence = null;
            OnSequenceComplete?.Invoke(storage, taskID, succeeded);
        }

        // Останавливает идущую очередь, не сообщая о её завершении, и ждёт её потока.
        internal void Stop()
        {
            Thread current;
            lock (sync)
            {
                current = sequence;
                stopRequested = true;
            }
            if (null != current)
            {
                current.Join();
            }
        }
    }

    // ЭБУ на стенде, единственный; отвечает, пока линия UPLOAD держит питание.
    // Флэш программ: 1,5 МБ с адреса 0xA0000000 (в запросах — младшие 24 бита адреса), 0xFF там, где стёрто;
    // хранится в файле ECU.bin рабочего каталога: читается при включении питания, пишется при выключении.
    internal static class BenchECU
    {
        private const int FlashSize = 0x180000;
        private const string FlashFile = "ECU.bin";
        private static readonly object sync = new object();
        // null, пока ЭБУ без питания.
        private static byte[] flash = null;
        // Куда пишет следующий 36 и где кончается объявленная запросом 34 длина.
        private static int downloadAddress = 0;
        private static int downloadEnd = 0;
        // Итог последней проверки суммы (31 01), который отдаёт 33 01.
        private static byte checkStatus = 0x00;

        internal static void SetPower(bool on)
        {
            lock (sync)
            {
                if (on == (null != flash))
                {
                    return;
                }
                if (false == on)
                {
                    File.WriteAllBytes(FlashFile, flash);
                    flash = null;
                    return;
                }
                flash = Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
                if (File.Exists(FlashFile))
                {
                    byte[] saved = File.ReadAllBytes(FlashFile);
                    Array.Copy(saved, flash, Math.Min(saved.Length, FlashSize));
                }
            }
        }

        // Ответ ЭБУ на запрос; null, если ЭБУ без питания.
        internal static CoKWP2000Packet Answer(CoKWP2000Packet request)
        {
            lock (sync)
            {
                if (null == flash)
                {
                    return null;
                }
                byte[] data = request.data;
                switch (request.SID)
                {
                    case 0x10:
                        return Positive(request, data);
                    case 0x3E:
                    case 0x37:
                        return Positive(request);
                    case 0x31:
                        return StartRoutine(request);
                    case 0x33:
                        return Positive(request, (0x01 == data[0]) ? checkStatus : data[0]);
                    case 0x34:
                        int address = Address(data, 0);
                        int length = Address(data, 4);
                        if (FlashSize < address + length)
                        {
                            return Negative(request, 0x31);
                        }
                        downloadAddress = address;
                        downloadEnd = address + length;
                        return Positive(request, 0xFE);
                    case 0x36:
                        if (downloadEnd < downloadAddress + data.Length)
                        {
                            return Negative(request, 0x31);
                        }
                        Array.Copy(data, 0, flash, downloadAddress, data.Length);
                        downloadAddress += data.Length;
                        return Positive(request);
                    default:
                        return Negative(request, 0x11);
                }
            }
        }

        // 31 02 начало(3) конец(3) стирает диапазон; 31 01 начало(3) конец(3) [сумма(2)] сверяет 16-битную сумму его байтов.
        private static CoKWP2000Packet StartRoutine(CoKWP2000Packet request)
        {
            byte[] data = request.data;
            int start = Address(data, 1);
            int end = Address(data, 4);
            if ((end < start) || (FlashSize <= end))
            {
                return Negative(request, 0x31);
            }
            switch (data[0])
            {
                case 0x02:
                    for (int i = start; i <= end; i++)
                    {
                        flash[i] = 0xFF;
                    }
                    break;
                case 0x01:
                    UInt16 sum = 0;
                    for (int i = start; i <= end; i++)
                    {
                        sum = (UInt16)(sum + flash[i]);
                    }
                    checkStatus = (byte)(((9 == data.Length) && (sum != ((data[7] << 8) | data[8]))) ? 0x01 : 0x00);
                    break;
                default:
                    return Negative(request, 0x12);
            }
            return Positive(request, data[0]);
        }

        // Три байта адреса или длины с позиции index.
        private static int Address(byte[] data, int index)
        {
            return (data[index] << 16) | (data[index + 1] << 8) | data[index + 2];
        }

        private static CoKWP2000Packet Positive(CoKWP2000Packet request, params byte[] data)
        {
            CoKWP2000Packet answer = request.CreateEmptyPositiveResponse();
            answer.data = data;
            return answer;
        }

        private static CoKWP2000Packet Negative(CoKWP2000Packet request, byte code)
        {
            return new CoKWP2000Packet { SID = 0x7F, data = new byte[] { request.SID, code } };
        }
    }

    // Исполнитель очередей: программа держит лишь поле этого типа.
    public class CoSequenceExecutor
    {
    }
}
