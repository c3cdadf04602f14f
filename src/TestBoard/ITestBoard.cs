using System;
using System.Linq;

namespace MelneVan.ThinClient.TestBoard
{
    /// <summary>
    /// Base test board functionality
    /// 
    /// Each hardware configuration should provide a class which derives from this
    /// interface. New methods defined should remain generic and not dependent upon
    /// hardware specific code.
    /// </summary>
    public interface ITestBoard
    {
        /// <summary>
        /// Used as the key for selecting a board again.
        /// </summary>
        string SerialNumber { get;  }
        string BoardType { get; }
        string Version { get; }

        bool Connected { get;  }

        void Connect();
        void Disconnect();

        /// <summary>
        /// Blocks the calling thread for the given number of milliseconds.
        /// </summary>
        void Sleep(int ms);
    }
}
