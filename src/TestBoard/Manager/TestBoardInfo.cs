/*
 * Board details from a scan: serial number, type name and version.
 */
using System;

namespace MelneVan.ThinClient.TestBoard.Manager
{
    public class TestBoardInfo
    {
        public string SerialNumber;
        public string BoardType;
        public string Version;
    }
}
