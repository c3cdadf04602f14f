/*
 * Object handed to the browser's script as its entry point. It creates one TestBoardManager for
 * the browser right away, builds ThinClientInfo only when script first reads that property, and
 * reuses both afterwards.
 */
using System;
using System.Runtime.InteropServices;
using MelneVan.ThinClient.TestBoard.Manager;

namespace MelneVan.ThinClient.UI
{
    [ComVisible(true)]
    public class JavaScriptInterop
    {
        private TestBoardManager testBoardManager;
        private Lazy<ThinClientInfo> thinClientInfo;

        public JavaScriptInterop(Browser browser)
        {
            this.testBoardManager = new TestBoardManager(browser);
            this.thinClientInfo = new Lazy<ThinClientInfo>(() => new ThinClientInfo(browser));
        }

        public ThinClientInfo ThinClientInfo
        {
            get
            {
                return thinClientInfo.Value;
            }
        }

        public TestBoardManager TestBoardManager
        {
            get
            {
                return testBoardManager;
            }
        }
    }
}
