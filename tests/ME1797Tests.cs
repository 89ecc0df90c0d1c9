/*
 * UI tests drive the ME1797 form through its named controls, simulated clicks and Windows Forms
 * timers that answer dialogs, against the stub adapter library, whose bench ECU keeps its flash in
 * ECU.bin. Each test opens a form, selects an ECU type by index, clicks buttons, and pumps
 * messages with WaitFor until a label or button text changes. Modal dialogs are answered by
 * AnswerWhenOpened timers, which keep firing because a modal loop still dispatches timer messages.
 * Writes are checked through ECU.bin, which the bench ECU saves only when its power goes off. The
 * form's private static api field is read by reflection so that tests can hook exchange and
 * connection events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CarAPILib;
using Xunit;

// Окна программы открываются по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ME1797.Tests
{
    public class ME1797Tests
    {
        // Программа открывает окно со списком четырёх типов ЭБУ.
        [Fact]
        public void StartOpensWindowWithFourECUTypes()
        {
            string title = null;
            List<string> types = new List<string>();
            // Polling is needed because EntryPoint.Invoke blocks in the program's message loop;
            // the tick runs on that loop, reads the form once it exists, then closes it so that
            // Invoke returns.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form form = Application.OpenForms["ME1797"];
                if (null == form)
                {
                    return;
                }
                timer.Stop();
                title = form.Text;
                foreach (object item in ((ComboBox)form.Controls["comboBoxECUType"]).Items)
                {
                    types.Add(item.ToString());
                }
                form.Close();
            };
            timer.Start();

            typeof(global::ME1797.ME1797).Assembly.EntryPoint.Invoke(null, null);

            Assert.Equal("ME1797 - ВАЗ", title);
            Assert.Equal(new[] { "ВАЗ ME17.9.7", "УАЗ Е3 M17.9.7", "УАЗ Е3 ME17.9.7", "УАЗ Е4 M(E)17.9.7" }, types);
        }

        // "Подключиться" с выбранным типом ЭБУ подключается к ЭБУ, повторное нажатие отключается.
        [Fact]
        public void ConnectionButtonConnectsAndDisconnects()
        {
            using (global::ME1797.ME1797 form = OpenForm())
            {
                ComboBox types = (ComboBox)form.Controls["comboBoxECUType"];
                Button connection = (Button)form.Controls["buttonConnection"];
                Label state = (Label)form.Controls["lblConnectionState"];
                // Index 0 is "ВАЗ ME17.9.7", the first entry of the list checked in the previous
                // test.
                types.SelectedIndex = 0;

                connection.PerformClick();
                // The connection runs on its own thread, so the label changes later; WaitFor keeps
                // dispatching messages meanwhile, for at most 60 s.
                WaitFor(() => "Подключено" == state.Text);
                Assert.Equal("Отключить", connection.Text);
                Assert.False(types.Enabled);

                connection.PerformClick();
                WaitFor(() => "Отключено" == state.Text);
                Assert.Equal("Подключить", connection.Text);
                Assert.True(types.Enabled);
                Assert.False(Api().DeviceOpened());
            }
        }

        // Без выбранного типа ЭБУ кнопка просит его выбрать и не подключается.
        [Fact]
        public void ConnectionButtonWithoutECUTypeAsksForIt()
        {
            using (global::ME1797.ME1797 form = OpenForm())
            {
                string caption = null;
                // The timer fires while PerformClick is inside the modal message box, takes its
                // caption and presses OK; leaving the using block disposes the timer.
                using (AnswerWhenOpened(dialog => { caption = dialog.Text; Click(dialog, "OK"); }))
                {
                    ((Button)form.Controls["buttonConnection"]).PerformClick();
                }
                Assert.Equal("", caption);
                Assert.False(Api().DeviceOpened());
                Assert.Equal("Отключено", form.Controls["lblConnectionState"].Text);
            }
        }

        // Образ, записанный в УАЗ Е3 ME (с контрольной суммой), после отключения лежит во флэш ЭБУ в записанных диапазонах;
        // образ короче этих диапазонов окно не пишет, а сообщает об ошибке.
        [Fact]
        public void WriteFlashWritesImageIntoECU()
        {
            byte[] image = RandomImage();
            // Type index 2 is "УАЗ Е3 ME17.9.7"; here the form is not connected before "Запись" is
            // pressed.
            Assert.Equal("", WriteFlash(2, image, false, "OK"));

            byte[] flash = File.ReadAllBytes("ECU.bin");
            // Only these ranges are compared, so flash bytes outside them may differ from the
            // image.
            int[][] ranges = { new[] { 0x8000, 0x12FFF }, new[] { 0x40000, 0xFFFFF }, new[] { 0x0, 0x7FFF }, new[] { 0x20000, 0x3FFFF } };
            foreach (int[] range in ranges)
            {
                int length = range[1] - range[0] + 1;
                Assert.Equal(image.Skip(range[0]).Take(length), flash.Skip(range[0]).Take(length));
            }

            // A 0x10000-byte image ends before the range 0x40000..0xFFFFF, and ECU.bin must stay
            // byte for byte as after the first write, even though power is switched off and the
            // file is saved again.
            Assert.Equal("", WriteFlash(2, image.Take(0x10000).ToArray(), true, "OK"));
            Assert.Equal(flash, File.ReadAllBytes("ECU.bin"));
        }

        // УАЗ Е4 пишется по частям: "Запись" при подключённом ЭБУ начинает первую, а каждая следующая начинается
        // по завершении предыдущей, даже пока проверка связи не отвечает.
        [Fact]
        public void WriteFlashWhileConnectedWritesAllPartsOfE4()
        {
            IConnectionControl control = Api().protocolManager.PrioritySender.ConnectionControl;
            System.Threading.ManualResetEvent written = new System.Threading.ManualResetEvent(false);
            int parts = 0;
            // Counts finished sequences from any thread; after the fourth part the held check is
            // released.
            SequenceCompleteEventHandler complete = (seq, taskID, succeeded) =>
            {
                if (4 == ++parts)
                {
                    written.Set();
                }
            };
            // This handler runs on the connection thread inside SetState, before the check request
            // is sent, so the check stays pending. The state stays Checking, and ProcessSequence
            // also accepts Checking, which is how the next part can start during the hold.
            ConnectionStateEventHandler holdCheck = (state, progress) =>
            {
                if (ConnectionState.Checking == state)
                {
                    written.WaitOne();
                }
            };
            byte[] image = RandomImage();
            control.Exchange.OnSequenceComplete += complete;
            control.OnConnectionStateChanged += holdCheck;
            try
            {
                Assert.Equal("", WriteFlash(3, image, true, "OK"));
            }
            finally
            {
                // Setting the event here as well releases a connection thread still held if
                // WriteFlash failed, so it can see the disconnect request.
                written.Set();
                control.OnConnectionStateChanged -= holdCheck;
                control.Exchange.OnSequenceComplete -= complete;
            }
            byte[] flash = File.ReadAllBytes("ECU.bin");
            // Bytes 0x14000..0x1FFFF are not compared.
            Assert.Equal(image.Take(0x14000), flash.Take(0x14000));
            Assert.Equal(image.Skip(0x20000), flash.Skip(0x20000).Take(0xE0000));
        }

        // ЭБУ теряет питание посреди записи: окно предлагает сохранить лог, и Log.xml хранит шаги до сбоя.
        [Fact]
        public void FailedWriteSavesLog()
        {
            // Deleting first ensures that the file loaded below was written by this test.
            File.Delete("Log.xml");
            IGeneralExchange exchange = Api().protocolManager.PrioritySender.ConnectionControl.Exchange;
            // The step event fires only after a matched answer, so step 10 means ten pairs
            // succeeded. Power off makes BenchECU.Answer return null for the eleventh request,
            // which ends the sequence as failed.
            SequenceStepEventHandler powerOff = (seq, taskID, step, count) =>
            {
                if (10 == step)
                {
                    Api().powerManagment.SetPowerLineState(PowerLine.UPLOAD, PowerLineState.LINE_OFF);
                }
            };
            exchange.OnSequenceStep += powerOff;
            try
            {
                // "Yes" answers the offer to save the log.
                Assert.Equal("Ошибка", WriteFlash(0, RandomImage(), false, "Yes"));
            }
            finally
            {
                exchange.OnSequenceStep -= powerOff;
            }

            XmlDocument log = new XmlDocument();
            log.Load("Log.xml");
            XmlNodeList steps = log.SelectNodes("/ExchangeStorage/ExchangeData");
            // Ten answered pairs plus the eleventh, logged with a null response, which ExportToXML
            // leaves without a Response attribute.
            Assert.Equal(11, steps.Count);
            Assert.Equal("31 02 00 00 00 00 7F FF", steps[0].Attributes["Request"].Value);
            // 0x31 + 0x40 = 0x71, followed by the routine byte 02 that the bench ECU echoes.
            Assert.Equal("71 02", steps[0].Attributes["Response"].Value);
            // A positive answer to 36 carries no data, so only 0x76 remains.
            Assert.Equal("76", steps[9].Attributes["Response"].Value);
            Assert.Null(steps[10].Attributes["Response"]);
        }

        private static byte[] RandomImage()
        {
            // 0x100000 bytes cover addresses up to 0xFFFFF, within the bench ECU's 0x180000-byte
            // flash.
            byte[] image = new byte[0x100000];
            new Random().NextBytes(image);
            return image;
        }

        // Пишет образ image в ЭБУ типа ecuType: "Запись" с этим образом, "Подключиться" (при connectFirst - до "Записи"),
        // кнопка buttonText в первом сообщении после выбора файла, "Отключить". Отдаёт заголовок сообщения.
        private static string WriteFlash(int ecuType, byte[] image, bool connectFirst, string buttonText)
        {
            // The file goes to the working directory; the file dialog receives its full path.
            File.WriteAllBytes("image.bin", image);
            string caption = null;
            // The message timer is created only inside the file-dialog handler, so it cannot
            // mistake the file dialog for the message that follows it.
            Timer answer = null;
            using (global::ME1797.ME1797 form = OpenForm())
            {
                Button connection = (Button)form.Controls["buttonConnection"];
                ((ComboBox)form.Controls["comboBoxECUType"]).SelectedIndex = ecuType;
                if (true == connectFirst)
                {
                    connection.PerformClick();
                    WaitFor(() => "Отключить" == connection.Text);
                }
                using (AnswerWhenOpened(dialog =>
                {
                    // Fills the second combo box found depth-first in the dialog with the path,
                    // then presses Open.
                    AllControls(dialog).OfType<ComboBox>().ElementAt(1).Text = Path.GetFullPath("image.bin");
                    Click(dialog, "Open");
                    answer = AnswerWhenOpened(message => { caption = message.Text; Click(message, buttonText); });
                }))
                {
                    ((Button)form.Controls["buttonWriteFlash"]).PerformClick();
                }

                // Disposing the answer timer stops it if it is still polling after the caption has
                // arrived.
                using (answer)
                {
                    if (false == connectFirst)
                    {
                        connection.PerformClick();
                    }
                    WaitFor(() => null != caption);
                }
                // Pressing the button a second time disconnects; the assertion below expects the
                // device to be closed afterwards.
                connection.PerformClick();
                Assert.False(Api().DeviceOpened());
            }
            return caption;
        }

        private static global::ME1797.ME1797 OpenForm()
        {
            global::ME1797.ME1797 form = new global::ME1797.ME1797();
            form.Show();
            return form;
        }

        private static CarAPIUtilities.CarAPIUtilities Api()
        {
            // The field is static, so every form shares one API object, and handlers attached to
            // it also see exchanges that a later form starts.
            FieldInfo api = typeof(global::ME1797.ME1797).GetField("api", BindingFlags.NonPublic | BindingFlags.Static);
            return (CarAPIUtilities.CarAPIUtilities)api.GetValue(null);
        }

        // Обрабатывает события окна, пока не выполнится условие.
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (false == condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Не дождались");
                // DoEvents lets timers, clicks and state updates run on this thread while it
                // waits.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        // Когда поверх формы откроется окно, отдаёт его answer.
        private static Timer AnswerWhenOpened(Action<Form> answer)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Any open form that is not an ME1797 counts as the dialog, so only one extra
                // window is expected at a time.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => false == f is global::ME1797.ME1797);
                if (null != dialog)
                {
                    timer.Stop();
                    answer(dialog);
                }
            };
            timer.Start();
            return timer;
        }

        // Элементы окна в глубину.
        private static IEnumerable<Control> AllControls(Control parent)
        {
            // Pre-order traversal that yields each child before its descendants; the parent itself
            // is not yielded.
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in AllControls(control))
                {
                    yield return child;
                }
            }
        }

        // Нажимает в окне кнопку buttonText, а где её нет — закрывает окно, чтобы тест не повис.
        private static void Click(Form dialog, string buttonText)
        {
            Button button = AllControls(dialog).OfType<Button>().FirstOrDefault(b => buttonText == b.Text);
            if (null == button)
            {
                dialog.Close();
                return;
            }
            button.PerformClick();
        }
    }
}
