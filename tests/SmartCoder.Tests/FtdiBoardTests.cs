using System.Diagnostics;
using FTD2XX_NET;
using MelneVan.ThinClient.TestBoard;
using Xunit;

namespace MelneVan.ThinClient.Tests
{
    public class FtdiBoardTests
    {
        private const string Ixveren = "FT232R;FTIX0001;Ixveren OMETB 2.1";
        private const string XsqI = "FT4222H;FTXQ0001;FT4222 A;XSQI031200345";
        private const string OtherXsqI = "FT4222H;FTXQ0002;FT4222 A;XSQI010400777";

        [Fact]
        public void GetAvailableDevices_ListsEveryFtdiBoard()
        {
            using (var page = new PageRecorder(Ixveren, XsqI, OtherXsqI))
            {
                // Boards are joined by '|' and fields by ';', with a null error last. The test
                // expects the board string XSQI031200345 to give serial 00345 and version 3.1.2,
                // and the description Ixveren OMETB 2.1 to split into name and version.
                Assert.Equal(new object[] { "FTIX0001;Ixveren OMETB;2.1|00345;XSQ-I;3.1.2|00777;XSQ-I;1.0.4", null },
                    page.Enumerate());
            }
        }

        [Fact]
        public void SelectBoard_MakesTheBoardCurrent()
        {
            using (var page = new PageRecorder(Ixveren, XsqI))
            {
                page.Enumerate();

                // SelectBoard answers "async" at once, and the result comes later as
                // SelectBoardComplete.
                Assert.Equal("async", page.Manager.SelectBoard("00345"));

                Assert.Equal(new object[] { "00345", "XSQ-I", null }, page.Next("SelectBoardComplete"));
                Assert.Equal("00345", page.Manager.Board.SerialNumber);
            }
        }

        [Fact]
        public void IxverenBoard_SendReceive_RepliesAtOnceOrThroughTheCallback()
        {
            using (var page = new PageRecorder(Ixveren))
            {
                page.Enumerate();
                var board = (IxverenTestBoard)page.Select("FTIX0001");
                board.Connect();
                Assert.True(board.Connected);

                Assert.Equal("V?\r", board.SendReceive("V?\r", 3, 1000, true));
                Assert.Null(board.SendReceive("PING", 4, 1000, false));
                Assert.Equal(new object[] { "PING" }, page.Next("sendReceiveComplete"));

                board.Disconnect();
                Assert.False(board.Connected);
            }
        }

        [Fact]
        public void XsqIBoard_WritesAndReadsTheEeprom()
        {
            using (var page = new PageRecorder(XsqI))
            {
                page.Enumerate();
                var board = (XSQ_I)page.Select("00345");
                board.Connect();
                Assert.True(board.Connected);
                board.I2CMaster_Init(100);

                // The text is hex: 40 sets the EEPROM pointer, CA and FE land at 0x40 and 0x41,
                // and all 3 bytes are counted. Writing 40 alone rewinds the pointer for the read.
                Assert.Equal(3, board.I2CMaster_Write(0x57, "40CAFE", true));
                board.I2CMaster_Write(0x57, "40", true);
                Assert.Equal("CAFE", board.I2CMaster_Read(0x57, 2, true));

                // The asynchronous write returns 0 and later reports 2 bytes. 12 replaces CA at
                // 0x40 while FE stays at 0x41, hence 12FE.
                Assert.Equal(0, board.I2CMaster_Write(0x57, "4012", false));
                Assert.Equal(new object[] { (ushort)2, "" }, page.Next("I2CMaster_WriteWorkComplete"));
                board.I2CMaster_Write(0x57, "40", true);
                Assert.Null(board.I2CMaster_Read(0x57, 2, false));
                Assert.Equal(new object[] { "12FE", "" }, page.Next("I2CMaster_ReadWorkComplete"));

                Assert.Equal((byte)FT4222.FT4222_CONTROLLER_STATUS.FT4222_I2CM_IDLE, board.I2CMaster_GetStatus());
                board.I2CMaster_Reset();
                Assert.Equal("", board.GetLastError());
                board.Disconnect();
                Assert.False(board.Connected);
            }
        }

