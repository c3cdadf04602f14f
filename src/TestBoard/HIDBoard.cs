/*
 * Wraps one HidLibrary device as a test board that script code can open, close, read, write and
 * query for its serial number. The device object is created by SetDevicePath, and every property
 * and method reads it. Connect and Disconnect first check whether the device is present and
 * whether it is open, then log the outcome; they catch exceptions rather than throwing them. Each
 * I/O method logs its result and then reports back to the script through
 * TestBoardManager.InvokeScript, using a name ending in "_Complete".
 */
using HidLibrary;
using MelneVan.ThinClient.TestBoard.Manager;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MelneVan.ThinClient.Util;

namespace MelneVan.ThinClient.TestBoard
{
    /// <summary>
    /// Makes the type visible to COM, so its public members can be called from outside .NET.
    /// </summary>
    [ComVisible(true)]
    public class HIDBoard : TestBoardBase
    {
        private HidDevice hidDevice;

        /// <summary>
        /// These only take effect at the next Connect, where they choose the mode passed to
        /// OpenDevice; the constructor sets both to true.
        /// </summary>
        public bool ReadOverlapped { get; set; }
        public bool WriteOverlapped { get; set; }

        public string DevicePath { get { return hidDevice.DevicePath; } }
        /// <summary>
        /// GetDeviceBySerialNumber uses the vendor and product IDs to search for this board again
        /// after it has been unplugged.
        /// </summary>
        public int USBVendorId { get { return hidDevice.Attributes.VendorId; } }
        public int USBProductId { get { return hidDevice.Attributes.ProductId; } }
        public int USBVersion { get { return hidDevice.Attributes.Version; } }

        public override string BoardType { get; set; }
        /// <summary>
        /// True when the device is present, even if it is not open; Connected additionally requires
        /// that the device is open.
        /// </summary>
        public bool Attached { get { return hidDevice.IsConnected; } }
        public override bool Connected
        {
            get
            {
                return hidDevice.IsConnected && hidDevice.IsOpen;
            }
        }

        public HIDBoard(TestBoardManager testBoardManager, string devicePath) : base(testBoardManager)
        {
            // The device is bound here but not opened; Connect must be called before reads or
            // writes.
            SetDevicePath(devicePath);
            ReadOverlapped = true;
            WriteOverlapped = true;
        }

        /// <summary>
        /// Replaces the device object that all members use, so a board can be bound to a different
        /// path; call Connect again afterwards.
        /// </summary>
        public void SetDevicePath(string devicePath)
        {
            hidDevice = HidDevices.GetDevice(devicePath);
        }

        public override void Connect()
        {
            try
            {
                if (!hidDevice.IsConnected)
                {
                    Log.ErrorFormat("[connect] {0} Unable to connect: Device not connected", hidDevice.DevicePath);
                }
                else if (hidDevice.IsOpen)
                {
                    Log.InfoFormat("[connect] {0} Already connected", hidDevice.DevicePath);
                }
                else
                {
                    // Read and write modes are chosen separately, so a board can read overlapped
                    // while writing non-overlapped.
                    hidDevice.OpenDevice(
                        ReadOverlapped ? DeviceMode.Overlapped : DeviceMode.NonOverlapped,
                        WriteOverlapped ? DeviceMode.Overlapped : DeviceMode.NonOverlapped
                        );
                    Log.InfoFormat("[connect] {0} Connected", hidDevice.DevicePath);
                }
            }
            catch (Exception ex)
            {
                // Uses the exception's full text when it has no message, so the log line always
                // shows a reason.
                Log.ErrorFormat("[connect] {0} Unable to connect: {1}", hidDevice.DevicePath ?? "null", ex.Message ?? ex.ToString());
            }
        }

        public override void Disconnect()
        {
            try
            {
                if (!hidDevice.IsConnected)
                {
                    Log.ErrorFormat("[disconnect] {0} Device not connected", hidDevice.DevicePath);
                }
                else if (!hidDevice.IsOpen)
                {
                    Log.InfoFormat("[disconnect] {0} Already disconnected", hidDevice.DevicePath);
                }
                else
                {
                    hidDevice.CloseDevice();
                    Log.InfoFormat("[disconnect] {0} Disconnected", hidDevice.DevicePath);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("[disconnect] {0} Unable to disconnect: {1}", hidDevice.DevicePath ?? "null", ex.Message ?? ex.ToString());
            }
        }

        /// <summary>
        /// Performs one read with the given timeout and passes the status name and the data to the
        /// script as uppercase hex. A "Success" status logs as plain "[read]"; any other status is
        /// appended after a colon.
        /// </summary>
        public void HIDRead(int msTimeout)
        {
            var data = hidDevice.Read(msTimeout);

            var status = data.Status.ToString();
            var hex = Hex.ByteArrayToHex(data.Data);

            Log.InfoFormat("[read{0}]   {1}", ("Success" == status ? "" : ":" + status), hex);

            // This call must be the last in the function, as the TestBoardManager may close the
            // thread handling this call in JavaScript.
            TestBoardManager.InvokeScript("HIDRead_Complete", status, hex);
        }

        /// <summary>
        /// Converts the hex text to bytes before writing. Input with an odd length or a non-hex
        /// character throws ArgumentException from Hex, so no write happens and no completion is
        /// sent to the script.
        /// </summary>
        public void HIDWrite(string hex, int msTimeout)
        {
            bool success = hidDevice.Write(Hex.HexToByteArray(hex), msTimeout);

            // The logged hex is upper-cased, so it matches the form of the read logs.
            Log.InfoFormat("[write{0}] {1}", (success ? "" : ":Failed"), hex.ToUpper());

            // This call must be the last in the function, as the TestBoardManager may close the
            // thread handling this call in JavaScript.
            TestBoardManager.InvokeScript("HIDWrite_Complete", success);
        }

        public void HIDReadSerialNumber()
        {
            byte[] rawData;

            var success = hidDevice.ReadSerialNumber(out rawData);

            string result = null;
            if (success)
            {
                // The raw bytes are decoded as UTF-16 little-endian and NUL characters are
                // removed, so the bytes 41 00 42 00 00 00 give "AB". On failure, result stays null
                // and null is sent to the script.
                result = Encoding.Unicode.GetString(rawData).Replace("\0", "");
            }
            Log.InfoFormat("[SN:{0}] {1}", (success ? "Success": " Failed"), result);

            // This call must be the last in the function, as the TestBoardManager may close the
            // thread handling this call in JavaScript.
            TestBoardManager.InvokeScript("HIDReadSerialNumber_Complete", success, result);
        }
    }
}
