// Заглушка библиотеки CarAPILib (COM-библиотека производителя адаптера DiSco), которой здесь нет.
using System;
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

    // Общее у всех адаптеров.
    public abstract class CoDiagnosticsDevice : IDiagnosticsDevice
    {
        public bool AttachDevice(DeviceType deviceType, string serial, string guid)
        {
            throw new NotImplementedException();
        }

        public void DetachDevice()
        {
            throw new NotImplementedException();
        }

        public bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality)
        {
            throw new NotImplementedException();
        }

        public void OpenDeviceFunctionality(DeviceFunctionality functionality)
        {
            throw new NotImplementedException();
        }
    }

    public class CoDiagnosticsDevice_SMClass : CoDiagnosticsDevice
    {
    }

    public class CoDiagnosticsDevice_COMClass : CoDiagnosticsDevice
    {
    }

    public class CoDiagnosticsDevice_ELM327Class : CoDiagnosticsDevice
    {
    }

    public class CoDiagnosticsDevice_DiSco2CANClass : CoDiagnosticsDevice
    {
    }

    public class CoDiagnosticsDevice_ScanMasterCANClass : CoDiagnosticsDevice
    {
    }

    public class CoPowerManagment
    {
        public void AttachDevice(IDiagnosticsDevice device)
        {
            throw new NotImplementedException();
        }

        public void DetachDevice()
        {
            throw new NotImplementedException();
        }

        public void SetPowerLineState(PowerLine line, PowerLineState state)
        {
            throw new NotImplementedException();
        }
    }

    public class CoPrioritySender
    {
        public IConnectionControl ConnectionControl
        {
            get { throw new NotImplementedException(); }
        }
    }

    public class CoProtocolManager
    {
        public void AttachDevice(IDiagnosticsDevice device)
        {
            throw new NotImplementedException();
        }

        public void DetachDevice()
        {
            throw new NotImplementedException();
        }

        public CoPrioritySender PrioritySender
        {
            get { throw new NotImplementedException(); }
        }

        public void LoadProtocol(CoProtocol protocol)
        {
            throw new NotImplementedException();
        }
    }

    // Исполнитель очередей: программа держит лишь поле этого типа.
    public class CoSequenceExecutor
    {
    }
}
