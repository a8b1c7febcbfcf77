using System;
using System.Threading;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    /// <summary>
    /// Starts the node service and runs it until stdin closes, a line "quit" is read, or the process is told to end.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            var stopRequested = new ManualResetEvent(false);
            var stopped = new ManualResetEvent(false);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                stopRequested.Set();
                stopped.WaitOne(TimeSpan.FromSeconds(60));
            };
            try
            {
                using (var node = new UMNode())
                {
                    if (!node.Initialize())
                        return 1;

                    new Thread(() =>
                    {
                        string line;
                        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { }
                        stopRequested.Set();
                    }) { IsBackground = true }.Start();

                    stopRequested.WaitOne();
                }
                return 0;
            }
            finally
            {
                stopped.Set();
            }
        }
    }
}
