using System;
using System.Diagnostics;
using System.Threading;

namespace MelneVan.ThinClient.Util
{
    class Polling
    {
        public static void PollUntil(Func<bool> test, int msTimeout, int? msPollInterval = null)
        {
            bool success = false;
            Stopwatch timer = new Stopwatch();
            timer.Start();
            while (!success)
            {
                if (test())
                {
                    success = true;
                }
                else if (msTimeout <= timer.ElapsedMilliseconds)
                {
                    success = true;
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
