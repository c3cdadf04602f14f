/*
 * Drives one XSQ-I board through an FT4222 USB-to-I2C bridge, opened by its FTDI device index.
 * Construction opens the device, reads a 13-byte ASCII identity string from the I2C EEPROM at
 * address 0x57, takes the serial number and version from it and closes the device again. Later
 * Connect calls check that the device at the stored index still reports that serial, and otherwise
 * look the board up again by serial. I2C reads and writes run on a worker thread and either wait
 * for it or report to script through TestBoardManager.InvokeScript. Every FT4222 call stores its
 * status in lastResult, which callers check right after a call and GetLastError turns into text.
 */
using MelneVan.ThinClient.TestBoard;
using System;
using System.Linq;
using System.Text;
using FTD2XX_NET;
using System.Threading;
using MelneVan.ThinClient.Util;
using MelneVan.ThinClient.TestBoard.Manager;
using System.Runtime.InteropServices;

namespace MelneVan.ThinClient.TestBoard
{
    [ComVisible(true)]
    public class XSQ_I : FTDIBase
    {
        private const uint EEPROM_I2C_KBPS = 100;
        private const ushort EEPROM_I2C_ADDRESS = 0x57;
        /// <summary>
        /// Written as a single zero byte just before the identity read in GetSerialString.
        /// </summary>
        private const string EEPROM_SERIAL_ADDRESS_HEX = "00";
        /// <summary>
        /// Length of the identity string in bytes; the read returns twice as many hex characters.
        /// </summary>
        private const ushort EEPROM_SERIAL_LENGTH = 13;

        private FT4222 ftdi;
        private uint ftdiIndex;

        /// <summary>
        /// I2C speed last set up in the FT4222, so I2CMaster_Init can skip reinitializing at the
        /// same rate. It is 0 while I2C is not set up.
        /// </summary>
        private uint lastI2CSpeed;
        private bool i2cInitialized;
        /// <summary>
        /// Status of the most recent FT4222 call, shared by all methods and by the worker threads.
        /// GetLastError and the thrown exceptions read it.
        /// </summary>
        private FT4222.FT4222_STATUS lastResult;
        public const string BOARD_TYPE = "XSQ-I";
        public override string BoardType
        {
            get
            {
                return BOARD_TYPE;
            }
            // The setter ignores the value, so the board type stays BOARD_TYPE.
            set
            {
                // read-only
            }
        }

        public override string SerialNumber { get; set; }
        public override string Version { get; set; }

        public override bool Connected
        {
            get
            {
                return ftdi.IsOpen;
            }
        }

        public XSQ_I(TestBoardManager testBoardManager, uint ftdiIndex)
            : base(testBoardManager)
        {
            this.ftdiIndex = ftdiIndex;

            ftdi = new FT4222();
            // Does nothing unless the device is both open and set up for I2C.
            Uninitialize();
            // SerialNumber is still null here, so Connect takes the plain open-by-index path
            // without checking identity.
            Connect();
            if (!Connected)
            {
                // lastResult holds the status of the failed OpenByIndex.
                throw new FT4222Exception(lastResult, "Unable to connected to board");
            }
            try
            {
                var serialString = GetSerialString();
                SerialNumber = GetSerialNumberFromSerialString(serialString);
                Version = GetVersionFromSerialString(serialString);
                Log.DebugFormat("Connected to XSQ-I #{0} version {1}", SerialNumber, Version);
                // The device is left closed after identification and is opened again when a caller
                // connects.
                Disconnect();
            }
            catch(Exception)
            {
                // Closes the device on any read or parse failure, so a failed construction does
                // not keep it open, then rethrows to the caller.
                Disconnect();
                throw;
            }
        }

