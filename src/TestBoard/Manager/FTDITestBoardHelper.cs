/*
 * Finds FTDI-based test boards and builds board objects for them. GetDeviceInfoList asks the
 * library for all attached devices, and TryGetBoardFromDeviceInfo keeps only two kinds: 232R chips
 * whose description starts with the board prefix, and FT_DEVICE_4222H_0 devices described as
 * "FT4222 A", which are probed by constructing an XSQ_I board. Each accepted device has its serial
 * number recorded in boardTypes, and TrySelectBoard refuses serial numbers not recorded there, so
 * GetAvailableDevices must run before a board can be selected. Results and errors go to callbacks
 * rather than being returned.
 */
using System;
using System.Collections.Generic;
using FTD2XX_NET;

namespace MelneVan.ThinClient.TestBoard.Manager
{
    public class FTDITestBoardHelper : TestBoardHelperBase
    {
        /// <summary>
        /// Adds the list index and raw device node to the shared board info, so a board can later
        /// be built from either.
        /// </summary>
        internal class FTDITestBoardInfo : TestBoardInfo
        {
            public uint FTDIIndex;
            public FTDI.FT_DEVICE_INFO_NODE FTDIDeviceInfo;
        }

        /// <summary>
        /// Maps serial number to board class, filled during scans; a later device with the same
        /// serial number overwrites the earlier entry.
        /// </summary>
        Dictionary<string, Type> boardTypes = new Dictionary<string, Type>();

        FT4222 ftdi;

