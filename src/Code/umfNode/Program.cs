using System;
using System.Threading;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    /// <summary>
    /// Starts the node service and runs it until stdin closes, a line "quit" is read, or SIGTERM arrives.
    /// </summary>
    internal static class Program
    {
        private const string MONO_POSIX = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

        private static int Main()
        {
            using (var node = new UMNode())
            {
                if (!node.Initialize())
                    return 1;

                var stopRequested = new ManualResetEvent(false);
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { }
                    stopRequested.Set();
                }) { IsBackground = true }.Start();

                // Mono raises no ProcessExit on SIGTERM: wait for it on Mono's UnixSignal, where Mono.Posix is installed.
                Type signal = Type.GetType("Mono.Unix.UnixSignal" + MONO_POSIX);
                if (signal != null)
                {
                    var sigterm = (WaitHandle)Activator.CreateInstance(signal, Enum.Parse(Type.GetType("Mono.Unix.Native.Signum" + MONO_POSIX), "SIGTERM"));
                    new Thread(() =>
                    {
                        sigterm.WaitOne();
                        stopRequested.Set();
                    }) { IsBackground = true }.Start();
                }

                stopRequested.WaitOne();
            }
            return 0;
        }
    }
}