        public override void Connect()
        {
            if (!Connected)
            {
                if (SerialNumber == null)
                {
                    // If the board has a SerialNumber (meaning it has an EEPROM), only connect
                    // if getting the serial number back from the board matches (people could, for
                    // example, move around their FTDIs in the 480E and then plug in a board and we
                    // wouldn't know which one is which
                    lastResult = ftdi.OpenByIndex(ftdiIndex);
                    if (Connected)
                    {
                        Log.DebugFormat("[initial] Success");
                    }
                    else
                    {
                        Log.ErrorFormat("[initial] Failed: {0}", lastResult);
                    }
                }
                else
                {
                    lastResult = ftdi.OpenByIndex(ftdiIndex);
                    // With a known serial, the device at the stored index is opened and its EEPROM
                    // read. A different serial or a read error closes it again.
                    if (lastResult == FT4222.FT4222_STATUS.FT4222_OK)
                    {
                        try
                        {
                            var serialString = GetSerialString();
                            var serialNumber = GetSerialNumberFromSerialString(serialString);
                            if (serialNumber != this.SerialNumber)
                            {
                                Disconnect();
                            }
                        }
                        catch (Exception)
                        {
                            Disconnect();
                        }
                    }

                    // If the stored index no longer leads to this board, the helper is asked to
                    // find this serial. The board is then opened at the index it returns, and that
                    // index replaces ftdiIndex.
                    if(!Connected)
                    {
                        TestBoardManager.FTDITestBoardHelper.GetDeviceBySerialNumber(typeof(XSQ_I), SerialNumber,
                            testBoardInfo => {
                                if (testBoardInfo == null)
                                {
                                    Log.DebugFormat("[reconnect, Serial={0}] Failed", SerialNumber);
                                }
                                else
                                {
                                    lastResult = ftdi.OpenByIndex(testBoardInfo.FTDIIndex);
                                    if (lastResult == FT4222.FT4222_STATUS.FT4222_OK)
                                    {
                                        this.ftdiIndex = testBoardInfo.FTDIIndex;
                                        ftdi.SetSuspendOut(true);
                                        Log.DebugFormat("[reconnect, Serial={0}]", SerialNumber);
                                    }
                                    else
                                    {
                                        Log.DebugFormat("[reconnect, Serial={0}] Failed", SerialNumber);
                                    }
                                }
                            },
                            ex => {
                                Log.DebugFormat("[reconnect, Serial={0}] Failed: {1}", SerialNumber, TestBoardManager.GetExceptionString(ex));
                            });
                    }
                }
            }
            else
            {
                Log.DebugFormat("[reconnect, Serial={0}] Already connected", SerialNumber);
            }
        }

        public override void Disconnect()
        {
            // I2C mode is undone before closing. i2cInitialized is cleared even when the device
            // was not open, so the next I2C use sets the speed again.
            if (ftdi.IsOpen)
            {
                Uninitialize();
                try
                {
                    ftdi.Close();
                    Log.DebugFormat("Success");
                }
                catch (Exception)
                {
                    Log.ErrorFormat("Failed: {0}", lastResult);
                }
            }
            i2cInitialized = false;
        }

        public void I2CMaster_Init(uint kbps)
        {
            lastResult = FT4222.FT4222_STATUS.FT4222_OK;
            // Changing speed first tears down the current I2C setup. For example, Init(100) then
            // Init(400) uninitializes and sets up at 400. A second Init(100) after Init(100)
            // changes nothing and leaves lastResult as FT4222_OK.
            if (i2cInitialized && kbps != lastI2CSpeed)
            {
                // Need to Uninitialize first - switch to new speed
                Uninitialize();
            }
            if (!i2cInitialized)
            {
                lastResult = ftdi.I2CMaster_Init(kbps);
                if (lastResult == FT4222.FT4222_STATUS.FT4222_OK)
                {
                    Log.DebugFormat("[kbps={0}] Success", kbps);
                    i2cInitialized = true;
                    lastI2CSpeed = kbps;
                }
                else
                {
                    Log.ErrorFormat("[kbps={0}] Failed: {1}", kbps, lastResult);
                }
            }
        }

        /// <summary>
        /// The result travels back in slot 3 of the shared argument array. Synchronous calls wait
        /// for the worker and return its hex text, or null on failure. Asynchronous calls return
        /// null at once, and the worker later calls I2CMaster_ReadWorkComplete with the hex and the
        /// GetLastError text.
        /// </summary>
        public string I2CMaster_Read(ushort deviceAddress, ushort bytesToRead, bool synchronous)
        {
            string hex = null;
            Thread workerThread = new Thread(I2CMaster_ReadWork);
            var args = new object[] { deviceAddress, bytesToRead, synchronous, hex };
            workerThread.Start(args);
            if (synchronous)
            {
                workerThread.Join();
                hex = (string)args[3];
            }
            return hex;
        }

