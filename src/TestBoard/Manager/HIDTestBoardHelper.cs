/*
 * Finds HID test boards whose vendor and product IDs match filters set by the script, and has the
 * script identify each unknown board. Identification passes a new HIDBoard to the script function
 * "HIDIdentify". The script later calls HIDIdentifyComplete, which caches boards that received a
 * type, indexed by serial number and by path, and then runs the waiting callback. There is only
 * one slot for a pending identification, so each HIDIdentify call must be answered by
 * HIDIdentifyComplete before the next call. Devices at paths that are already cached are answered
 * from the cache and are not identified again.
 */
using HidLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MelneVan.ThinClient.Util;
using MelneVan.ThinClient.TestBoard;
using log4net;

namespace MelneVan.ThinClient.TestBoard.Manager
{
    [ComVisible(true)]
    public class HIDTestBoardHelper : TestBoardHelperBase
    {
        /// <summary>
        /// Filters have the form "vid;pid|vid;pid". For example, "1240;63|1111;2222" gives two
        /// filters.
        /// </summary>
        private const string hidDeviceFilterDelimiter = "|";
        private const string hidDeviceFilterFieldDelimiter = ";";

        /// <summary>
        /// Cached boards are reported with this type, which adds the device path to the basic board
        /// info.
        /// </summary>
        internal class HIDTestBoardInfo : TestBoardInfo
        {
            public string HIDDevicePath;
        }

        internal class HIDDeviceFilter
        {
            public int USBVendorID;
            public int USBProductID;
        }

        /// <summary>
        /// Holds the one identification in progress. A second HIDIdentify call before completion
        /// replaces both this field and the callback.
        /// </summary>
        private HIDBoard hidBoardToIdentify;
        private Action<HIDBoard> hidIdentifyCallback;

        /// <summary>
        /// Empty until HIDSetDeviceFilters is called; with no filters, GetAvailableDevices
        /// enumerates no devices.
        /// </summary>
        private List<HIDDeviceFilter> hidDeviceFilters = new List<HIDDeviceFilter>();
        /// <summary>
        /// Both indexes are filled only by HIDIdentifyComplete. Nothing in this class removes
        /// entries from them.
        /// </summary>
        private Dictionary<string, HIDBoard> hidBoardsByPath = new Dictionary<string, HIDBoard>();
        private Dictionary<string, HIDBoard> hidBoardsBySerial = new Dictionary<string, HIDBoard>();

        public HIDTestBoardHelper(TestBoardManager testBoardManager) : base(testBoardManager)
        {
        }

        /// <summary>
        /// For each filter, enumerates matching devices and yields one info entry per device.
        /// Boards that are already cached give an entry that includes the path; newly identified
        /// boards give an entry without it; boards that the script left without a type give null.
        /// </summary>
        public override void GetAvailableDevices(Action<IEnumerable<TestBoardInfo>> onSuccess, Action<Exception> onFailure)
        {
            // Find a HID device matching the specified VID/PID
            // Open and Identify the HID device
            AsyncHelper.SelectMany(hidDeviceFilters, (filter, currentFilterCallback) =>
            {
                AsyncHelper.Select(
                    HidDevices.Enumerate(filter.USBVendorID, filter.USBProductID),
                    (d, deviceCallback) =>
                    {
                        // If the board is already known by path, no need to re-identify and risk
                        // hanging due another application using it.
                        if (hidBoardsByPath.ContainsKey(d.DevicePath))
                        {
                            var board = hidBoardsByPath[d.DevicePath];
                            deviceCallback(new HIDTestBoardInfo
                            {
                                BoardType = board.BoardType,
                                SerialNumber = board.SerialNumber,
                                Version = board.Version,
                                HIDDevicePath = board.DevicePath
                            });
                        }
                        else
                        {
                            HIDIdentify(d.DevicePath, (board) =>
                            {
                                // A freshly identified board is reported without its device path;
                                // one that the script did not give a type yields null.
                                deviceCallback(board != null && board.BoardType != null ? new TestBoardInfo
                                {
                                    BoardType = board.BoardType,
                                    SerialNumber = board.SerialNumber,
                                    Version = board.Version
                                } : null);
                            });

                        }
                    },
                    currentFilterCallback,
                    onFailure);
            }, onSuccess, onFailure);
        }

