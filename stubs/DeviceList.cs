// Stand-in for the USB bus, shared by the FTD2XX_NET and HidLibrary stand-ins: a text file with one
// device a line, read afresh at every enumeration and open, so that a run can plug, unplug or move a
// board by editing it. Its path comes from TESTBOARD_DEVICES, by default devices.txt beside the program.
// Lines, fields separated by ';' ('#' starts a comment line):
//   FT232R;<chip serial>;<description>
//   FT4222H;<chip serial>;<description>;<EEPROM board string>
//   HID;<device path>;<vendor id>;<product id>;<version>;<serial number>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StubDevices
{
    internal static class DeviceList
    {
        public static List<string[]> Read(params string[] kinds)
        {
            string path = Environment.GetEnvironmentVariable("TESTBOARD_DEVICES")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");
            if (!File.Exists(path))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(path)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(';'))
                .Where(fields => kinds.Contains(fields[0]))
                .ToList();
        }
    }
}
