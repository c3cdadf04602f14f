/*
 * Drives the HID boards: HIDSetDeviceFilters takes vendor;product pairs, and matching HID boards
 * are sent to the page as HIDIdentify. GetAvailableDevicesComplete follows once
 * PageRecorder.Identify has named the board and called HIDIdentifyComplete. The Hid line holds
 * path, vendor 1240, product 63, version 256 and serial HB000017.
 */
using System;
using MelneVan.ThinClient.TestBoard;
using Xunit;

namespace MelneVan.ThinClient.Tests
{
    public class HidBoardTests
    {
        private const string Ixveren = "FT232R;FTIX0001;Ixveren OMETB 2.1";
        private const string Hid = "HID;/dev/hidraw0;1240;63;256;HB000017";

        [Fact]
        public void GetAvailableDevices_ListsTheHidBoardsThatThePageIdentified()
        {
            using (var page = new PageRecorder(Ixveren, Hid))
            {
                page.Manager.HIDTestBoardHelper.HIDSetDeviceFilters("1240;63");
                page.Manager.GetAvailableDevices();
                page.Identify();
                var expected = new object[] { "FTIX0001;Ixveren OMETB;2.1|HB000017;HID Board;256", null };
                // Version 256 matches the HID line's version field, which Identify takes through
                // USBVersion.
                Assert.Equal(expected, page.Next("GetAvailableDevicesComplete"));

                // This time no HIDIdentify comes before the completion, so a board identified once
                // is not sent to the page again.
                page.Manager.GetAvailableDevices();

                Assert.Equal(expected, page.Next("GetAvailableDevicesComplete"));

                // A board that the page cannot identify is left out of the list.
                PageRecorder.Devices(Ixveren, Hid, "HID;/dev/hidraw1;1240;63;257;HB000018");
                page.Manager.GetAvailableDevices();
                // Only one HIDIdentify comes, and it is completed without setting a serial number
                // or type.
                page.Next("HIDIdentify");
                page.Manager.HIDTestBoardHelper.HIDIdentifyComplete();
                Assert.Equal(expected, page.Next("GetAvailableDevicesComplete"));
            }
        }

        [Fact]
        public void HidBoard_WritesAReport_ReadsItBack_AndReadsItsSerialNumber()
        {
            using (var page = new PageRecorder(Hid))
            {
                page.Manager.HIDTestBoardHelper.HIDSetDeviceFilters("1240;63");
                page.Enumerate();
                page.Manager.SelectBoard("HB000017");
                Assert.Equal(new object[] { "HB000017", "HID Board", null }, page.Next("SelectBoardComplete"));
                var board = (HIDBoard)page.Manager.Board;

                board.Connect();
                Assert.True(board.Connected);
                board.HIDWrite("00a1b2", 100);
                Assert.Equal(new object[] { true }, page.Next("HIDWrite_Complete"));
                board.HIDRead(100);
                Assert.Equal(new object[] { "Success", "00A1B2" }, page.Next("HIDRead_Complete"));
                board.HIDReadSerialNumber();
                Assert.Equal(new object[] { true, "HB000017" }, page.Next("HIDReadSerialNumber_Complete"));
                board.Disconnect();
                Assert.False(board.Connected);
            }
        }

        [Fact]
        public void HidBoard_BackUnderAnotherPath_IsSelectedAgain_AndAGoneBoardFails()
        {
            const string Another = "HID;/dev/hidraw1;1240;63;257;HB000018";
            using (var page = new PageRecorder(Ixveren, Another, Hid))
            {
                page.Manager.HIDTestBoardHelper.HIDSetDeviceFilters("1240;63");
                page.Enumerate();
                page.Select("HB000017");
                // Selecting FTIX0001 leaves HB000017 known but not current.
                page.Select("FTIX0001");
                PageRecorder.Devices(Ixveren, Another, Hid.Replace("hidraw0", "hidraw3"));

                // The board came back under /dev/hidraw3. Selecting it again sends it through
                // HIDIdentify, and the board takes the new path.
                page.Manager.SelectBoard("HB000017");
                page.Identify();

                Assert.Equal(new object[] { "HB000017", "HID Board", null }, page.Next("SelectBoardComplete"));
                Assert.Equal("/dev/hidraw3", ((HIDBoard)page.Manager.Board).DevicePath);

                page.Select("FTIX0001");
                PageRecorder.Devices(Ixveren);
                page.Manager.SelectBoard("HB000017");
                // With its line gone the board cannot be found, and the error names
                // BoardNotFoundException.
                Assert.Contains("BoardNotFoundException", (string)page.Next("SelectBoardComplete")[2]);
            }
        }

        [Fact]
        public void HIDSetDeviceFilters_SkipsMalformedEntries_AndNullClearsThem()
        {
            using (var page = new PageRecorder(Ixveren, Hid))
            {
                // Entries are split at '|'. Despite the malformed ones, the HID board is still
                // sent for identification and listed.
                page.Manager.HIDTestBoardHelper.HIDSetDeviceFilters("1240|x;63||1240;63;7");
                page.Manager.GetAvailableDevices();
                page.Identify();
                Assert.Equal("FTIX0001;Ixveren OMETB;2.1|HB000017;HID Board;256", page.Next("GetAvailableDevicesComplete")[0]);

                page.Manager.HIDTestBoardHelper.HIDSetDeviceFilters(null);
                // With the filters cleared no HID board is offered: no HIDIdentify comes, the list
                // holds only the FT232R board, and NoMoreCalls shows that nothing else reached the
                // page.
                page.Manager.GetAvailableDevices();

                Assert.Equal("FTIX0001;Ixveren OMETB;2.1", page.Next("GetAvailableDevicesComplete")[0]);
                page.NoMoreCalls();
            }
        }

        [Fact]
        public void GetAvailableDevices_WhenACallIntoThePageFails_EndsWithTheError()
        {
            using (var page = new PageRecorder(Hid))
            {
                // The recorder throws in HIDIdentify, and the enumeration still ends, with a null
                // list and an error.
                page.FailingCall = "HIDIdentify";
                page.Manager.HIDTestBoardHelper.HIDSetDeviceFilters("1240;63");

                page.Manager.GetAvailableDevices();

                var failed = page.Next("GetAvailableDevicesComplete");
                Assert.Null(failed[0]);
                Assert.NotNull(failed[1]);
            }
        }

        [Fact]
        public void HIDWrite_OfAnOddLengthOrNonHexText_Throws()
        {
            using (var page = new PageRecorder(Hid))
            {
                page.Manager.HIDTestBoardHelper.HIDSetDeviceFilters("1240;63");
                page.Enumerate();
                var board = (HIDBoard)page.Select("HB000017");
                board.Connect();

                // Odd length, a non-hex digit and characters outside ASCII are each rejected.
                Assert.Throws<ArgumentException>(() => board.HIDWrite("A1B", 100));
                Assert.Throws<ArgumentException>(() => board.HIDWrite("G1", 100));
                Assert.Throws<ArgumentException>(() => board.HIDWrite("\u0100\u0101", 100));
            }
        }
    }
}
