using System.Collections.Generic;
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
    }
}
