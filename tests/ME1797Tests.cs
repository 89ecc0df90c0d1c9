using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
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
                bool answered = false;
                using (AnswerWhenOpened("", dialog => { answered = true; Click(dialog, "OK"); }))
                {
                    ((Button)form.Controls["buttonConnection"]).PerformClick();
                }
                Assert.True(answered);
                Assert.False(Api().DeviceOpened());
                Assert.Equal("Отключено", form.Controls["lblConnectionState"].Text);
            }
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

        // Когда откроется окно с заголовком caption, отдаёт его answer.
        private static Timer AnswerWhenOpened(string caption, Action<Form> answer)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => caption == f.Text);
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

        private static void Click(Form dialog, string buttonText)
        {
            AllControls(dialog).OfType<Button>().First(b => buttonText == b.Text).PerformClick();
        }
    }
}
