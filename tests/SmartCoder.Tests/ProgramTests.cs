using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MelneVan.ThinClient.UI;
using Xunit;

namespace MelneVan.ThinClient.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void WithTheDriverFound_TheWindowOpens_AndFileExitQuits()
        {
            var program = new Thread(() => typeof(Main).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "uat" } }));
            program.Start();
            Main main = null;
            Assert.True(SpinWait.SpinUntil(() => (main = Application.OpenForms.OfType<Main>().FirstOrDefault()) != null && main.IsHandleCreated, 10000));
            Assert.Equal("Smart Coder (UAT)", main.Text);

            var file = (ToolStripMenuItem)main.MainMenuStrip.Items[0];
            main.Invoke(new Action(() =>
            {
                file.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "&Restart App").PerformClick();
                file.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "E&xit").PerformClick();
            }));
            Assert.True(program.Join(10000));
        }

        [Fact]
        public void Navigate_GivesTheTitleOfTheEnvironment()
        {
            using (var main = new Main())
            {
                main.Navigate(null);
                Assert.Equal("Smart Coder", main.Text);
                main.Navigate("sstest");
                Assert.Equal("Smart Coder (SmartSupport Test)", main.Text);
                main.Navigate("nowhere");
                Assert.Equal("Smart Coder", main.Text);
                main.Navigate("http://127.0.0.1:8888/SmartCoder.html");
                Assert.Equal("Smart Coder (custom)", main.Text);
            }
        }
    }
}