        private void I2CMaster_ReadWork(object parameter)
        {
            var args = (object[])parameter;
            var deviceAddress = (ushort)args[0];
            var bytesToRead = (ushort)args[1];
            var synchronous = (bool)args[2];

            string hex = null;
            var byteArray = new byte[bytesToRead];
            ushort bytesRead = 0;
            lastResult = ftdi.I2CMaster_Read(deviceAddress, byteArray, bytesToRead, ref bytesRead);
            if (lastResult == FT4222.FT4222_STATUS.FT4222_OK)
            {
                // The buffer is cut to the bytes actually read, so a short read yields fewer hex
                // characters; GetSerialString checks for that.
                Array.Resize(ref byteArray, bytesRead);
                hex = Hex.ByteArrayToHex(byteArray);
                Log.DebugFormat(" [addr=0x{0:X2}, len=0x{1:X2}] {2}", deviceAddress, bytesToRead, hex);
            }
            else
            {
                Log.ErrorFormat(" [addr=0x{0:X2}, len=0x{1:X2}] {2}", deviceAddress, bytesToRead, lastResult);
            }
            args[3] = hex;
            if (!synchronous)
            {
                TestBoardManager.InvokeScript("I2CMaster_ReadWorkComplete", hex, GetLastError());
            }
        }

        /// <summary>
        /// Same pattern as I2CMaster_Read. Synchronous calls return the count from slot 3, or 0 on
        /// failure. Asynchronous calls return 0 and report through I2CMaster_WriteWorkComplete.
        /// </summary>
        public ushort I2CMaster_Write(ushort deviceAddress, string hex, bool synchronous)
        {
            ushort bytesWritten = 0;
            Thread workerThread = new Thread(I2CMaster_WriteWork);
            var args = new object[] { deviceAddress, hex, synchronous, bytesWritten };
            workerThread.Start(args);
            if (synchronous)
            {
                workerThread.Join();
                bytesWritten = (ushort)args[3];
            }
            return bytesWritten;
        }

        private void I2CMaster_WriteWork(object parameter)
        {
            var args = (object[])parameter;
            var deviceAddress = (ushort)args[0];
            var hex = (string)args[1];
            var synchronous = (bool)args[2];

            byte[] byteArray = Hex.HexToByteArray(hex);
            ushort bytesToWrite = (ushort)byteArray.Length;
            if (bytesToWrite == 0)
            {
                // device address only - otherwise the FT4222 will return an error saying length must be one or more 
                bytesToWrite = 1;
            }
            UInt16 bytesWritten = 0;
            lastResult = ftdi.I2CMaster_Write(deviceAddress, byteArray, bytesToWrite, ref bytesWritten);
            if (lastResult == FT4222.FT4222_STATUS.FT4222_OK)
            {
                Log.DebugFormat("[addr=0x{0:X2})] {1}", deviceAddress, hex);
            }
            else
            {
                Log.ErrorFormat("[addr=0x{0:X2})] {1}: {2}", deviceAddress, hex, lastResult);
                // A failed write reports 0 bytes whatever the driver set, and GetSerialString
                // treats 0 as failure.
                bytesWritten = 0;
            }
            args[3] = bytesWritten;
            if (!synchronous)
            {
                TestBoardManager.InvokeScript("I2CMaster_WriteWorkComplete", bytesWritten, GetLastError());
            }
        }

        public void I2CMaster_Reset()
        {
            lastResult = ftdi.I2CMaster_Reset();
            if (lastResult == FT4222.FT4222_STATUS.FT4222_OK)
            {
                Log.DebugFormat("Success");
            }
            else
            {
                Log.DebugFormat("Failed: {0}", lastResult);
            }
        }

