/*
 * Flashes an engine control unit over KWP2000 through a smart-module device. The connect button
 * opens the device, loads the protocol and connects, and library events are forwarded to the UI
 * thread with BeginInvoke. The write button reads a binary image and builds, per ECU type, a list
 * of exchange storages, where each flash region contributes erase, download and optional verify
 * commands. The list runs one storage at a time under the WRSEQ task id, starting on the Connected
 * state or at once if already connected. Each successful completion advances currentWrSeqItemIndex
 * and starts the next storage, while any failure drops the whole list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CarAPILib;
using CarAPIUtilities;
using CarExchangeStorageLib;
using ECUConfiguratorLib;
using MSXML2;
using System.Diagnostics;

namespace ME1797
{
    public partial class ME1797 : Form
    {
        /// <summary>
        /// Static, so every form instance shares it; its DeviceOpened state decides whether the
        /// connect button connects or disconnects.
        /// </summary>
        private static CarAPIUtilities.CarAPIUtilities api = new CarAPIUtilities.CarAPIUtilities();
        /// <summary>
        /// Set in Connect and reset to null in Disconnect; the write button treats null as not
        /// connected.
        /// </summary>
        private static IConnectionControl connectionControl = null;
        private static CoSequenceExecutor sequenceExecutor = null;

        /// <summary>
        /// Combo box entry pairing display text with an ECUType; ToString returns Text so the list
        /// shows it, and handlers unbox Value back to ECUType.
        /// </summary>
        public class ComboBoxItem
        {
            public string Text { get; set; }
            public object Value { get; set; }

            // Constructor.
            public ComboBoxItem(string Text, object Value)
            {
                this.Text = Text;
                this.Value = Value;
            }

            public override string ToString()
            {
                return Text;
            }
        };

        /// <summary>
        /// Read through ComboBoxItem.Value rather than the combo index, so list order does not have
        /// to match these numbers.
        /// </summary>
        private enum ECUType
        {
            VAZ = 0,
            UAZ_M_E3,
            UAZ_ME_E3,
            UAZ_M_ME_E4
        }

        // Конструктор.
        public ME1797()
        {
            InitializeComponent();
            // The designer's plain string items are removed because every handler casts
            // SelectedItem to ComboBoxItem, which a string would fail.
            comboBoxECUType.Items.Clear();
            comboBoxECUType.Items.Add(new ComboBoxItem("ВАЗ ME17.9.7", ECUType.VAZ));
            comboBoxECUType.Items.Add(new ComboBoxItem("УАЗ Е3 M17.9.7", ECUType.UAZ_M_E3));
            comboBoxECUType.Items.Add(new ComboBoxItem("УАЗ Е3 ME17.9.7", ECUType.UAZ_ME_E3));
            comboBoxECUType.Items.Add(new ComboBoxItem("УАЗ Е4 M(E)17.9.7", ECUType.UAZ_M_ME_E4));
        }

        // Обработчик нажатия на кнопку "Подключиться". Подключает или отключает устройство.
        private void buttonConnection_Click(object sender, EventArgs e)
        {
            try
            {
                // Nothing happens until a type is chosen, not even a disconnect.
                if (null == comboBoxECUType.SelectedItem)
                {
                    MessageBox.Show("Необходимо выбрать тип ЭБУ");
                    return;
                }
                // The open state of the device, not connectionControl, decides the toggle.
                if (true == api.DeviceOpened())
                {
                    if (true == Disconnect())
                    {
                    }
                }
                else
                {
                    Connect((ECUType)((ComboBoxItem)comboBoxECUType.SelectedItem).Value);
                }

            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Parses the protocol description embedded as a resource, builds a CoProtocol from the
        /// document's first child node and registers it with the protocol manager; it returns false
        /// on a parse or load failure, and Connect then closes the device.
        /// </summary>
        private bool LoadProtocol()
        {
            MSXML2.IXMLDOMDocument ProtocolSettings = new MSXML2.DOMDocument();
            if (false == ProtocolSettings.loadXML(global::ME1797.Properties.Resources.ME1797_KWP2000Settings))
            {
                return false;
            }

            CoProtocol Protocol = new CoProtocol();
            if (false == Protocol.load((ECUConfiguratorLib.IXMLDOMNode)ProtocolSettings.firstChild, null, null))
            {
                return false;
            }

            api.protocolManager.LoadProtocol(Protocol);
            return true;
        }

        // Подключается к ЭБУ через устройство DiSco. Все типы ЭБУ используют один протокол.
        private void Connect(ECUType type)
        {
            if (false == api.OpenDevice(DeviceType.SMART_MODULE, "*", "*"))
            {
                MessageBox.Show("К компьютеру не подключено ни одно устройство DiSco");
                return;
            }
            if (false == LoadProtocol())
            {
                MessageBox.Show("Ошибка загрузки протокола");
                api.CloseDevice();
                return;
            }

            // Power goes on only after the device is open and the protocol loaded, because the
            // connection control is taken from that loaded protocol's sender.
            api.powerManagment.SetPowerLineState(PowerLine.UPLOAD, PowerLineState.LINE_ON);
            connectionControl = api.protocolManager.PrioritySender.ConnectionControl;
            // Subscribing before Connect is called keeps the first state changes from being
            // missed.
            AddConnectionControlEvents();
            connectionControl.Connect();
        }

        // Подписывается на события подключения и выполнения очередей команд.
        private void AddConnectionControlEvents()
        {
            // Each handler forwards to the UI thread through BeginInvoke before touching controls.
            connectionControl.OnConnectionStateChanged += HandleConnectionControlEvent;
            connectionControl.Exchange.OnSequenceStep += HandleSequenceStepEvent;
            connectionControl.Exchange.OnSequenceComplete += HandleSequenceCompleteEvent;
        }

        // Отписывается от событий подключения и выполнения очередей команд.
        private void RemoveConnectionControlEvents()
        {
            // Must mirror AddConnectionControlEvents, so that a later Connect does not stack a
            // second set of subscriptions.
            connectionControl.OnConnectionStateChanged -= HandleConnectionControlEvent;
            connectionControl.Exchange.OnSequenceStep -= HandleSequenceStepEvent;
            connectionControl.Exchange.OnSequenceComplete -= HandleSequenceCompleteEvent;
        }

        // Отключается от девайса.
        private bool Disconnect()
        {
            api.protocolManager.PrioritySender.ConnectionControl.Disconnect();
            // Polls every 10 ms on the calling thread, so the UI is blocked meanwhile and the
            // state updates queued by BeginInvoke only run after this returns; power off,
            // unsubscription and device close come after the loop.
            while (connectionControl.ConnectionState != ConnectionState.Disconnected)
            {
                System.Threading.Thread.Sleep(10);
            }

            api.powerManagment.SetPowerLineState(PowerLine.UPLOAD, PowerLineState.LINE_OFF);
            RemoveConnectionControlEvents();
            // Back to null so the write button sees no connection.
            connectionControl = null;
            api.CloseDevice();
            return true;
        }

        // Обработчик события от протокола о подключении.
        private void HandleConnectionControlEvent(ConnectionState connectionState, double progress)
        {
            // BeginInvoke queues the update without waiting, so the thread raising the event is
            // not held by the UI.
            this.BeginInvoke((MethodInvoker)delegate { SetConnectionState(connectionState, progress); });
        }
        // Устанавливает состояние подключения.
        private void SetConnectionState(ConnectionState connectionState, double progress)
        {
            // Connected locks the ECU-type choice and starts any pending write plan; Disconnected
            // unlocks it again.
            switch (connectionState)
            {
                case CarAPILib.ConnectionState.InitiatingConnection:
                    lblConnectionState.Text = "Подключение";
                    break;
                case CarAPILib.ConnectionState.Connected:
                    lblConnectionState.Text = "Подключено";
                    buttonConnection.Text = "Отключить";
                    comboBoxECUType.Enabled = false;

                    // Starts a plan built before connecting; it returns at once if none is pending
                    // or one is already running.
                    ExecuteCurrentSequence();

                    break;
                case CarAPILib.ConnectionState.Checking:
                    lblConnectionState.Text = "Проверка";
                    break;
                case CarAPILib.ConnectionState.CheckECU:
                    lblConnectionState.Text = "Проверка ЭБУ";
                    break;
                case CarAPILib.ConnectionState.Disconnecting:
                    lblConnectionState.Text = "Отключение";
                    break;
                case CarAPILib.ConnectionState.StopConnecting:
                    lblConnectionState.Text = "Остановка соед.";
                    break;
                case CarAPILib.ConnectionState.Disconnected:
                    lblConnectionState.Text = "Отключено";
                    buttonConnection.Text = "Подключить";
                    comboBoxECUType.Enabled = true;
                    break;
            }
            // The library's progress value is truncated to int for the bar.
            this.progressBarCurrentProgress.Value = (int)progress;
        }

        /// <summary>
        /// Starts the storage at currentWrSeqItemIndex under the WRSEQ id. The in-progress flag
        /// keeps the Connected state and the write button from starting the same item twice. The
        /// result arrives later through HandleSequenceCompleteEvent and SetExecutionResult.
        /// </summary>
        private void ExecuteCurrentSequence()
        {
            if ((null == wrSeq) || (true == currentWrSeqItemInProgress))
                return;

            IKWP2000Exchange ex = (IKWP2000Exchange)connectionControl.Exchange;
            // A refused start discards the whole plan; the message gives the 1-based position, for
            // example operation 2 of 4.
            if (false == ex.ProcessSequence((CarAPILib.IExchangeStorage)wrSeq[currentWrSeqItemIndex], WRSEQ, false, 0, 0))
            {
                MessageBox.Show("Ошибка выполнения операции " + (currentWrSeqItemIndex + 1) + " из " + wrSeq.Count);
                wrSeq = null;
                currentWrSeqItemInProgress = false;
                return;
            }
            // For example 2/4 while the second of four storages runs.
            labelPartProgress.Text = (currentWrSeqItemIndex + 1) + "/" + wrSeq.Count;

            currentWrSeqItemInProgress = true;
            return;
        }

        // Обработчик события выполнения шага очереди выполнения команд.
        private void HandleSequenceStepEvent(CarAPILib.IExchangeStorage seq, object taskID, UInt32 currentStepIndex, UInt32 sequenceSize)
        {
            // The (string) cast makes != compare text, so only events tagged WRSEQ reach the form.
            if (WRSEQ != (string)taskID)
            {
                return;
            }
            this.BeginInvoke((MethodInvoker)delegate { SetExecutionProgress(currentStepIndex, sequenceSize); });
        }

        // Обработчик события выполнения очереди выполнения команд.
        private void HandleSequenceCompleteEvent(CarAPILib.IExchangeStorage seq, object taskID, bool succeeded)
        {
            // Same WRSEQ filter as the step event, so only write sequences advance the plan.
            if (WRSEQ != (string)taskID)
            {
                return;
            }
            this.BeginInvoke((MethodInvoker)delegate { SetExecutionResult(succeeded); });
        }

        // Устанавливает прогресс выполнения текущей очереди выполнения команд.
        private void SetExecutionProgress(UInt32 currentStepIndex, UInt32 sequenceSize)
        {
            // Multiplying before the unsigned division keeps whole percents: step 137 of 411 gives
            // 13700 / 411 = 33, shown as 33% (137/411).
            int progress = (int)((currentStepIndex * 100) / sequenceSize);
            progressBarCurrentProgress.Value = progress;
            this.lblConnectionState.Text = progress + "% (" + currentStepIndex + "/" + sequenceSize + ")";
        }

        // Устанавливает результат выполнения текущей очереди выполнения команд.
        private void SetExecutionResult(bool succeeded)
        {
            // Any failure ends the whole plan; while a plan is set, the user may save the exchange
            // log to Log.xml, relative to the working directory.
            if (false == succeeded)
            {
                if (null != wrSeq)
                {
                    if (DialogResult.Yes == MessageBox.Show("Ошибка выполнения операции " + (currentWrSeqItemIndex + 1) + " из "
                                                            + wrSeq.Count + "\r\n\r\nСохранить лог операции?", "Ошибка", MessageBoxButtons.YesNo))
                    {
                        List<CarExchangeStorageLib.IExchangeStorage> stor = new List<CarExchangeStorageLib.IExchangeStorage>();
                        // Exports the storage held by connectionControl.Exchange, not the plan
                        // list.
                        stor.Add((CarExchangeStorageLib.IExchangeStorage)connectionControl.Exchange.exchangeStorage);
                        ExportStorageToFile(ref stor, "Log.xml");
                    }
                }
                else
                {
                    MessageBox.Show("Ошибка выполнения операции");
                }

                // The reset comes after the dialog so the message can still show the failing
                // position.
                wrSeq = null;
                currentWrSeqItemInProgress = false;
                labelPartProgress.Text = "";
                return;
            }

            if (null != wrSeq)
            {
                // The last item finishing ends the plan: with four storages, completion at index 3
                // gives 3 <= 3, and a one-storage plan ends on its first completion.
                if ((wrSeq.Count - 1) <= currentWrSeqItemIndex)
                {
                    wrSeq = null;
                    currentWrSeqItemInProgress = false;
                    labelPartProgress.Text = "";
                    MessageBox.Show("Операция успешно завершена");
                    return;
                }
                // Clearing the flag before the call lets ExecuteCurrentSequence start the next
                // storage.
                currentWrSeqItemIndex++;
                currentWrSeqItemInProgress = false;
                ExecuteCurrentSequence();
            }
            else
            {
                // With no plan set there is nothing to advance, so the state is only reset.
                wrSeq = null;
                currentWrSeqItemInProgress = false;
                labelPartProgress.Text = "";
                MessageBox.Show("Операция успешно завершена");
            }
            return;
        }

        // Загружает файл с циклом из таблицы-образа.
        List<CarExchangeStorageLib.IExchangeStorage> wrSeq;
        /// <summary>
        /// Index into wrSeq of the storage being run or next to run; set to 0 for each new plan.
        /// </summary>
        int currentWrSeqItemIndex;
        /// <summary>
        /// True between a successful ProcessSequence start and the matching WRSEQ completion.
        /// </summary>
        bool currentWrSeqItemInProgress = false;
        private void buttonWriteFlash_Click(object sender, EventArgs e)
        {
            if (null == comboBoxECUType.SelectedItem)
            {
                MessageBox.Show("Необходимо выбрать тип ЭБУ");
                return;
            }

            if (DialogResult.OK != openFileDialogFlash.ShowDialog())
            {
                return;
            }

            // The whole file is read into fwData; every region's file offset equals its address
            // minus 0xA0000000, so the image is laid out like flash from that address.
            BinaryReader reader = new BinaryReader(File.OpenRead(openFileDialogFlash.FileName), Encoding.Default);
            fwData = reader.ReadBytes((int)reader.BaseStream.Length);

            ECUType type = (ECUType)((ComboBoxItem)comboBoxECUType.SelectedItem).Value;
            // This local list shadows the wrSeq field, and the field is set only after creation
            // succeeds, so a failed build leaves the stored plan untouched.
            List<CarExchangeStorageLib.IExchangeStorage> wrSeq = new List<CarExchangeStorageLib.IExchangeStorage>();
            bool createTaskResult = false;
            switch (type)
            {
                case ECUType.VAZ:
                    createTaskResult = CreateSequence_VAZ(ref wrSeq, fwData);
                    break;
                case ECUType.UAZ_M_E3:
                    createTaskResult = CreateSequence_UAZ_M_E3(ref wrSeq, fwData);
                    break;
                case ECUType.UAZ_ME_E3:
                    createTaskResult = CreateSequence_UAZ_ME_E3(ref wrSeq, fwData);
                    break;
                case ECUType.UAZ_M_ME_E4:
                    createTaskResult = CreateSequence_UAZ_M_ME_E4(ref wrSeq, fwData);
                    break;
                default:
                    MessageBox.Show("Неизвестный тип ЭБУ");
                    return;
            }

            if (false == createTaskResult)
            {
                MessageBox.Show("Ошибка создания задачи");
                return;
            }

            // Index and flag are reset before the plan is published so that it starts at its first
            // storage.
            currentWrSeqItemIndex = 0;
            currentWrSeqItemInProgress = false;
            this.wrSeq = wrSeq;

            // К уже подключённому ЭБУ запись начинается сразу, иначе - по событию подключения.
            if ((null != connectionControl) && ((ConnectionState.Connected == connectionControl.ConnectionState) || (ConnectionState.Checking == connectionControl.ConnectionState)))
            {
                ExecuteCurrentSequence();
            }
        }

        // Записывает таск в файл.
        private void ExecuteTask(object task)
        {
            // Exports the plan to a fixed path, then passes it to ProcessSequence under WRSEQ and
            // shows a message if the start is refused.
            ExportStorageToFile(ref wrSeq, @"C:\2.xml");
            IKWP2000Exchange ex = (IKWP2000Exchange)connectionControl.Exchange;
            if (false == ex.ProcessSequence((CarAPILib.IExchangeStorage)wrSeq, WRSEQ, false, 0, 0))
            {
                MessageBox.Show("Ошибка выполнения");
            }
            return;
        }

        /// <summary>
        /// One storage with three regions in order: 0xA0000000–0xA0007FFF from file offset 0,
        /// 0xA0040000–0xA00FFFFF from 0x40000, and 0xA0020000–0xA003FFFF from 0x20000, each
        /// verified without a checksum. The image must hold at least 0x100000 bytes, where the
        /// second region ends (0x40000 + 0xC0000).
        /// </summary>
        bool CreateSequence_VAZ(ref List<CarExchangeStorageLib.IExchangeStorage> wrSeq, byte[] fwData)
        {
            // All regions go into wrSeq[0], so the whole write runs as one sequence.
            wrSeq.Add(new CoExchangeStorage());

            // 0xA0000000 - 0xA0007FFF
            // 0xA0040000 - 0xA00FFFFF
            // 0xA0020000 - 0xA003FFFF
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0000000, 0xA0007FFF, 0xA0007FFF, fwData, 0x00000000, 240, true, false, 15000, 15000))
            {
                return false;
            }
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, fwData, 0x00040000, 240, true, false, 15000, 15000))
            {
                return false;
            }
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0020000, 0xA003FFFF, 0xA003FFFF, fwData, 0x00020000, 240, true, false, 15000, 15000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds exactly the same plan as CreateSequence_VAZ, value for value.
        /// </summary>
        bool CreateSequence_UAZ_M_E3(ref List<CarExchangeStorageLib.IExchangeStorage> wrSeq, byte[] fwData)
        {
            wrSeq.Add(new CoExchangeStorage());

            // 0xA0000000 - 0xA0007FFF
            // 0xA0040000 - 0xA00FFFFF
            // 0xA0020000 - 0xA003FFFF
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0000000, 0xA0007FFF, 0xA0007FFF, fwData, 0x00000000, 240, true, false, 15000, 15000))
            {
                return false;
            }
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, fwData, 0x00040000, 240, true, false, 15000, 15000))
            {
                return false;
            }
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0020000, 0xA003FFFF, 0xA003FFFF, fwData, 0x00020000, 240, true, false, 15000, 15000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Four regions in one storage, each verified with an appended checksum. The first erases
        /// 0xA0008000–0xA0013FFF but downloads and checks only up to 0xA0012FFF, which is 0xB000 of
        /// the 0xC000 erased bytes.
        /// </summary>
        bool CreateSequence_UAZ_ME_E3(ref List<CarExchangeStorageLib.IExchangeStorage> wrSeq, byte[] fwData)
        {
            wrSeq.Add(new CoExchangeStorage());

            // 0xA0008000 - 0xA0013FFF
            // 0xA0040000 - 0xA00FFFFF
            // 0xA0000000 - 0xA0007FFF
            // 0xA0020000 - 0xA003FFFF
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0008000, 0xA0013FFF, 0xA0012FFF, fwData, 0x00008000, 240, true, true, 15000, 15000))
            {
                return false;
            }
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, fwData, 0x00040000, 240, true, true, 15000, 15000))
            {
                return false;
            }
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0000000, 0xA0007FFF, 0xA0007FFF, fwData, 0x00000000, 240, true, true, 15000, 15000))
            {
                return false;
            }
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0020000, 0xA003FFFF, 0xA003FFFF, fwData, 0x00020000, 240, true, true, 15000, 15000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each of the four regions gets its own storage, so they run as four sequences in turn,
        /// shown as 1/4 to 4/4, with a 3000 check timeout and no checksum.
        /// </summary>
        bool CreateSequence_UAZ_M_ME_E4(ref List<CarExchangeStorageLib.IExchangeStorage> wrSeq, byte[] fwData)
        { 
            // 0xA0008000 - 0xA0013FFF
            // 0xA0000000 - 0xA0007FFF
            // 0xA0040000 - 0xA00FFFFF
            // 0xA0020000 - 0xA003FFFF

            // MultiPart
            wrSeq.Add(new CoExchangeStorage());
            if (false == AddWriteFlashSequence(wrSeq[0], 0xA0008000, 0xA0013FFF, 0xA0013FFF, fwData, 0x00008000, 240, true, false, 15000, 3000))
            {
                return false;
            }

            wrSeq.Add(new CoExchangeStorage());
            if (false == AddWriteFlashSequence(wrSeq[1], 0xA0000000, 0xA0007FFF, 0xA0007FFF, fwData, 0x00000000, 240, true, false, 15000, 3000))
            {
                return false;
            }
            wrSeq.Add(new CoExchangeStorage());
            if (false == AddWriteFlashSequence(wrSeq[2], 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, fwData, 0x00040000, 240, true, false, 15000, 3000))
            {
                return false;
            }
            wrSeq.Add(new CoExchangeStorage());
            if (false == AddWriteFlashSequence(wrSeq[3], 0xA0020000, 0xA003FFFF, 0xA003FFFF, fwData, 0x00020000, 240, true, false, 15000, 3000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds one region's erase, download and, when checkData is set, verify commands to the
        /// storage in that order. It stops at the first failing step, and any commands already
        /// added stay in the storage.
        /// </summary>
        bool AddWriteFlashSequence(CarExchangeStorageLib.IExchangeStorage wrSeq, UInt32 startAddress, UInt32 eraseEndAddress, UInt32 downloadEndAddress, 
                                                byte[] data, UInt32 dataOffset, UInt32 stepSize, bool checkData, 
                                                bool appendChecksum, double flashClearTimeout, double checkTimeout)
        {            
            // The erase uses eraseEndAddress while download and check use downloadEndAddress, so a
            // region may erase more than it writes.
            if (false == AddFlashClearCommand(wrSeq, startAddress, eraseEndAddress, flashClearTimeout))
            {
                return false;
            }
            if (false == AddDownloadDataCommand(wrSeq, startAddress, downloadEndAddress, fwData, dataOffset, stepSize))
            {
                return false;
            }

            if (true == checkData)
            {
                if (false == AddCheckDataCommand(wrSeq, startAddress, downloadEndAddress, fwData, dataOffset, appendChecksum, checkTimeout))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds a scriptable routine start carrying 0x02 and the 24-bit start and end addresses,
        /// expecting 0x02 back, followed by a scriptable routine-results request with 0x02 that is
        /// retried on failure.
        /// </summary>
        bool AddFlashClearCommand(CarExchangeStorageLib.IExchangeStorage wrSeq, UInt32 startAddress, UInt32 endAddress, double flashClearTimeout)
        {
            if (false == CheckAddressRange(startAddress, endAddress))
            {
                return false;
            }

            // GetByte keeps only address bytes 2 to 0: for 0xA0040000 these are 0x04, 0x00 and
            // 0x00. The top byte 0xA0 is left out, and CheckAddressRange guarantees its value.
            if (false == AddCommand(wrSeq, 0x31, new byte[] { 0x02, GetByte(startAddress, 2), GetByte(startAddress, 1), GetByte(startAddress, 0), 
                                                                            GetByte(endAddress, 2), GetByte(endAddress, 1), GetByte(endAddress, 0) }, new byte[] { 0x02 }, true))
            {
                return false;
            }
            // The item just added is the last one, so scripts have to be attached right after
            // AddItem, before anything else is added.
            IScriptableExchangeData ed = (IScriptableExchangeData)(wrSeq.get_Items(wrSeq.count - 1));

            // Sets the response timeout for this step before it runs (15000 from every caller); a
            // success resets errorCount to 0.
            ed.SetScriptEventByName("OnBeforeStep", "ConnectionControl.Exchange.ResponseTimeout = " + flashClearTimeout + ";");
            ed.SetScriptEventByName("OnStepSucceeded", "errorCount = 0;");

            if (false == AddCommand(wrSeq, 0x33, new byte[] { 0x02 }, new byte[] { 0x02 }, true))
            {
                return false;
            }

            ed = (IScriptableExchangeData)(wrSeq.get_Items(wrSeq.count - 1));
            // On failure, while errorCount is below 3 the step is marked succeeded and repeated;
            // after that reset it runs at most 4 times before the sequence fails.
            ed.SetScriptEventByName("OnStepFailed", "if (3 > errorCount) { errorCount++; Sequence.CurrentStepSucceeded = true; Sequence.NextStepIndex = Sequence.CurrentStepIndex;}");

            return true;
        }

        /// <summary>
        /// Adds a download request naming the start address and length, then the image in chunks of
        /// stepSize bytes as transfer commands, then a transfer exit.
        /// </summary>
        bool AddDownloadDataCommand(CarExchangeStorageLib.IExchangeStorage wrSeq, UInt32 startAddress, UInt32 endAddress, byte[] data, UInt32 dataOffset, UInt32 stepSize)
        {
            // The range is inclusive: 0xA0007FFF - 0xA0000000 + 1 = 0x8000 bytes.
            UInt32 dataLength = endAddress - startAddress + 1;
            // Checks start and start + length, which is one past the end address.
            if (false == CheckAddressRange(startAddress, startAddress + dataLength))
            {
                return false;
            }

            // 0xFE строго
            if ((0==stepSize) || (0xFE<stepSize))
            {
                return false;
            }

            // Образ должен покрывать весь записываемый диапазон.
            if (data.Length < dataOffset + dataLength)
            {
                return false;
            }

            // Request data is three address bytes, 0x00, then three length bytes; for 0x8000 bytes
            // the length bytes are 0x00, 0x80 and 0x00.
            if (false == AddCommand(wrSeq, 0x34, new byte[] { GetByte(startAddress, 2), GetByte(startAddress, 1), GetByte(startAddress, 0),
                                                                            0x00, 
                                                                            GetByte(dataLength, 2), GetByte(dataLength, 1), GetByte(dataLength, 0) }, new byte[] { 0xFE }))
            {
                return false;
            }

            // With 0x8000 bytes and stepSize 240 this gives 136 full chunks and one 128-byte
            // chunk, 137 transfer commands in all.
            for (int factOffset = 0; factOffset < dataLength; factOffset += (int)stepSize)
            {
                // Only the last chunk is trimmed to what remains.
                UInt32 curStepSize = dataLength - (UInt32)factOffset;
                if (stepSize < curStepSize)
                {
                    curStepSize = stepSize; 
                }
                byte[] curData = new byte[curStepSize];
                // The source offset is dataOffset plus the chunk position; the length check above
                // keeps it inside the image.
                Array.Copy(data, factOffset + (long)dataOffset, curData, 0, curStepSize);

                if (false == AddCommand(wrSeq, 0x36, curData, new byte[0]))
                {
                    return false;
                }
            }
            
            // Transfer exit carries no data and expects an empty positive response.
            if (false == AddCommand(wrSeq, 0x37, new byte[0], new byte[0]))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds a check routine start, with 0x01, the start and end addresses and optionally a
        /// checksum, followed by a results request with retries.
        /// </summary>
        bool AddCheckDataCommand(CarExchangeStorageLib.IExchangeStorage wrSeq, UInt32 startAddress, UInt32 endAddress, byte[] data, UInt32 dataOffset, bool appendChecksum, double checkTimeout)
        {
            UInt32 dataLength = endAddress - startAddress + 1;
            if (false == CheckAddressRange(startAddress, startAddress + dataLength))
            {
                return false;
            }

            byte[] reqData = null;
            if (true == appendChecksum)
            {
                // A 16-bit sum of every byte in the range that wraps around: 300 bytes of 0xFF sum
                // to 76500, stored as 76500 - 65536 = 0x2AD4.
                UInt16 checksum = 0;
                for (UInt32 i = 0; i < dataLength; i++)
                {
                    checksum = (UInt16)(checksum + data[dataOffset + i]);
                }
                                
                // The checksum is appended high byte first, so 0x2AD4 gives 0x2A, 0xD4.
                reqData = new byte[] { 0x01, GetByte(startAddress, 2), GetByte(startAddress, 1), GetByte(startAddress, 0), 
                                                                       GetByte(endAddress, 2), GetByte(endAddress, 1), GetByte(endAddress, 0),
                                                                       GetByte(checksum, 1), GetByte(checksum, 0) }; 
            }
            else
            {
                reqData = new byte[] { 0x01, GetByte(startAddress, 2), GetByte(startAddress, 1), GetByte(startAddress, 0),
                                                                       GetByte(endAddress, 2), GetByte(endAddress, 1), GetByte(endAddress, 0)};
            }

            if (false == AddCommand(wrSeq, 0x31, reqData, new byte[] { 0x01 }, true))
            {
                return false;
            }

            IScriptableExchangeData ed = (IScriptableExchangeData)(wrSeq.get_Items(wrSeq.count - 1));
            ed.SetScriptEventByName("OnBeforeStep", "ConnectionControl.Exchange.ResponseTimeout = " + checkTimeout + ";");
            // If the start step fails, it is marked succeeded and execution jumps two steps ahead,
            // skipping the results request.
            ed.SetScriptEventByName("OnStepFailed", "Sequence.CurrentStepSucceeded = true; Sequence.NextStepIndex = Sequence.CurrentStepIndex + 2;");
            // The results request expects 0x78 and carries the same errorCount retry script as the
            // erase results step.
            if (false == AddCommand(wrSeq, 0x33, new byte[] { 0x01 }, new byte[] { 0x78 }, true))
            {
                return false;
            }
            ed = (IScriptableExchangeData)(wrSeq.get_Items(wrSeq.count - 1));
            ed.SetScriptEventByName("OnStepFailed", "if (3 > errorCount) { errorCount++; Sequence.CurrentStepSucceeded = true; Sequence.NextStepIndex = Sequence.CurrentStepIndex;}");
            // The expected response packet gets a data verification mask of 0x01 for the library's
            // comparison.
            CarAPILib.IGeneralExchangeData ged = (CarAPILib.IGeneralExchangeData)(ed.exchangeData);
            CarAPILib.IKWP2000Packet p = (CarAPILib.IKWP2000Packet)(ged.response);
            p.IsEqualOption_DataVerificationMask = new byte[] { 0x01 };
            
            return true;
        }
        
        /// <summary>
        /// Adds a reset request with 0x01 expecting 0x01, then a request with no data and no
        /// expected response.
        /// </summary>
        bool AddRestartECUCommand(CarExchangeStorageLib.IExchangeStorage wrSeq)
        {
            if (false == AddCommand(wrSeq, 0x11, new byte[] { 0x01 }, new byte[] { 0x01 }))
            {
                return false;
            }
            if (false == AddCommand(wrSeq, 0x82, new byte[0], null))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Plain commands are added as bare exchange data. Scriptable ones are wrapped so that
        /// callers can cast the last item to IScriptableExchangeData and attach scripts, and that
        /// cast needs the wrapper.
        /// </summary>
        bool AddCommand(CarExchangeStorageLib.IExchangeStorage seq, byte sID, byte[] reqData, byte[] respData, bool scriptableCommand = false)
        {
            if (false == scriptableCommand)
            {
                seq.AddItem(CreateExchangeData(sID, reqData, respData));
                return true;
            }

            // ScriptableExchangeData
            CoScriptableExchangeData scriptableCommandEx = new CoScriptableExchangeData();
            scriptableCommandEx.exchangeData = CreateExchangeData(sID, reqData, respData);
            seq.AddItem((IExchangeData)scriptableCommandEx);
            return true;
        }

        IExchangeData CreateExchangeData(byte sID, byte[] reqData, byte[] respData)
        {
            // Builds a physical KWP2000 request. A null reqData leaves Request unset and a null
            // respData leaves Response unset, while an empty array still gives a packet with no
            // data.
            CoExchangeData exchangeData = new CoExchangeData();
            CarExchangeStorageLib.CoKWP2000Packet reqPacket = new CarExchangeStorageLib.CoKWP2000Packet();
            reqPacket.KWP2000Type = CarExchangeStorageLib.KWP2000Packet_PacketType.Physical;
            reqPacket.SID = sID;
            if (null != reqData)
            {
                reqPacket.data = reqData;
                exchangeData.Request = (CarExchangeStorageLib.IPacket)reqPacket;
            }

            if (null != respData)
            {
                CarExchangeStorageLib.CoKWP2000Packet respPacket = reqPacket.CreateEmptyPositiveResponse();
                respPacket.data = respData;
                exchangeData.Response = (CarExchangeStorageLib.IPacket)respPacket;
            }

            return exchangeData;
        }

        /// <summary>
        /// Returns byte index counted from the least significant end, for example
        /// GetByte(0xA0040000, 2) = 0x04; an index above 3 throws.
        /// </summary>
        byte GetByte(UInt32 data, byte index)
        {
            if (3 < index)
            {
                throw new System.Exception("Invalid index");
            }
            return (byte)(data >> (index * 8));
        }

        /// <summary>
        /// Picked for UInt16 arguments such as the checksum; only indexes 0 and 1 are valid.
        /// </summary>
        byte GetByte(UInt16 data, byte index)
        {
            if (1 < index)
            {
                throw new System.Exception("Invalid index");
            }
            return (byte)(data >> (index * 8));
        }

        /// <summary>
        /// Both ends must lie in 0xA0000000–0xA0FFFFFF and the end must not be below the start,
        /// which is what makes leaving out the top address byte in requests lossless. A failure is
        /// only traced and returns false.
        /// </summary>
        bool CheckAddressRange(UInt32 startAddress, UInt32 endAddress)
        {
            if ((endAddress < startAddress) ||
                (0xA0000000 > startAddress) || (0xA0000000 > endAddress) ||
                (0xA0FFFFFF < startAddress) || (0xA0FFFFFF < endAddress))
            {
                Trace.WriteLine("Invalid address");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends each storage's XML export to one new DOM document and saves it under fileName.
        /// </summary>
        void ExportStorageToFile(ref List<CarExchangeStorageLib.IExchangeStorage> stor, string fileName)
        {
            MSXML2.IXMLDOMDocument doc = new MSXML2.DOMDocument();
            foreach (CarExchangeStorageLib.IExchangeStorage seq in stor)
            {
                CarExchangeStorageLib.IXMLDOMNode node = seq.ExportToXML();
                doc.appendChild((MSXML2.IXMLDOMNode)node);
            }
            doc.save(fileName);
        }
    }
}
