using System;
using System.Collections.Generic;

namespace MelneVan.ThinClient.TestBoard.Manager
{
    /// <summary>
    /// Helper methods to access/select/use physical test boards
    /// </summary>
    interface ITestBoardHelper
    {
        /// <summary>
        /// Results are delivered through the callbacks, not as return values.
        /// </summary>
        void GetAvailableDevices(Action<IEnumerable<TestBoardInfo>> onSuccess, Action<Exception> onFailure);
        /// <summary>
        /// Succeeds only for a serial number that an earlier enumeration has reported.
        /// </summary>
        void TrySelectBoard(string serialNumber, Action<ITestBoard> onSuccess, Action<Exception> onFailure);
    }
}
