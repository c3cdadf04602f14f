/*
 * Tests how the program starts, quits and titles its window. The first test runs the assembly's
 * entry point twice, each time in a fresh AppDomain through the ProgramRun proxy. The first run
 * has the driver present: a helper thread waits for the Main form, reads its title, then clicks
 * Restart App and Exit. The second run has the driver and installer files renamed: the helper
 * thread closes the first form that opens, which must not be a Main. The second test calls
 * Navigate directly and checks the window title for each kind of environment.
 */
using System;
using System.IO;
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
            /// <summary>
            /// A helper thread polls for up to 10 seconds for a Main whose handle exists, because
            /// Invoke needs a handle to marshal to. The entry point blocks this thread in the
            /// message loop until Exit closes the window, and Join then waits for the helper thread
            /// to finish.
            /// </summary>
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
                        // Both clicks run in one Invoke on the UI thread, Restart App before Exit.
                        // Single requires exactly one item with each text, and the ampersands are
                        // part of the text.
                        file.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "&Restart App").PerformClick();
                        file.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "E&xit").PerformClick();
                    }));
                });
                user.Start();
                // The environment is passed as the only command-line argument.
                typeof(Main).Assembly.EntryPoint.Invoke(null, new object[] { new[] { environment } });
                user.Join();
                return title;
            }

            /// <summary>
            /// Closes whichever form opens first and returns its type name, so the caller can tell
            /// whether it was Main.
            /// </summary>
            public string ConfirmTheMessage()
            {
                Form message = null;
                var user = new Thread(() =>
                {
                    SpinWait.SpinUntil(() => (message = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null && message.IsHandleCreated, 10000);
                    message.Invoke(new Action(message.Close));
                });
                user.Start();
                typeof(Main).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                user.Join();
                // This runs after Join, so the helper thread has already assigned message.
                return message.GetType().Name;
            }
        }

        [Fact]
        public void WithTheDriverFound_TheWindowOpens_AndFileExitQuits_WithoutIt_TheProgramEnds()
        {
            // A new domain with the same setup starts with no open forms. Unloading it afterwards
            // lets the second run start clean.
            AppDomain domain = AppDomain.CreateDomain("SmartCoder", null, AppDomain.CurrentDomain.SetupInformation);
            var run = (ProgramRun)domain.CreateInstanceAndUnwrap(typeof(ProgramRun).Assembly.FullName, typeof(ProgramRun).FullName);

            var program = Task.Run(() => run.OpenThenRestartAndExit("uat"));

            // Wait returns false after 10 seconds, so a hung window fails the test instead of
            // blocking it.
            Assert.True(program.Wait(10000));
            Assert.Equal("Smart Coder (UAT)", program.Result);
            AppDomain.Unload(domain);

            // Without the driver, and without its installer, the program ends after its message.
            string driver = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftd2xx.dll");
            string installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CDM v2.12.10 WHQL Certified.exe");
            // Both files are renamed with ".away", and the finally block renames them back even
            // when an assert fails.
            File.Move(driver, driver + ".away");
            File.Move(installer, installer + ".away");
            try
            {
                domain = AppDomain.CreateDomain("SmartCoder", null, AppDomain.CurrentDomain.SetupInformation);
                run = (ProgramRun)domain.CreateInstanceAndUnwrap(typeof(ProgramRun).Assembly.FullName, typeof(ProgramRun).FullName);

                program = Task.Run(() => run.ConfirmTheMessage());

                Assert.True(program.Wait(10000));
                Assert.NotEqual(typeof(Main).Name, program.Result);
                AppDomain.Unload(domain);
            }
            finally
            {
                File.Move(driver + ".away", driver);
                File.Move(installer + ".away", installer);
            }
        }

        [Fact]
        public void Navigate_GivesTheTitleOfTheEnvironment()
        {
            using (var main = new Main())
            {
                // A null or unknown name gives the plain title, a known name adds its label, and a
                // full URL gives "(custom)".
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