        [Fact]
        public void Sleep_BlocksForTheTimeGiven()
        {
            using (var page = new PageRecorder(Ixveren))
            {
                page.Enumerate();
                var board = page.Select("FTIX0001");
                var watch = Stopwatch.StartNew();

                board.Sleep(300);

                Assert.InRange(watch.ElapsedMilliseconds, 300, 3000);
            }
        }

        [Fact]
        public void SelectBoard_OfASerialNeverEnumerated_Fails()
        {
            using (var page = new PageRecorder(Ixveren))
            {
                page.Manager.SelectBoard("FTIX0001");
                // Before any enumeration even a serial that is in the device list fails, with the
                // error as the third argument.
                Assert.NotNull(page.Next("SelectBoardComplete")[2]);

                page.Enumerate();
                page.Manager.SelectBoard("00999");
                var failed = page.Next("SelectBoardComplete");
                Assert.Equal(new object[] { "00999", null }, new[] { failed[0], failed[1] });
                Assert.Contains("not yet been enumerated", (string)failed[2]);
            }
        }

        [Fact]
        public void XsqIBoard_WhereNothingAnswers_ReadsNullAndNamesTheStatus()
        {
            using (var page = new PageRecorder(XsqI))
            {
                page.Enumerate();
                var board = (XSQ_I)page.Select("00345");
                board.Connect();

                Assert.Null(board.I2CMaster_Read(0x50, 1, true));
                Assert.Equal("FT4222_FAILED_TO_READ_DEVICE", board.GetLastError());
                Assert.Equal(0, board.I2CMaster_Write(0x50, "00", true));
                var status = (FT4222.FT4222_CONTROLLER_STATUS)board.I2CMaster_GetStatus();
                Assert.True(status.HasFlag(FT4222.FT4222_CONTROLLER_STATUS.FT4222_I2CM_ADDRESS_NACK));
                board.I2CMaster_Reset();
                Assert.Equal((byte)FT4222.FT4222_CONTROLLER_STATUS.FT4222_I2CM_IDLE, board.I2CMaster_GetStatus());
            }
        }

        [Fact]
        public void XsqIBoard_MovedToAnotherIndex_IsConnectedAgainBySerial()
        {
            using (var page = new PageRecorder(XsqI, OtherXsqI))
            {
                page.Enumerate();
                var board = (XSQ_I)page.Select("00777");
                PageRecorder.Devices(OtherXsqI, XsqI);

                board.Connect();

                Assert.True(board.Connected);
                board.I2CMaster_Init(100);
                board.I2CMaster_Write(0x57, "08", true);
                // 00777 moved from index 1 to 0 after it was selected. From pointer 0x08 its board
                // string XSQI010400777 holds 00777, ASCII 30 30 37 37 37, so Connect found this
                // board by serial.
                Assert.Equal("3030373737", board.I2CMaster_Read(0x57, 5, true));
            }
        }

        [Fact]
        public void FT4222Exception_KeepsSharedCodes_AndFoldsFt4222OnlyCodesIntoOtherError()
        {
            // Code 3 is shared and keeps its meaning, while FT4222_IS_NOT_I2C_MODE lies above
            // FT_OTHER_ERROR's value and folds into it.
            Assert.Equal(FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED,
                FTDIBase.FT4222Exception.ToFT_STATUS(FT4222.FT4222_STATUS.FT4222_DEVICE_NOT_OPENED));
            Assert.Equal(FTDI.FT_STATUS.FT_OTHER_ERROR,
                FTDIBase.FT4222Exception.ToFT_STATUS(FT4222.FT4222_STATUS.FT4222_IS_NOT_I2C_MODE));
        }
    }
}
