/*
 * Starts the desktop client: before any window is created it checks that a USB driver DLL of at
 * least a required version can be loaded. If it can't, the user is told, the bundled installer is
 * launched with elevation and the program exits. When the check passes, visual styles are set, the
 * main form is built, pointed at the environment named by the first command-line argument, and run
 * as the message loop.
 */
using System;
using System.Windows.Forms;

using log4net;
using MelneVan.ThinClient.UI;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.ComponentModel;

namespace MelneVan.ThinClient
{
    static class Program
    {
        private static ILog log = LogManager.GetLogger(typeof(Program));

        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32", SetLastError = true)]
        static extern uint GetModuleFileName(
            [In] IntPtr hModule, [Out] StringBuilder lpFilename, [In] [MarshalAs(UnmanagedType.U4)] int nSize
        );
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            log.Debug("Application startup");

            // CheckDriverInstalled has already started the installer when it returns false, so no
            // form is created in that case.
            if( CheckDriverInstalled() )
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Main mainForm = new Main();
                string environment = null;
                if (null != args && args.Length > 0)
                {
                    // Only the first argument is used; with none, environment stays null and
                    // Navigate picks the default server.
                    environment = args[0];
                }
                mainForm.Navigate(environment);

                Application.Run(mainForm);
            }
            else
            {
                // No message loop is running yet, so Main simply returns after this call and the
                // process ends.
                Application.Exit();
            }
        }

        /// <summary>
        /// Returns true only when the driver DLL loads through the normal DLL search and its
        /// product version is at least requiredVersion; otherwise it shows a notice, starts the
        /// installer from the program's own folder and returns false.
        /// </summary>
        static bool CheckDriverInstalled()
        {
            string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string driverDLL = "ftd2xx.dll";
            string driverInstaller = Path.Combine(installDir, "CDM v2.12.10 WHQL Certified.exe");
            // Version("2.12.00") parses to 2.12.0, so any 2.12.x or later driver passes.
            Version requiredVersion = new Version("2.12.00");

            log.Info("installDir: " + installDir);
            log.Info("driverDLL: " + driverDLL);
            log.Info("driverInstaller: " + driverInstaller);

            bool install = true;
            // Loading by bare name makes Windows search its usual DLL paths; IntPtr.Zero means no
            // copy was found and install stays true.
            IntPtr addr = LoadLibrary(driverDLL);
            if (IntPtr.Zero != addr)
            {
                log.Info("Driver found");

                // 260 characters is the classic Windows MAX_PATH limit for the module path.
                StringBuilder path = new StringBuilder(260);
                GetModuleFileName(addr, path, path.Capacity);
                
                // Comma-separated version parts are joined with dots for the Version parser, e.g.
                // "2, 12, 28" becomes "2.12.28".
                Version installedVersion = new Version( FileVersionInfo.GetVersionInfo(path.ToString()).ProductVersion.Replace(", ", ".") );

                // Version compares component by component: 2.12.28 >= 2.12.0 is true, while 2.8.0
                // is not.
                if (installedVersion >= requiredVersion)
                {
                    install = false;
                }
                else
                {
                    log.Info("Found driver too old, installing newer");
                }

                // The library was loaded only to find its file, so it is released whether or not
                // it was new enough.
                FreeLibrary(addr);
            }
            
            if (install)
            {
                MessageBox.Show("Before running Smart Coder, you must install the drivers for the coding board, and plug it in.");
                ProcessStartInfo p = new ProcessStartInfo(driverInstaller);
                p.UseShellExecute = true;
                // The "runas" verb together with UseShellExecute asks Windows to start the
                // installer with elevation.
                p.Verb = "runas"; // https://stackoverflow.com/questions/2818179/how-can-i-run-a-process-elevated
                try
                {
                    Process.Start(p);
                }
                catch (Win32Exception ex)
                {
                    // The user declined elevation, or the installer is missing.
                    log.ErrorFormat("Unable to start {0}: {1}", driverInstaller, ex.Message);
                }
                // The installer runs on its own; this process ends without waiting for it, so the
                // client has to be started again after installation.
                Application.Exit();
            }

            return !install;
        }
    }
}
