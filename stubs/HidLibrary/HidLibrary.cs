// Stand-in for the HidLibrary package and the USB HID devices behind it: devices come from the device
// list (StubDevices.DeviceList), a written report can be read back, and a device whose line left the
// list is no longer connected.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using StubDevices;

namespace HidLibrary
{
    public enum DeviceMode
    {
        NonOverlapped,
        Overlapped
    }

    public class HidDeviceAttributes
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public int Version { get; set; }
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success,
            WaitTimedOut,
            NotConnected
        }

        public byte[] Data { get; set; }
        public ReadStatus Status { get; set; }
    }

    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId)
        {
            return Devices().Where(d => d.Attributes.VendorId == vendorId && d.Attributes.ProductId == productId);
        }

        public static HidDevice GetDevice(string devicePath)
        {
            return Devices().FirstOrDefault(d => d.DevicePath == devicePath);
        }

        private static IEnumerable<HidDevice> Devices()
        {
            return DeviceList.Read("HID").Select(fields => new HidDevice(fields)).ToList();
        }
    }

    public class HidDevice
    {
        private const int SERIAL_NUMBER_BYTES = 254;

        private readonly string serialNumber;
        private readonly BlockingCollection<byte[]> reports = new BlockingCollection<byte[]>();

        internal HidDevice(string[] fields)
        {
            DevicePath = fields[1];
            Attributes = new HidDeviceAttributes
            {
                VendorId = int.Parse(fields[2]),
                ProductId = int.Parse(fields[3]),
                Version = int.Parse(fields[4])
            };
            serialNumber = fields[5];
        }

        public string DevicePath { get; private set; }
        public HidDeviceAttributes Attributes { get; private set; }
        public bool IsOpen { get; private set; }

        public bool IsConnected
        {
            get { return DeviceList.Read("HID").Exists(fields => fields[1] == DevicePath); }
        }

        /// <summary>
        /// Both modes are ignored here, whereas HidLibrary opens its handles overlapped or not as
        /// they say. Opening only marks the device open if its line is still in the list.
        /// </summary>
        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode)
        {
            IsOpen = IsConnected;
        }

        public void CloseDevice()
        {
            IsOpen = false;
        }

        public bool Write(byte[] data, int timeout)
        {
            bool written = IsOpen && IsConnected;
            if (written)
            {
                reports.Add(data);
            }
            return written;
        }

        public HidDeviceData Read(int timeout)
        {
            byte[] data = new byte[0];
            HidDeviceData.ReadStatus status = HidDeviceData.ReadStatus.NotConnected;
            if (IsOpen && IsConnected)
            {
                status = reports.TryTake(out data, timeout) ? HidDeviceData.ReadStatus.Success : HidDeviceData.ReadStatus.WaitTimedOut;
            }
            return new HidDeviceData { Data = data ?? new byte[0], Status = status };
        }

        public bool ReadSerialNumber(out byte[] data)
        {
            data = new byte[SERIAL_NUMBER_BYTES];
            Encoding.Unicode.GetBytes(serialNumber).CopyTo(data, 0);
            return IsConnected;
        }
    }
}
