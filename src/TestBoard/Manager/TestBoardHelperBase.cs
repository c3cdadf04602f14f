/*
 * Base for helpers that enumerate and open one family of test boards, reporting through success
 * and failure callbacks instead of return values. Each helper keeps the manager that created it
 * and a logger named after its concrete type.
 */
using log4net;
using System;
using System.Collections.Generic;
using MelneVan.ThinClient.UI;
using System.Runtime.InteropServices;

namespace MelneVan.ThinClient.TestBoard.Manager
{
    [ComVisible(true)]
    public abstract class TestBoardHelperBase : ITestBoardHelper
    {
        public class BoardNotFoundException : Exception
        {
            public BoardNotFoundException()
                : base("Board not found")
            {

            }
        }

        protected ILog Log { get; private set; }
        protected TestBoardManager TestBoardManager { get; private set; }

        public TestBoardHelperBase(TestBoardManager testBoardManager)
        {
            this.TestBoardManager = testBoardManager;
            this.Log = LogManager.GetLogger(GetType());
        }

        /// <summary>
        /// Implementations report the opened board through onSuccess or the error through
        /// onFailure. TestBoardManager's script callbacks fire only when one of them is called.
        /// </summary>
        public abstract void TrySelectBoard(string serialNumber, Action<ITestBoard> onSuccess, Action<Exception> onFailure);
        public abstract void GetAvailableDevices(Action<IEnumerable<TestBoardInfo>> onSuccess, Action<Exception> onFailure);
    }
}
