// Sample page script: lists the boards, identifying HID boards as the coder page does, selects the
// first one and closes the window.
log("Thin client " + external.ThinClientInfo.Version);
external.TestBoardManager.HIDTestBoardHelper.HIDSetDeviceFilters("1240;63");
external.TestBoardManager.GetAvailableDevices();

var identifying;
function HIDIdentify(board) {
    identifying = board;
    board.Connect();
    board.HIDReadSerialNumber();
}
function HIDReadSerialNumber_Complete(ok, serial) {
    identifying.SerialNumber = serial;
    identifying.BoardType = "HID Board";
    identifying.Version = "" + identifying.USBVersion;
    identifying.Disconnect();
    external.TestBoardManager.HIDTestBoardHelper.HIDIdentifyComplete();
}
function GetAvailableDevicesComplete(boards, error) {
    external.TestBoardManager.SelectBoard(boards.split("|")[0].split(";")[0]);
}
function SelectBoardComplete(serial, type, error) {
    log("Selected " + serial + " (" + type + ")");
    exit();
}
