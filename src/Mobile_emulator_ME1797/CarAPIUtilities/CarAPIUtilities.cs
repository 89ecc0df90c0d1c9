/*
 * Opens one diagnostics adapter of a chosen kind and wires it to a power manager and a protocol
 * manager. It keeps two device fields: diagDevice carries the exchange and securityDiagDevice
 * carries the power lines. OpenDevice picks a per-type opener, and each opener creates the device,
 * attaches it, checks that the needed functionality (CAN, OBDII or DiSco2CAN) can be opened and
 * then opens it. On any failure or exception the opener clears the fields and returns false.
 * SMART_MODULE, DSCO2CAN and SCANMASTERCAN reuse the new device as securityDiagDevice when that
 * field is empty, while COM and ELM327 need a separate SMART_MODULE device. CloseDevice undoes
 * this by detaching the managers first, then the devices.
 */
using System;
using System.Windows.Forms;

using CarAPILib;

namespace CarAPIUtilities
{
    public partial class CarAPIUtilities
    {
        /// <summary>
        /// Set by the per-type openers and cleared on failure or close; DeviceOpened reports on
        /// this field alone, so a set securityDiagDevice without it counts as closed.
        /// </summary>
        public CarAPILib.IDiagnosticsDevice diagDevice = null;
        /// <summary>
        /// Either the same object as diagDevice (SMART_MODULE, DSCO2CAN, SCANMASTERCAN openers) or
        /// a separate SMART_MODULE device (COM, ELM327 openers); each opener checks for null first
        /// and keeps an existing one.
        /// </summary>
        public CarAPILib.IDiagnosticsDevice securityDiagDevice = null;
       
        public bool DeviceOpened()
        {
            if (diagDevice == null)
                return false;
            else
                return true;
        }

        public bool OpenDevice(DeviceType deviceType, string serial, string guid)
        {
            bool opened = false;
            // A deviceType with no case leaves opened false, so the method returns false without
            // attaching either manager.
            switch (deviceType)
            {
                case DeviceType.SMART_MODULE:
                    opened = OpenDevice_DiSco(serial, guid);
                    break;
                case DeviceType.COM:
                    opened = OpenDevice_COM(serial, guid);
                    break;
                case DeviceType.ELM327:
                    opened = OpenDevice_ELM327(serial, guid);
                    break;
                case DeviceType.DSCO2CAN:
                    opened = OpenDevice_DiSco2CAN(serial, guid);
                    break;
                case DeviceType.SCANMASTERCAN:
                    opened = OpenDevice_ScanMasterCAN(serial, guid);
                    break;
            }
            if (!opened)
                return false;

            // Линии питания несёт DiSco, обмен идёт через открытое устройство.
            powerManagment.AttachDevice(securityDiagDevice);
            protocolManager.AttachDevice(diagDevice);
            return true;
        }

        public void CloseDevice()
        {
            // Managers are detached before the devices so they let go of devices that are about to
            // be detached and set to null.
            DetachManagers();
            DetachDiagDevices();
        }

        private void DetachManagers()
        {
            powerManagment.DetachDevice();
            protocolManager.DetachDevice();
        }

        private void DetachDiagDevices()
        {
            // The null checks let this run from any failure point, including when only
            // securityDiagDevice has been set.
            if (diagDevice != null)
            {
                diagDevice.DetachDevice();
                diagDevice = null;
            }
            if (securityDiagDevice != null)
            {
                securityDiagDevice.DetachDevice();
                securityDiagDevice = null;
            }   
        }

        private bool OpenDevice_DiSco(string serial, string guid)
        {
            try
            {
                diagDevice = new CoDiagnosticsDevice_SMClass();
                // Reusing the new device here means one SMART_MODULE serves both the exchange and
                // the power lines.
                if (securityDiagDevice == null)
                    securityDiagDevice = diagDevice;
                if (!diagDevice.AttachDevice(DeviceType.SMART_MODULE, serial, guid))
                {
                    // Attach failed, so the fields are nulled without calling DetachDevice; both
                    // fields are cleared, whatever securityDiagDevice held before.
                    diagDevice = null;
                    securityDiagDevice = null;
                    return false;
                }
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.CAN))
                {
                    this.DetachDiagDevices();
                    return false;
                }
                diagDevice.OpenDeviceFunctionality(DeviceFunctionality.CAN);
            }
            catch (Exception )
            {
                // Any exception from creating, attaching or opening lands here; the devices are
                // detached and cleared so DeviceOpened reports false.
                DetachDiagDevices();
                return false;
            }

