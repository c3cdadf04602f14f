/*
 * Common base for test boards. It stores serial number and version, gives each board the manager
 * that created it and a logger named after its concrete class, and leaves board type, connection
 * state, Connect and Disconnect to subclasses.
 */
using log4net;
using System;
using System.Runtime.InteropServices;
using MelneVan.ThinClient.TestBoard.Manager;
using MelneVan.ThinClient.Util;

namespace MelneVan.ThinClient.TestBoard
{
    [ComVisible(true)]
    public abstract class TestBoardBase : ITestBoard
    {
        public virtual string SerialNumber { get; set; }
        public virtual string Version { get; set; }

        public abstract string BoardType { get; set; }
        public abstract bool Connected { get; }

        protected ILog Log { get; private set; }
        protected TestBoardManager TestBoardManager { get; private set; }

        public TestBoardBase(TestBoardManager testBoardManager)
        {
            TestBoardManager = testBoardManager;
            Log = LogManager.GetLogger(GetType());
        }

        /// <summary>
        /// Pause exposed to COM callers; the waiting itself is done by SmartSleep.
        /// </summary>
        public void Sleep(int ms)
        {
            SmartSleep.Sleep(ms);
        }

        public abstract void Connect();

        public abstract void Disconnect();
    }
}
