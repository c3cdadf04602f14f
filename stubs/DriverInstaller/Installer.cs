// Stand-in for FTDI's driver installer "CDM v2.12.10 WHQL Certified.exe": it installs the driver
// stand-in ftd2xx.dll beside itself, a copy of this program, whose product version (2.12.10) is all
// that the program's driver check reads.
using System;
using System.IO;
using System.Reflection;

namespace DriverInstaller
{
    static class Installer
    {
        static void Main()
        {
            string installer = Assembly.GetExecutingAssembly().Location;
            string driver = Path.Combine(Path.GetDirectoryName(installer), "ftd2xx.dll");
            File.Copy(installer, driver, true);
            Console.WriteLine("Installed " + driver);
        }
    }
}
