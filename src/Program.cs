/*
 * Starts the proxy after a twenty-second pause, then blocks the main thread forever on an event
 * that is never set.
 */
using System.Threading;

namespace GProxy
{

    class Program
    {
        static void Main(string[] args)
        {
            Client gProxy = new();

            Thread.Sleep(20000);

            gProxy.StartWebServer();

            var done = new ManualResetEvent(false);
            done.WaitOne();
        }
    }
}