        public FTDITestBoardHelper(TestBoardManager testBoardManager) 
            : base(testBoardManager)
        {
            try
            {
                // A failure to create the library wrapper is logged and rethrown, so the helper is
                // never constructed without it.
                ftdi = new FT4222();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Could not initialize FTDI library: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// An empty list goes to onSuccess when no device is recognised or the device list can't be
        /// read. Because onSuccess runs inside the try, an exception it throws is also reported to
        /// onFailure.
        /// </summary>
        public override void GetAvailableDevices(Action<IEnumerable<TestBoardInfo>> onSuccess, Action<Exception> onFailure)
        {
            try
            {
                FTDI.FT_DEVICE_INFO_NODE[] deviceInfoList = GetDeviceInfoList();
                List<TestBoardInfo> testBoardInfoList = new List<TestBoardInfo>();
                if (null != deviceInfoList)
                {
                    for (uint i = 0; i < deviceInfoList.Length; i++)
                    {
                        FTDITestBoardInfo testBoardInfo = TryGetBoardFromDeviceInfo(deviceInfoList[i], i);
                        if (null != testBoardInfo)
                        {
                            testBoardInfoList.Add(testBoardInfo);
                        }
                    }
                }
                onSuccess(testBoardInfoList);
            }
            catch (Exception e)
            {
                onFailure(e);
            }
        }

        /// <summary>
        /// Scans the current device list for the first device of requiredBoardType with a matching
        /// serial number and passes it, or null when none matches, to onSuccess.
        /// </summary>
        internal void GetDeviceBySerialNumber(Type requiredBoardType, string serialNumber, Action<FTDITestBoardInfo> onSuccess, Action<Exception> onFailure)
        {
            try
            {
                FTDI.FT_DEVICE_INFO_NODE[] deviceInfoList = GetDeviceInfoList();
                FTDITestBoardInfo result = null;
                if (null != deviceInfoList)
                {
                    for (uint i = 0; i < deviceInfoList.Length; i++)
                    {
                        FTDITestBoardInfo testBoardInfo = TryGetBoardFromDeviceInfo(deviceInfoList[i], i, requiredBoardType);
                        // The serial comparison is exact and case-sensitive, and the index comes
                        // from this fresh list, so it reflects the devices attached right now.
                        if (null != testBoardInfo && testBoardInfo.SerialNumber == serialNumber)
                        {
                            result = testBoardInfo;
                            break;
                        }
                    }
                }

                onSuccess(result);
            }
            catch (Exception e)
            {
                onFailure(e);
            }
        }

        /// <summary>
        /// Returns null for a null node, an unrecognised chip type, a description that doesn't
        /// match, or a board of a type other than requiredBoardType; a null requiredBoardType
        /// accepts both kinds.
        /// </summary>
        private FTDITestBoardInfo TryGetBoardFromDeviceInfo(FTDI.FT_DEVICE_INFO_NODE deviceInfo, uint ftdiIndex, Type requiredBoardType = null)
        {
            FTDITestBoardInfo result = null;
            if (null != deviceInfo)
            {
                switch(deviceInfo.Type)
                {
                    case FTDI.FT_DEVICE.FT_DEVICE_232R:
                        if (null == requiredBoardType || requiredBoardType == typeof(IxverenTestBoard))
                        {
                            // For this chip the serial number, version and type come straight from
                            // the descriptor without opening the device.
                            if (deviceInfo.Description.StartsWith("Ixveren OMETB"))
                            {
                                result = new FTDITestBoardInfo
                                {
                                    SerialNumber = deviceInfo.SerialNumber,
                                    BoardType = IxverenTestBoard.BOARD_TYPE,
                                    Version = deviceInfo.Description.Substring(deviceInfo.Description.LastIndexOf(' ')).Trim(),

                                    FTDIDeviceInfo = deviceInfo,
                                    FTDIIndex = ftdiIndex,
                                };
                                boardTypes[result.SerialNumber] = typeof(IxverenTestBoard);
                            }
                        }
                        break;
                    case FTDI.FT_DEVICE.FT_DEVICE_4222H_0:
                        if (null == requiredBoardType || requiredBoardType == typeof(XSQ_I))
                        {
                            if (deviceInfo.Description == "FT4222 A")
                            {
                                try
                                {
                                    // This kind of board supplies its own serial number, type and
                                    // version, so one is constructed from the list index to read
                                    // them and then disconnected; an exception from the
                                    // constructor is swallowed and the device is skipped.
                                    XSQ_I testBoard = new XSQ_I(TestBoardManager, ftdiIndex);
                                    result = new FTDITestBoardInfo
                                    {
                                        SerialNumber = testBoard.SerialNumber,
                                        BoardType = testBoard.BoardType,
                                        Version = testBoard.Version,

                                        FTDIDeviceInfo = deviceInfo,
                                        FTDIIndex = ftdiIndex,
                                    };
                                    testBoard.Disconnect();
                                    boardTypes[result.SerialNumber] = typeof(XSQ_I);
                                }
                                catch (Exception) {}
                            }
                        }
                        break;
                    default:
                        break;
                }
                
            }

            return result;
        }

        /// <summary>
        /// Scans again to find the board by serial number, restricted to the type recorded during
        /// the earlier scan, then builds a fresh board object for it.
        /// </summary>
        public override void TrySelectBoard(string serialNumber, Action<ITestBoard> onSuccess, Action<Exception> onFailure)
        {
            try
            {
                // boardTypes is only filled by a scan, so selecting a board before
                // GetAvailableDevices fails here.
                if (!boardTypes.ContainsKey(serialNumber))
                {
                    onFailure(new Exception("Board not previously enumerated"));
                }
                else
                {
                    Type boardType = boardTypes[serialNumber];

                    GetDeviceBySerialNumber(boardType, serialNumber, (FTDITestBoardInfo testBoardInfo) => 
                        {
                            if (null != testBoardInfo)
                            {
                                ITestBoard testBoard = null;
                                // The switch uses the type name from the fresh scan, which matches
                                // the BOARD_TYPE constant of the board class that produced it.
                                switch (testBoardInfo.BoardType)
                                {
                                    case IxverenTestBoard.BOARD_TYPE:
                                        testBoard = new IxverenTestBoard(TestBoardManager, testBoardInfo.FTDIDeviceInfo);
                                        break;
                                    case XSQ_I.BOARD_TYPE:
                                        testBoard = new XSQ_I(TestBoardManager, testBoardInfo.FTDIIndex);
                                        break;
                                    default:
                                        // testBoard stays null here, so onSuccess is skipped and
                                        // only onFailure runs.
                                        onFailure(new Exception("Unknown board type " + testBoardInfo.BoardType));
                                        break;
                                }

                                if (null != testBoard)
                                {
                                    onSuccess(testBoard);
                                }
                            }
                            else
                            {
                                // The board was seen in an earlier scan but isn't in the current
                                // device list.
                                onFailure(new BoardNotFoundException());
                            }
                        },
                        (Exception ex) =>
                        {
                            onFailure(ex);
                        }
                    );
                }
            }
            catch (Exception e)
            {
                onFailure(e);
            }
        }

        /// <summary>
        /// Returns null when the device list call fails; a device count of 0 gives an empty array.
        /// </summary>
        private FTDI.FT_DEVICE_INFO_NODE[] GetDeviceInfoList()
        {
            UInt32 devCount = 0;

            FTDI.FT_STATUS status = ftdi.GetNumberOfDevices(ref devCount);
            Log.DebugFormat("GetNumberOfDevices returned {0}, found {1} devices", status, devCount);

            FTDI.FT_DEVICE_INFO_NODE[] devInfo = new FTDI.FT_DEVICE_INFO_NODE[devCount];
            status = ftdi.GetDeviceList(devInfo);
            Log.DebugFormat("GetDeviceList returned {0}", status);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                // A failed list call discards the whole array, and callers treat null as no
                // devices.
                devInfo = null;
            }
            return devInfo;
        }
    }
}