        /// <summary>
        /// Walks the devices that match the IDs, looking for the board with the given serial
        /// number. A match calls onSuccess directly rather than deviceCallback. A non-match passes
        /// null and moves on to the next device. The final callback ignores the list it receives
        /// and always reports BoardNotFoundException.
        /// </summary>
        internal void GetDeviceBySerialNumber(int usbVendorID, int usbProductID, string serialNumber, Action<HIDBoard> onSuccess, Action<Exception> onFailure)
        {
            // Find a HID device matching the specified VID/PID
            // Open and Identify the HID device
            AsyncHelper.Select<HidDevice, HIDBoard>(
                HidDevices.Enumerate(usbVendorID, usbProductID),
                (d, deviceCallback) =>
                {
                    // If the board is already known by path, no need to re-identify and risk
                    // hanging due another application using it.
                    if (hidBoardsByPath.ContainsKey(d.DevicePath))
                    {
                        var board = hidBoardsByPath[d.DevicePath];
                        // A known board at this path with another serial moves the search on to
                        // the next device.
                        if (board.SerialNumber == serialNumber)
                        {
                            onSuccess(board);
                        }
                        else
                        {
                            deviceCallback(null);
                        }
                    }
                    else
                    {
                        HIDIdentify(d.DevicePath, (board) =>
                        {
                            if (board != null && board.SerialNumber == serialNumber)
                            {
                                onSuccess(board);
                            }
                            else
                            {
                                deviceCallback(null);
                            }
                        });
                    }
                },
                (boardList) =>
                {
                    onFailure(new BoardNotFoundException());
                },
                onFailure);
        }

        /// <summary>
        /// Works only for serial numbers that earlier identification has already cached. An
        /// attached board is returned as it is, without being opened. Exceptions, including those
        /// thrown inside onSuccess, are routed to onFailure.
        /// </summary>
        public override void TrySelectBoard(string serialNumber, Action<ITestBoard> onSuccess, Action<Exception> onFailure)
        {
            try
            {
                if (hidBoardsBySerial.ContainsKey(serialNumber))
                {
                    // Successfully enumerated board.
                    var board = hidBoardsBySerial[serialNumber];
                    // Attached checks the cached path, so a board that was moved to another USB
                    // port reads as detached and is looked up again by its IDs.
                    if (board.Attached)
                    {
                        // Connected
                        onSuccess(board);
                    }
                    else
                    {
                        // Reconnect and connect to the existing board: the USB port may have changed
                        GetDeviceBySerialNumber(
                            board.USBVendorId, board.USBProductId, serialNumber,
                            onSuccess, onFailure);
                    }
                }
                else
                {
                    throw new Exception(string.Format("Board {0} not previously enumerated", serialNumber ?? "(null)"));
                }
            }
            catch (Exception ex)
            {
                onFailure(ex);
            }
        }

        /// <summary>
        /// Replaces the whole filter list, and null clears it. Entries that have fewer than two
        /// fields, or fields that int.TryParse rejects, are skipped, and any extra fields are
        /// ignored. For example, "1240;63|abc;1|5" keeps only 1240/63, and hexadecimal text such as
        /// "0x04D8" is dropped because the fields are parsed as decimal.
        /// </summary>
        public void HIDSetDeviceFilters(string filters)
        {
            hidDeviceFilters = new List<HIDDeviceFilter>();

            if (filters != null)
            {
                var filterStrings = filters.Split(new string[] { hidDeviceFilterDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var filterString in filterStrings)
                {
                    var filterFields = filterString.Split(new string[] { hidDeviceFilterFieldDelimiter }, StringSplitOptions.None);
                    var filter = new HIDDeviceFilter();
                    if (filterFields.Length >= 2 &&
                        int.TryParse(filterFields[0], out filter.USBVendorID) &&
                        int.TryParse(filterFields[1], out filter.USBProductID)
                        )
                    {
                        hidDeviceFilters.Add(filter);
                    }
                }
            }
        }

        internal void HIDIdentify(string devicePath, Action<HIDBoard> callback)
        {
            hidBoardToIdentify = new HIDBoard(TestBoardManager, devicePath);
            hidIdentifyCallback = callback;

            TestBoardManager.InvokeScript("HIDIdentify", hidBoardToIdentify);
        }
        /// <summary>
        /// Clears the pending slot before running the callback, so the callback can start the next
        /// HIDIdentify without its own state being overwritten.
        /// </summary>
        public void HIDIdentifyComplete()
        {
            if (hidBoardToIdentify.BoardType != null)
            {
                // If a board reappears at a new path, its serial entry is replaced, while the
                // entry under its old path remains.
                this.hidBoardsBySerial[hidBoardToIdentify.SerialNumber] = hidBoardToIdentify;
                this.hidBoardsByPath[hidBoardToIdentify.DevicePath] = hidBoardToIdentify;
            }
            if (hidIdentifyCallback != null)
            {
                var callback = hidIdentifyCallback;
                var board = hidBoardToIdentify;
                hidIdentifyCallback = null;
                hidBoardToIdentify = null;
                callback(board);
            }
        }
    }
}
