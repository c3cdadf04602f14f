/*
 * Blocks the calling thread until a condition holds or a time limit in milliseconds passes,
 * sleeping between checks when an interval is given.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace MelneVan.ThinClient.Util
{
    class Polling
    {
        /// <summary>
        /// The test runs before the timeout check, so it runs at least once even with msTimeout 0,
        /// and a null interval makes the loop spin without sleeping. With a 100 ms limit and a 10
        /// ms interval it checks about ten times; the caller isn't told which way it ended.
        /// </summary>
        public static void PollUntil(Func<bool> test, int msTimeout, int? msPollInterval = null)
        {
            bool done = false;
            Stopwatch timer = new Stopwatch();
            timer.Start();
            while (!done)
            {
                if (test())
                {
                    done = true;
                }
                else if (msTimeout <= timer.ElapsedMilliseconds)
                {
                    done = true;
                }
                else if (msPollInterval != null)
                {
                    Thread.Sleep((int)msPollInterval);
                }
            }
            timer.Stop();
        }
    }
}
