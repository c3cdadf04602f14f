using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelneVan.ThinClient.UI;
using Xunit;

namespace MelneVan.ThinClient.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the program in an AppDomain of its own, as the page stand-in does, so that its UI
        /// thread is the only one that its WinForms state knows.
        /// </summary>
        public class ProgramRun : MarshalByRefObject
        {
            public string OpenThenRestartAndExit(string environment)
            {
                string title = null;
                var user = new Thread(() =>
                {
                    Main main = null;
                    SpinWait.SpinUntil(() => (main = Application.OpenForms.OfType<Main>().FirstOrDefault()) != null && main.IsHandleCreated, 10000);
                    title = main.Text;
                    var file = (ToolStripMenuItem)main.MainMenuStrip.Items[0];
                    main.Invoke(new Action(() =>
                    {
                        file.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "&Restart App").PerformClick();
                        file.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "E&xit").PerformClick();
                    }));
                });
                user.Start();
                typeof(Main).Assembly.EntryPoint.Invoke(null, new object[] { new[] { environment } });
                user.Join();
                return title;
            }
        }

        [Fact]
        public void WithTheDriverFound_TheWindowOpens_AndFileExitQuits()
        {
            AppDomain domain = AppDomain.CreateDomain("SmartCoder", null, AppDomain.CurrentDomain.SetupInformation);
            var run = (ProgramRun)domain.CreateInstanceAndUnwrap(typeof(ProgramRun).Assembly.FullName, typeof(ProgramRun).FullName);

            var program = Task.Run(() => run.OpenThenRestartAndExit("uat"));

            Assert.True(program.Wait(10000));
            Assert.Equal("Smart Coder (UAT)", program.Result);
            AppDomain.Unload(domain);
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
