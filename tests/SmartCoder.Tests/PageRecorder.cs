using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MelneVan.ThinClient.TestBoard;
using MelneVan.ThinClient.TestBoard.Manager;
using MelneVan.ThinClient.UI;
using Xunit;

namespace MelneVan.ThinClient.Tests
{
    /// <summary>
    /// Plays the page: the program's Main runs on a UI thread of its own, the test thread calls
    /// window.external, and every call into the page through Browser.ScriptDelegate is recorded
    /// for the test to take in order. A call named FailingCall throws, as a failing page would.
    /// </summary>
    public sealed class PageRecorder : IDisposable
    {
        private readonly BlockingCollection<Tuple<string, object[]>> calls = new BlockingCollection<Tuple<string, object[]>>();
        private readonly Thread ui;
        private Main main;

        public string FailingCall;
        public JavaScriptInterop External { get; private set; }
        public TestBoardManager Manager { get { return External.TestBoardManager; } }

        public PageRecorder(params string[] devices)
        {
            Devices(devices);
            var shown = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                main = new Main();
                main.Shown += (sender, e) => shown.Set();
                Application.Run(main);
            });
            ui.Start();
            Assert.True(shown.Wait(10000), "The window did not open");
            Browser browser = main.Controls.OfType<Browser>().Single();
            browser.ScriptDelegate = (method, args) =>
            {
                if (method == FailingCall)
                {
                    throw new InvalidOperationException("The page failed in " + method);
                }
                calls.Add(Tuple.Create(method, args));
                return null;
            };
            External = (JavaScriptInterop)browser.ObjectForScripting;
        }

        /// <summary>
        /// Writes the device list of the stand-ins, one device a line.
        /// </summary>
        public static void Devices(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "smartcoder-tests-devices.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("TESTBOARD_DEVICES", path);
        }

        public object[] Next(string method)
        {
            Tuple<string, object[]> call = Take();
            Assert.Equal(method, call.Item1);
            return call.Item2;
        }

        private Tuple<string, object[]> Take()
        {
            Tuple<string, object[]> call;
            Assert.True(calls.TryTake(out call, 10000), "No call into the page");
            return call;
        }

        public void NoMoreCalls()
        {
            Assert.Empty(calls);
        }

        /// <summary>
        /// Answers HIDIdentify as the coder page does: reads the serial number and names the board.
        /// </summary>
        public void Identify()
        {
            Identify((HIDBoard)Next("HIDIdentify")[0]);
        }

        private void Identify(HIDBoard board)
        {
            board.Connect();
            board.HIDReadSerialNumber();
            board.SerialNumber = (string)Next("HIDReadSerialNumber_Complete")[1];
            board.BoardType = "HID Board";
            board.Version = board.USBVersion.ToString();
            board.Disconnect();
            Manager.HIDTestBoardHelper.HIDIdentifyComplete();
        }

        /// <summary>
        /// Enumerates the boards, identifying each HID board that the program sends, and returns
        /// the arguments of GetAvailableDevicesComplete.
        /// </summary>
        public object[] Enumerate()
        {
            Manager.GetAvailableDevices();
            Tuple<string, object[]> call;
            while ((call = Take()).Item1 == "HIDIdentify")
            {
                Identify((HIDBoard)call.Item2[0]);
            }
            Assert.Equal("GetAvailableDevicesComplete", call.Item1);
            return call.Item2;
        }

        /// <summary>
        /// Selects an enumerated board and returns it.
        /// </summary>
        public ITestBoard Select(string serialNumber)
        {
            Manager.SelectBoard(serialNumber);
            Assert.Null(Next("SelectBoardComplete")[2]);
            return Manager.Board;
        }

        public void Dispose()
        {
            main.Invoke(new Action(main.Close));
            ui.Join();
        }
    }
}
