using System.Linq;
using System.Threading;

namespace MelneVan.ThinClient.Util
{
    /// <summary>
    /// Sleep in all versions of Flash seem to break when called from different threads.
    /// Reverting to threading it here.
    /// </summary>
    internal class SmartSleep
    {
        /// <summary>
        /// Blocks the caller for ms milliseconds while the wait itself runs on a new background
        /// thread.
        /// </summary>
        public static void Sleep(int ms)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(sleepWork));
            thread.IsBackground = true;
            thread.Start(ms);
            thread.Join();
        }
        private static void sleepWork(object ms)
        {
            Thread.Sleep((int)ms);
        }
    }
}
