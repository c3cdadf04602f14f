// Stand-in for FTDI's managed D2XX driver wrapper and the FT232R chips behind it: devices come from the
// device list (StubDevices.DeviceList), and an opened FT232R is a serial loopback, so what is written
// can be read back.
using System.Collections.Generic;
using System.Text;
using StubDevices;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED = 3,
            FT_OTHER_ERROR = 17
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_232R,
            FT_DEVICE_4222H_0
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public string SerialNumber;
            public string Description;
        }

        /// <summary>
        /// The device list line of the open device, null while closed.
        /// </summary>
        protected string[] device;
        private readonly StringBuilder received = new StringBuilder();

        public bool IsOpen
        {
            get { return device != null; }
        }

        protected static List<string[]> Devices()
        {
            return DeviceList.Read("FT232R", "FT4222H");
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Devices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<string[]> devices = Devices();
            for (int i = 0; i < devicelist.Length && i < devices.Count; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    Type = devices[i][0] == "FT232R" ? FT_DEVICE.FT_DEVICE_232R : FT_DEVICE.FT_DEVICE_4222H_0,
                    SerialNumber = devices[i][1],
                    Description = devices[i][2]
                };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            device = Devices().Find(d => d[1] == serialnumber);
            received.Clear();
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            FT_STATUS status = Opened();
            device = null;
            return status;
        }

        /// <summary>
        /// This method and the two below ignore their arguments, whereas the real wrapper sets the
        /// baud rate, data characteristics and timeouts on the chip. So in this stub Read never
        /// waits and returns at once with at most what is queued.
        /// </summary>
        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return Opened();
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return Opened();
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return Opened();
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (IsOpen)
            {
                lock (received)
                {
                    received.Append(dataBuffer, 0, numBytesToWrite);
                }
                numBytesWritten = (uint)numBytesToWrite;
            }
            return Opened();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            RxQueue = (uint)received.Length;
            return Opened();
        }

        public FT_STATUS Read(ref string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            lock (received)
            {
                numBytesRead = IsOpen ? System.Math.Min(numBytesToRead, (uint)received.Length) : 0;
                dataBuffer = received.ToString(0, (int)numBytesRead);
                received.Remove(0, (int)numBytesRead);
            }
            return Opened();
        }

        private FT_STATUS Opened()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }
    }
}
