// Stand-in for the server's coder web page and the browser's script engine: runs the program's own
// start in an AppDomain of its own (SmartCoder.exe is its entry assembly, SmartCoder.exe.config its
// configuration), binds `external` for a page script run with Jint to the Browser's ObjectForScripting,
// and hands every call that the program makes into the page, printed as one line, to the script's
// function of that name. The script and those calls run on one script thread, never the UI thread.
// Usage: mono Page.exe SCRIPT.js [ENVIRONMENT]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Jint;
using MelneVan.ThinClient.UI;

namespace MelneVan.ThinClient.Page
{
    public class PageHost : MarshalByRefObject
    {
        static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string program = Path.Combine(folder, "SmartCoder.exe");
            AppDomain domain = AppDomain.CreateDomain("SmartCoder", null,
                new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = program + ".config" });
            var host = (PageHost)domain.CreateInstanceAndUnwrap(typeof(PageHost).Assembly.FullName, typeof(PageHost).FullName);
            host.Start(Path.GetFullPath(args[0]));
            domain.ExecuteAssembly(program, args.Skip(1).ToArray());
        }

        public void Start(string script)
        {
            new Thread(() => Run(script)) { IsBackground = true }.Start();
        }

        private static void Run(string script)
        {
            Main main;
            while ((main = Application.OpenForms.OfType<Main>().FirstOrDefault()) == null || !main.IsHandleCreated)
            {
                Thread.Sleep(100);
            }
            Browser browser = main.Controls.OfType<Browser>().Single();
            var exit = ((ToolStripMenuItem)main.MainMenuStrip.Items[0]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "E&xit");

            var calls = new BlockingCollection<Action>();
            var engine = new Engine();
            engine.SetValue("external", browser.ObjectForScripting);
            engine.SetValue("log", new Action<object>(Console.WriteLine));
            engine.SetValue("exit", new Action(() => main.BeginInvoke(new Action(exit.PerformClick))));
            browser.ScriptDelegate = (method, args) =>
            {
                Console.WriteLine("{0}({1})", method, string.Join(", ", args.Select(Format)));
                calls.Add(() => engine.Invoke(method, args));
                return null;
            };

            calls.Add(() => engine.Execute(File.ReadAllText(script)));
            foreach (Action call in calls.GetConsumingEnumerable())
            {
                try
                {
                    call();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Script error: {0}", ex.Message);
                }
            }
        }

        private static string Format(object arg)
        {
            if (arg == null)
            {
                return "null";
            }
            if (arg is string)
            {
                return "\"" + arg + "\"";
            }
            return arg is bool ? arg.ToString().ToLower() : arg.ToString();
        }
    }
}
