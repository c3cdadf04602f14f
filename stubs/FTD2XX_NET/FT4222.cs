// Stand-in for the FT4222H part of FTDI's managed driver wrapper and the chip behind it: an I2C master
// whose bus holds one memory device, an EEPROM at 0x57 that starts with the board string of the device
// list. The first byte written to it sets its address pointer, further bytes are stored from there,
// and reads go on from the pointer. Other addresses do not answer. FT4222-only status codes lie at or
// above FT_OTHER_ERROR's value; the lower ones match FT_STATUS.
using System;
using System.Collections.Generic;
using System.Text;

namespace FTD2XX_NET
{
    public class FT4222 : FTDI
    {
        public enum FT4222_STATUS
        {
            FT4222_OK = 0,
            FT4222_DEVICE_NOT_FOUND = 2,
            FT4222_DEVICE_NOT_OPENED = 3,
            FT4222_DEVICE_NOT_SUPPORTED = 1000,
            FT4222_IS_NOT_I2C_MODE,
            FT4222_FAILED_TO_WRITE_DEVICE,
            FT4222_FAILED_TO_READ_DEVICE
        }

        [Flags]
        public enum FT4222_CONTROLLER_STATUS : byte
        {
            FT4222_I2CM_BUSY = 0x01,
            FT4222_I2CM_ERROR = 0x02,
            FT4222_I2CM_ADDRESS_NACK = 0x04,
            FT4222_I2CM_IDLE = 0x20
        }

        private const ushort EEPROM_ADDRESS = 0x57;

        private class Eeprom
        {
            public byte[] Memory = new byte[256];
            public byte Pointer;
        }

        /// <summary>
        /// EEPROM contents by chip serial, so that what is written stays over a close and a move.
        /// </summary>
        private static readonly Dictionary<string, Eeprom> eeproms = new Dictionary<string, Eeprom>();

        private bool i2cMaster;
        private FT4222_CONTROLLER_STATUS controllerStatus = FT4222_CONTROLLER_STATUS.FT4222_I2CM_IDLE;

        public FT4222_STATUS OpenByIndex(uint index)
        {
            List<string[]> devices = Devices();
            i2cMaster = false;
            if (index >= devices.Count)
            {
                return FT4222_STATUS.FT4222_DEVICE_NOT_FOUND;
            }
            if (devices[(int)index][0] != "FT4222H")
            {
                return FT4222_STATUS.FT4222_DEVICE_NOT_SUPPORTED;
            }
            device = devices[(int)index];
            return FT4222_STATUS.FT4222_OK;
        }

        public FT4222_STATUS SetSuspendOut(bool enable)
        {
            return OpenStatus();
        }

        public FT4222_STATUS I2CMaster_Init(uint kbps)
        {
            i2cMaster = IsOpen;
            return OpenStatus();
        }

        public FT4222_STATUS UnInitialize()
        {
            i2cMaster = false;
            return OpenStatus();
        }

        public FT4222_STATUS I2CMaster_Reset()
        {
            controllerStatus = FT4222_CONTROLLER_STATUS.FT4222_I2CM_IDLE;
            return I2CReady();
        }

        public FT4222_STATUS I2CMaster_GetStatus(ref FT4222_CONTROLLER_STATUS status)
        {
            status = controllerStatus;
            return I2CReady();
        }

        public FT4222_STATUS I2CMaster_Write(ushort deviceAddress, byte[] buffer, ushort bytesToWrite, ref ushort bytesWritten)
        {
            bytesWritten = 0;
            FT4222_STATUS status = Transfer(deviceAddress, FT4222_STATUS.FT4222_FAILED_TO_WRITE_DEVICE);
            if (status == FT4222_STATUS.FT4222_OK)
            {
                Eeprom eeprom = GetEeprom();
                lock (eeprom)
                {
                    for (; bytesWritten < bytesToWrite && bytesWritten < buffer.Length; bytesWritten++)
                    {
                        if (bytesWritten == 0)
                        {
                            eeprom.Pointer = buffer[0];
                        }
                        else
                        {
                            eeprom.Memory[eeprom.Pointer++] = buffer[bytesWritten];
                        }
                    }
                }
            }
            return status;
        }

        public FT4222_STATUS I2CMaster_Read(ushort deviceAddress, byte[] buffer, ushort bytesToRead, ref ushort bytesRead)
        {
            bytesRead = 0;
            FT4222_STATUS status = Transfer(deviceAddress, FT4222_STATUS.FT4222_FAILED_TO_READ_DEVICE);
            if (status == FT4222_STATUS.FT4222_OK)
            {
                Eeprom eeprom = GetEeprom();
                lock (eeprom)
                {
                    for (; bytesRead < bytesToRead && bytesRead < buffer.Length; bytesRead++)
                    {
                        buffer[bytesRead] = eeprom.Memory[eeprom.Pointer++];
                    }
                }
            }
            return status;
        }

        private FT4222_STATUS OpenStatus()
        {
            return IsOpen ? FT4222_STATUS.FT4222_OK : FT4222_STATUS.FT4222_DEVICE_NOT_OPENED;
        }

        private FT4222_STATUS I2CReady()
        {
            if (!IsOpen)
            {
                return OpenStatus();
            }
            return i2cMaster ? FT4222_STATUS.FT4222_OK : FT4222_STATUS.FT4222_IS_NOT_I2C_MODE;
        }

        /// <summary>
        /// Starts a transfer: only the EEPROM's address answers, and the controller status tells
        /// whether it did.
        /// </summary>
        private FT4222_STATUS Transfer(ushort deviceAddress, FT4222_STATUS noAnswer)
        {
            FT4222_STATUS status = I2CReady();
            if (status == FT4222_STATUS.FT4222_OK)
            {
                controllerStatus = FT4222_CONTROLLER_STATUS.FT4222_I2CM_IDLE;
                if (deviceAddress != EEPROM_ADDRESS)
                {
                    controllerStatus |= FT4222_CONTROLLER_STATUS.FT4222_I2CM_ERROR | FT4222_CONTROLLER_STATUS.FT4222_I2CM_ADDRESS_NACK;
                    status = noAnswer;
                }
            }
            return status;
        }

        private Eeprom GetEeprom()
        {
            lock (eeproms)
            {
                Eeprom eeprom;
                if (!eeproms.TryGetValue(device[1], out eeprom))
                {
                    eeprom = new Eeprom();
                    for (int i = 0; i < eeprom.Memory.Length; i++)
                    {
                        eeprom.Memory[i] = 0xFF;
                    }
                    Encoding.ASCII.GetBytes(device[3]).CopyTo(eeprom.Memory, 0);
                    eeproms[device[1]] = eeprom;
                }
                return eeprom;
            }
        }
    }
}