            return true;
        }
        private bool OpenDevice_COM(string serial, string guid)
        {
            try
            {
                if (securityDiagDevice == null)
                {
                    securityDiagDevice = new CoDiagnosticsDevice_SMClass();
                    // The "*" serial and guid ask for any SMART_MODULE; in this path the COM
                    // device is never used as securityDiagDevice.
                    if (!securityDiagDevice.AttachDevice(DeviceType.SMART_MODULE, "*", "*"))
                    {
                        securityDiagDevice = null;
                        MessageBox.Show("К компьютеру не подключено ни одно устройство DiSco");
                        return false;
                    }
                }
                diagDevice = new CoDiagnosticsDevice_COMClass();
                // Only the serial is passed and the guid is replaced by an empty string; a failure
                // here also detaches the security device attached just above.
                if (!diagDevice.AttachDevice(DeviceType.COM, serial, ""))
                {
                    DetachDiagDevices();
                    return false;
                }
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.CAN))
                {
                    this.DetachDiagDevices();
                    return false;
                }
                diagDevice.OpenDeviceFunctionality(DeviceFunctionality.CAN);
            }
            catch (Exception )
            {
                DetachDiagDevices();
                return false;
            }

            return true;
        }

        private bool OpenDevice_ELM327(string serial, string guid)
        {
            try
            {
                if (securityDiagDevice == null)
                {
                    securityDiagDevice = new CoDiagnosticsDevice_SMClass();
                    if (!securityDiagDevice.AttachDevice(DeviceType.SMART_MODULE, "*", "*"))
                    {
                        securityDiagDevice = null;
                        MessageBox.Show("К компьютеру не подключено ни одно устройство DiSco");
                        return false;
                    }
                }
                diagDevice = new CoDiagnosticsDevice_ELM327Class();
                if (!diagDevice.AttachDevice(DeviceType.ELM327, serial, ""))
                {
                    DetachDiagDevices();
                    return false;
                }
                // ELM327 is the only opener that checks and opens OBDII instead of CAN.
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.OBDII))
                {
                    this.DetachDiagDevices();
                    return false;
                }
                diagDevice.OpenDeviceFunctionality(DeviceFunctionality.OBDII);
            }
            catch (Exception )
            {
                DetachDiagDevices();
                return false;
            }

            return true;
        }

        private bool OpenDevice_DiSco2CAN(string serial, string guid)
        {
            try
            {
                // Only the serial "dsco2" is accepted; any other returns false before a device is
                // created, leaving both fields as they were.
                if (serial != "dsco2")
                    return false;

                diagDevice = new CoDiagnosticsDevice_DiSco2CANClass();
                if (securityDiagDevice == null)
                    securityDiagDevice = diagDevice;
                if (!diagDevice.AttachDevice(DeviceType.DSCO2CAN, serial, guid))
                {
                    diagDevice = null;
                    securityDiagDevice = null;
                    return false;
                }
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.DiSco2CAN))
                {
                    this.DetachDiagDevices();
                    return false;
                }
                diagDevice.OpenDeviceFunctionality(DeviceFunctionality.DiSco2CAN);
            }
            catch (Exception )
            {
                DetachDiagDevices();
                return false;
            }

            return true;
        }

        private bool OpenDevice_ScanMasterCAN(string serial, string guid)
        {
            try
            {
                // Only the serial "smcan" is accepted; any other returns false before a device is
                // created, leaving both fields as they were.
                if (serial != "smcan")
                    return false;

                diagDevice = new CoDiagnosticsDevice_ScanMasterCANClass();
                if (securityDiagDevice == null)
                    securityDiagDevice = diagDevice;
                if (!diagDevice.AttachDevice(DeviceType.SCANMASTERCAN, serial, guid))
                {
                    diagDevice = null;
                    securityDiagDevice = null;
                    return false;
                }
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.CAN))
                {
                    this.DetachDiagDevices();
                    return false;
                }
                diagDevice.OpenDeviceFunctionality(DeviceFunctionality.CAN);
            }
            catch (Exception )
            {
                DetachDiagDevices();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Both managers are created with the instance, so OpenDevice and DetachManagers call them
        /// without null checks.
        /// </summary>
        public CoPowerManagment powerManagment = new CoPowerManagment();
        public CoProtocolManager protocolManager = new CoProtocolManager();

       
    }
}
