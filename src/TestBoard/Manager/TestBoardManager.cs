/*
 * Coordinates board discovery and selection for a page hosted in a browser control. Every request
 * from script returns the string "async", and the outcome is sent later by calling a script
 * function. GetAvailableDevices asks each helper in turn, records which helper reported each
 * serial number and sends the list to GetAvailableDevicesComplete. SelectBoard needs that earlier
 * enumeration, because it uses the recorded helper to open the board; it reports through
 * SelectBoardComplete. The selected board is held in Board, which only a successful selection
 * sets.
 */
using log4net;
using MelneVan.ThinClient.UI;
using MelneVan.ThinClient.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelneVan.ThinClient.TestBoard.Manager
{
    /// <summary>
    /// Deals with all test boards, regardless of implementation
    /// </summary>
    [ComVisible(true)]
    public class TestBoardManager
    {
        internal Browser Browser { get; private set; }
        public ITestBoard Board { get; private set; }

        private const string boardDelimiter = "|";
        private const string boardFieldDelimiter = ";";

        private const string NOTIFY_ASYNC = "async";

        private ILog log = LogManager.GetLogger(typeof(TestBoardManager));
        private List<ITestBoardHelper> testBoardHelpers = new List<ITestBoardHelper>();
        /// <summary>
        /// Filled by GetAvailableDevices and never cleared here, so a serial seen in an earlier
        /// enumeration stays selectable. A serial reported by two helpers maps to the one asked
        /// last.
        /// </summary>
        private Dictionary<string, ITestBoardHelper> boardSerialToTestBoardHelper = new Dictionary<string, ITestBoardHelper>();

        public FTDITestBoardHelper FTDITestBoardHelper { get; private set; }
        public HIDTestBoardHelper HIDTestBoardHelper { get; private set; }

        public TestBoardManager(Browser browser)
        {
            // A failure is only logged, so the manager still exists with whichever helpers were
            // created before the exception. The FTDI helper is added first and so is queried
            // first.
            try
            {
                Browser = browser;

                this.FTDITestBoardHelper = new FTDITestBoardHelper(this);
                testBoardHelpers.Add(this.FTDITestBoardHelper);

                this.HIDTestBoardHelper = new HIDTestBoardHelper(this);
                testBoardHelpers.Add(this.HIDTestBoardHelper);
            }
            catch(Exception ex)
            {
                this.log.ErrorFormat("Unable to start TestBoardManager: {0}", ex.Message);
            }
        }

        internal object InvokeScript(string methodName, params object[] args)
        {
            // Script calls must run on the browser's thread. From another thread, such as an I2C
            // worker, the call is marshalled through Browser.Invoke with ScriptDelegate, passing
            // the method name and the argument array.
            if (Browser.InvokeRequired)
            {
                return Browser.Invoke(Browser.ScriptDelegate, new object[] { methodName, args });
            }
            else
            {
                return Browser.Document.InvokeScript(methodName, args);
            }
        }

        public string GetAvailableDevices()
        {
            // Any open board is closed before enumerating, and an error while closing is ignored
            // so that enumeration still runs.
            if (Board != null && Board.Connected)
            {
                try
                {
                    Board.Disconnect();
                }
                catch { }
            }

            // Helpers are queried one after another, each starting only after the previous one
            // calls back. A helper's failure goes straight to GetAvailableDevicesFailed, and no
            // later helper is asked.
            AsyncHelper.SelectMany<ITestBoardHelper, TestBoardInfo>(testBoardHelpers,
                (testBoardHelper, callback) => testBoardHelper.GetAvailableDevices(
                    results => {
                        // A board that failed identification comes as null and is left out.
                        results = results.Where(boardInfo => boardInfo != null).ToList();
                        foreach (var boardInfo in results)
                        {
                            boardSerialToTestBoardHelper[boardInfo.SerialNumber] = testBoardHelper;
                        }
                        callback(results);
                    },
                    GetAvailableDevicesFailed),
                GetAvailableDevicesSucceeded,
                GetAvailableDevicesFailed);

            // The real result arrives later through GetAvailableDevicesComplete; this string only
            // tells the script to wait for it.
            return NOTIFY_ASYNC;
        }

        /// <summary>
        /// Two boards give a string such as "12345;XSQ-I;3.1.2|67890;XSQ-I;1.0.0", sent as the
        /// first argument with null as the error. A formatting or script error is turned into a
        /// failure report instead.
        /// </summary>
        private void GetAvailableDevicesSucceeded(IEnumerable<TestBoardInfo> devices)
        {
            try
            {
                // Semicolon-delimited fields ";", pipe-pelimited boards "|"
                var result = String.Join(
                    boardDelimiter,
                    devices.Select(
                        d => String.Join(
                                 boardFieldDelimiter,
                                 new string[] { d.SerialNumber,
                                                d.BoardType,
                                                d.Version
                                 })));
                log.DebugFormat("{0}", result);
                InvokeScript("GetAvailableDevicesComplete", result, null);
            }
            catch(Exception ex)
            {
                GetAvailableDevicesFailed(ex);
            }
        }

        /// <summary>
        /// Reports a null list and the exception text, so the script tells success from failure by
        /// which of the two arguments is null.
        /// </summary>
        private void GetAvailableDevicesFailed(Exception ex)
        {
            string exceptionString = GetExceptionString(ex);
            log.ErrorFormat("Error in GetAvailableDevices: {0}", exceptionString);
            InvokeScript("GetAvailableDevicesComplete", null, exceptionString);
        }

        public string SelectBoard(string serialNumber)
        {
            try
            {
                // Selecting the board that is already held does not reopen it; the same board is
                // reported as selected again.
                if (Board == null || Board.SerialNumber != serialNumber)
                {
                    if (Board != null)
                    {
                        if (Board.Connected)
                        {
                            Board.Disconnect();
                        }
                        // The old board is dropped before the new one is tried, so after a failed
                        // selection Board is null.
                        Board = null;
                    }

                    // The serial must come from an earlier GetAvailableDevices call. Otherwise
                    // selection fails at once without touching any hardware.
                    if (boardSerialToTestBoardHelper.ContainsKey(serialNumber))
                    {
                        var testBoardHelper = boardSerialToTestBoardHelper[serialNumber];
                        testBoardHelper.TrySelectBoard(serialNumber,
                            SelectBoardSucceeded,
                            ex => SelectBoardFailed(serialNumber, ex));
                    }
                    else
                    {
                        SelectBoardFailed(serialNumber, new Exception("Board has not yet been enumerated"));
                    }
                }
                else
                {
                    SelectBoardSucceeded(Board);
                }
            }
            catch(Exception ex)
            {
                // Errors thrown while closing the old board or starting selection go to the same
                // script callback as asynchronous failures.
                SelectBoardFailed(serialNumber, ex);
            }
            return NOTIFY_ASYNC;
        }

        private void SelectBoardSucceeded(ITestBoard board)
        {
            Board = board;
            log.InfoFormat("SelectBoard({0})", board.SerialNumber ?? "(null)");
            // Arguments are serial, board type and a null error. SelectBoardFailed sends a null
            // board type and the error text instead.
            InvokeScript("SelectBoardComplete", board.SerialNumber, board.BoardType, null);
        }

        private void SelectBoardFailed(string serialNumber, Exception ex)
        {
            string exceptionString = GetExceptionString(ex);
            log.ErrorFormat("Error in SelectBoard({0}): {1}",
                serialNumber ?? "(null)", exceptionString);
            InvokeScript("SelectBoardComplete", serialNumber, null, exceptionString);
        }

        /// <summary>
        /// Gives null for a null exception, else the type name and message, for example
        /// "System.Exception: Board has not yet been enumerated".
        /// </summary>
        public static string GetExceptionString(Exception ex)
        {
            string result = null;
            if (ex != null)
            {
                result = string.Format("{0}: {1}", ex.GetType().ToString(), ex.Message ?? "(null)");
            }
            return result;
        }
    }
}
