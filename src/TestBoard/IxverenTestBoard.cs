/*
 * Drives one serial test board through the FTDI D2XX library: the constructor takes the serial
 * number and version from the device description, Connect opens the device by serial number and
 * configures the line, and SendReceive exchanges one text command and reply. Each exchange runs on
 * a new thread that drains stale input, writes the command, polls until enough bytes arrive or the
 * timeout passes, then reads whatever is available. Synchronous callers block and get the reply
 * directly; asynchronous callers get null and the reply is passed to the page script through
 * TestBoardManager.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

using log4net;

using FTD2XX_NET;
using MelneVan.ThinClient.TestBoard.Manager;
using MelneVan.ThinClient.Util;

namespace MelneVan.ThinClient.TestBoard
{
    [ComVisible(true)]
    public class IxverenTestBoard : TestBoardBase
    {
        public const string BOARD_TYPE = "Ixveren OMETB";
        public override string BoardType
        {
            get
            {
                return BOARD_TYPE;
            }
            // The setter ignores its value, so BoardType always reports BOARD_TYPE.
            set
            {
            }
        }

        private FTDI ftdi;
        private FTDI.FT_DEVICE_INFO_NODE deviceInfo;

        /// <summary>
        /// True only after Connect opened and configured the device; Disconnect clears it.
        /// </summary>
        bool connected;

        public IxverenTestBoard(TestBoardManager testBoardManager, FTDI.FT_DEVICE_INFO_NODE deviceInfo) 
            : base(testBoardManager)
        {
            this.deviceInfo = deviceInfo;

            SerialNumber = deviceInfo.SerialNumber;
            // Version is the text after the last space in the description, e.g. "Ixveren OMETB
            // 1.3" gives "1.3"; the enumerating helper only accepts descriptions starting with a
            // prefix that contains a space, so LastIndexOf finds one.
            Version = deviceInfo.Description.Substring( deviceInfo.Description.LastIndexOf(' ') ).Trim();

            // The handle is created unopened; Connect opens it.
            ftdi = new FTDI();
        }

        public override bool Connected
        {
            get
            {
                return connected;
            }
        }

        /// <summary>
        /// Each step runs only if the previous one returned FT_OK, and a failure after the open
        /// closes the device again, so connected ends true only when open, baud rate and data
        /// format all succeeded. A null or empty serial number leaves the board disconnected
        /// without touching the device.
        /// </summary>
        public override void Connect()
        {
            connected = false;
            if (!string.IsNullOrEmpty(SerialNumber))
            {
                FTDI.FT_STATUS status = ftdi.OpenBySerialNumber(SerialNumber);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    Log.DebugFormat("Open for sn: {0} returned {1}", SerialNumber, status);
                }
                else
                {
                    // The line is set to 57600 baud, then to 8 data bits with 0 passed for both
                    // the stop-bit and parity arguments.
                    status = ftdi.SetBaudRate(57600);
                    if (status != FTDI.FT_STATUS.FT_OK)
                    {
                        Log.DebugFormat("SetBaudRate returned {0}", status);
                        ftdi.Close();
                    }
                    else
                    {
                        status = ftdi.SetDataCharacteristics(8, 0, 0);
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            Log.DebugFormat("SetDataCharacteristics returned {0}", status);
                            ftdi.Close();
                        }
                        else
                        {
                            connected = true;
                        }
                    }
                }
            }
        }

        public override void Disconnect()
        {
            FTDI.FT_STATUS status = ftdi.Close();
            // The flag is cleared even when Close reports an error, so Connected is false after
            // any Disconnect.
            connected = false;

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Log.DebugFormat("Close returned {0}", status);
            }
        }

        /// <summary>
        /// toSend goes out as-is; expectedBytes only decides when to stop waiting, and timeout in
        /// milliseconds bounds both the device read and the wait. When synchronous is false the
        /// call returns null at once and the reply arrives later through the sendReceiveComplete
        /// script function.
        /// </summary>
        public string SendReceive(string toSend, int expectedBytes, int timeout, bool synchronous)
        {
            string result = null;

            // Do the actual send and receive on another thread
            Thread thread = new Thread(sendReceiveWork);
            // The last slot is the return channel: the worker writes the reply into paramArray[4],
            // and the same array object is seen by both threads.
            object[] paramArray = { toSend, expectedBytes, timeout, synchronous, result };
            thread.Start(paramArray);
            if (synchronous)
            {
                // Join makes sure the worker has finished and written slot 4 before it is read.
                thread.Join();
                result = (string)paramArray[4];
            }

            return result;
        }

        private void sendReceiveWork(object parameter)
        {
            // Unpack parameters
            object[] paramArray = (object[])parameter;
            string toSend = (string)paramArray[0];
            int expectedBytes = (int)paramArray[1];
            int timeout = (int)paramArray[2];
            bool synchronous = (bool)paramArray[3];

            // Undoubtedly miss some junk from previous printer conversations, so let's clear out the input buffer
            string readBuff = null;
            UInt32 numBytesRead = 0;
            UInt32 bytesAvailable = 0;
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;

            // Bytes left over from earlier exchanges are read and discarded so they aren't taken
            // as the reply to this command.
            bytesAvailable = (uint)GetBytesAvailable();
            if (bytesAvailable > 0)
            {
                ftdi.Read(ref readBuff, bytesAvailable, ref numBytesRead);
                Log.DebugFormat("CLEARED: {0}", readBuff);
                readBuff = null;
            }

            // Set up and send the command
            status = ftdi.SetTimeouts((uint)timeout, 0);
            // Only the read timeout is set to timeout; a failure is logged and the exchange
            // continues anyway.
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Log.DebugFormat("SetTimeouts returned: {0}", status);
            }

            UInt32 numBytesWritten = 0;
            // A failed write is only logged; the code still waits for and reads a reply.
            status = ftdi.Write(toSend, toSend.Length, ref numBytesWritten);

            Log.DebugFormat("SENT: {0}", toSend);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Log.DebugFormat("Write returned: {0}", status);
            }

            // Give the printer a chance to respond to the command
            Polling.PollUntil( () => GetBytesAvailable() >= expectedBytes, timeout, msPollInterval: 10);

            // The poll above checks every 10 ms and stops once expectedBytes are waiting or
            // timeout ms have passed, e.g. expectedBytes 4 and timeout 500 waits at most about
            // half a second. Whatever count is available at that point is read, which can be fewer
            // or more than expectedBytes.
            bytesAvailable = (uint)GetBytesAvailable();
            status = ftdi.Read(ref readBuff, bytesAvailable, ref numBytesRead);
            Log.DebugFormat("RECEIVED: {0}", readBuff);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Log.DebugFormat("Read returned: {0}, {1} bytes", status, numBytesRead);
            }

            paramArray[4] = readBuff;

            // Asynchronous callers are notified here; for synchronous calls the reply travels back
            // only through paramArray.
            if (!synchronous)
            {
                TestBoardManager.InvokeScript("sendReceiveComplete", readBuff);
            }
        }

        private int GetBytesAvailable()
        {
            UInt32 bytesAvailable = 0;

            FTDI.FT_STATUS status = ftdi.GetRxBytesAvailable(ref bytesAvailable);
            
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Log.DebugFormat("GetRxBytesAvailable returned: {0}, {1} bytes available", status, bytesAvailable);
            }
            
            // On failure the value is whatever the call left in bytesAvailable, which starts at 0.
            return (int)bytesAvailable;
        }
    }
}
