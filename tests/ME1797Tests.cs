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
                types.SelectedIndex = 0;

                connection.PerformClick();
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
                using (AnswerWhenOpened(dialog => { caption = dialog.Text; Click(dialog, "OK"); }))
                {
                    ((Button)form.Controls["buttonConnection"]).PerformClick();
                }
                Assert.Equal("", caption);
                Assert.False(Api().DeviceOpened());
                Assert.Equal("Отключено", form.Controls["lblConnectionState"].Text);
            }
        }

        // Образ, записанный в УАЗ Е3 ME (с контрольной суммой), после отключения лежит во флэш ЭБУ в записанных диапазонах.
        [Fact]
        public void WriteFlashWritesImageIntoECU()
        {
            string caption;
            byte[] image = WriteFlash(2, "OK", out caption);
            Assert.Equal("", caption);

            byte[] flash = File.ReadAllBytes("ECU.bin");
            int[][] ranges = { new[] { 0x8000, 0x12FFF }, new[] { 0x40000, 0xFFFFF }, new[] { 0x0, 0x7FFF }, new[] { 0x20000, 0x3FFFF } };
            foreach (int[] range in ranges)
            {
                int length = range[1] - range[0] + 1;
                Assert.Equal(image.Skip(range[0]).Take(length), flash.Skip(range[0]).Take(length));
            }
        }

        // ЭБУ теряет питание посреди записи: окно предлагает сохранить лог, и Log.xml хранит шаги до сбоя.
        [Fact]
        public void FailedWriteSavesLog()
        {
            File.Delete("Log.xml");
            IGeneralExchange exchange = Api().protocolManager.PrioritySender.ConnectionControl.Exchange;
            SequenceStepEventHandler powerOff = (seq, taskID, step, count) =>
            {
                if (10 == step)
                {
                    Api().powerManagment.SetPowerLineState(PowerLine.UPLOAD, PowerLineState.LINE_OFF);
                }
            };
            string caption;
            exchange.OnSequenceStep += powerOff;
            try
            {
                WriteFlash(0, "Yes", out caption);
            }
            finally
            {
                exchange.OnSequenceStep -= powerOff;
            }
            Assert.Equal("Ошибка", caption);

            XmlDocument log = new XmlDocument();
            log.Load("Log.xml");
            XmlNodeList steps = log.SelectNodes("/ExchangeStorage/ExchangeData");
            Assert.Equal(11, steps.Count);
            Assert.Equal("31 02 00 00 00 00 7F FF", steps[0].Attributes["Request"].Value);
            Assert.Equal("71 02", steps[0].Attributes["Response"].Value);
            Assert.Equal("76", steps[9].Attributes["Response"].Value);
            Assert.Null(steps[10].Attributes["Response"]);
        }

        // Пишет случайный образ в 1 МБ в ЭБУ типа ecuType: "Запись" с этим образом, "Подключиться",
        // кнопка buttonText в закрывающем сообщении, "Отключить". Отдаёт образ и заголовок сообщения.
        private static byte[] WriteFlash(int ecuType, string buttonText, out string caption)
        {
            byte[] image = new byte[0x100000];
            new Random().NextBytes(image);
            File.WriteAllBytes("image.bin", image);
            string closingCaption = null;
            using (global::ME1797.ME1797 form = OpenForm())
            {
                Button connection = (Button)form.Controls["buttonConnection"];
                ((ComboBox)form.Controls["comboBoxECUType"]).SelectedIndex = ecuType;
                using (AnswerWhenOpened(dialog =>
                {
                    AllControls(dialog).OfType<ComboBox>().ElementAt(1).Text = Path.GetFullPath("image.bin");
                    Click(dialog, "Open");
                }))
                {
                    ((Button)form.Controls["buttonWriteFlash"]).PerformClick();
                }

                using (AnswerWhenOpened(dialog => { closingCaption = dialog.Text; Click(dialog, buttonText); }))
                {
                    connection.PerformClick();
                    WaitFor(() => null != closingCaption);
                }
                connection.PerformClick();
                Assert.False(Api().DeviceOpened());
            }
            caption = closingCaption;
            return image;
        }

        private static global::ME1797.ME1797 OpenForm()
        {
            global::ME1797.ME1797 form = new global::ME1797.ME1797();
            form.Show();
            return form;
        }

        private static CarAPIUtilities.CarAPIUtilities Api()
        {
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