        public byte I2CMaster_GetStatus()
        {
            // status starts as FT4222_I2CM_BUSY, and the byte of whatever it holds after the call
            // is returned even when the call fails. Use GetLastError to tell the two apart.
            FT4222.FT4222_CONTROLLER_STATUS status = FT4222.FT4222_CONTROLLER_STATUS.FT4222_I2CM_BUSY;
            lastResult = ftdi.I2CMaster_GetStatus(ref status);
            if (lastResult == FT4222.FT4222_STATUS.FT4222_OK)
            {
                Log.DebugFormat("{0:X2}: {1}", (byte)status, status);
            }
            else
            {
                Log.ErrorFormat("{0}", lastResult);
            }
            return (byte)status;
        }

        private void Uninitialize()
        {
            if (ftdi.IsOpen && i2cInitialized)
            {
                // This helps when switching between I2C and SPI
                try
                {
                    lastResult = ftdi.UnInitialize();
                    if (lastResult == FT4222.FT4222_STATUS.FT4222_OK)
                    {
                        Log.DebugFormat("Success");
                    }
                    else
                    {
                        Log.ErrorFormat("Failed: {0}", lastResult);
                    }
                    // The flags are reset even when UnInitialize returns an error, so the next
                    // I2CMaster_Init performs a fresh setup. An exception leaves them unchanged.
                    lastI2CSpeed = 0;
                    i2cInitialized = false;
                }
                catch(Exception ex)
                {
                    Log.ErrorFormat("Failed: {0}", ex.Message);
                }
            }
        }

        public string GetLastError()
        {
            // Empty string when the last call succeeded, else the enum name of lastResult.
            string error = "";
            if (lastResult != FT4222.FT4222_STATUS.FT4222_OK)
            {
                error = lastResult.ToString();
            }
            return error;
        }

        /// <summary>
        /// Requires an open device. It sets up I2C at 100 kbps, writes the zero offset, then reads
        /// 13 bytes synchronously and decodes them as ASCII. Any failing step throws with
        /// lastResult in the message.
        /// </summary>
        private string GetSerialString()
        {
            I2CMaster_Init(EEPROM_I2C_KBPS);
            if (lastResult != FT4222.FT4222_STATUS.FT4222_OK)
            {
                throw new FT4222Exception(lastResult, string.Format("Error communicating with board (I2CMaster_Init lastResult={0})", lastResult));
            }
            var bytesWritten = I2CMaster_Write(EEPROM_I2C_ADDRESS, EEPROM_SERIAL_ADDRESS_HEX, true);
            if (bytesWritten == 0)
            {
                throw new FT4222Exception(lastResult, string.Format("Error communicating with board (I2CMaster_Write returned {0}, lastResult={1})", bytesWritten, lastResult));
            }
            var hex = I2CMaster_Read(EEPROM_I2C_ADDRESS, EEPROM_SERIAL_LENGTH, true);
            if (lastResult != FT4222.FT4222_STATUS.FT4222_OK)
            {
                throw new FT4222Exception(lastResult, string.Format("Error communicating with board (I2CMaster_Read lastResult={0})", lastResult));
            }
            // 13 bytes come back as 26 hex characters; anything shorter means a partial read.
            var expectedLength = EEPROM_SERIAL_LENGTH * 2;
            if (hex.Length != expectedLength)
            {
                throw new System.IO.IOException(string.Format("Error communicating with board (I2CMaster_Read incomplete: expected {0} bytes, actual {1} bytes)", EEPROM_SERIAL_LENGTH, hex.Length / 2));
            }
            var byteArray = Util.Hex.HexToByteArray(hex);
            return Encoding.ASCII.GetString(byteArray);
        }

        /// <summary>
        /// Takes characters 8 to 12 of the identity string and keeps leading zeros; for
        /// "XSQI031200345" this gives "00345".
        /// </summary>
        private string GetSerialNumberFromSerialString(string serialString)
        {
            return serialString.Substring(8, 5);
        }

        private string GetVersionFromSerialString(string serialString)
        {
            // Only arguments 2 to 4 are used, namely characters 4–5, 6 and 7. For example,
            // "XSQI031200345" gives "03.1.2", and TrimStart then removes only the zeros at the
            // very front: "3.1.2".
            var version = String.Format("{2}.{3}.{4}",
                serialString.Substring(0, 2), serialString.Substring(2, 2), serialString.Substring(4, 2),
                serialString.Substring(6, 1), serialString.Substring(7, 1), serialString.Substring(8, 5));
            return version.TrimStart('0');
        }
    }
}
