/*
 * Starts the built node program under Mono as its own process with no coordinator running, waits
 * for its first registration answer in standard output, quits it through standard input, and
 * checks the exit code and the logged lines.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Microsoft.UltraCam.UltraMap.Framework.Node.Tests
{
    public class NodeStartTests
    {
        [Fact]
        public void NodeStartsAsProgramStartsItAndStopsOnQuit()
        {
            var output = new StringBuilder();
            // The path is quoted so a base directory with spaces stays one argument; input and
            // output are redirected so the test can send quit and read the log.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "UMNode.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process node = Process.Start(start))
            {
                // Output lines arrive on another thread, so the builder is locked both here and
                // wherever it is read.
                node.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                node.BeginOutputReadLine();
                Assert.True(Wait.Until(() => { lock (output) return output.ToString().Contains("Node registration answered"); }));
                // Mono's listener threads must be running before the hosts close: a host aborted while one starts crashes Mono
                System.Threading.Thread.Sleep(2000);

                node.StandardInput.WriteLine("quit");
                Assert.True(node.WaitForExit(60000));
                Assert.Equal(0, node.ExitCode);
            }
            string log = output.ToString();
            Assert.Contains("ENVIRONMENT_NODE (coordinator_hostname=<localhost> coordinator_port=<8700> node_port=<8710>", log);
            // No coordinator listens, so registration fails with a communication error, yet the
            // node must still start and stop without an unexpected exception.
            Assert.Contains("Communication error", log);
            Assert.DoesNotContain("Version problem", log);
            Assert.DoesNotContain("Unexpected exception", log);
            Assert.Contains("Worker sub service successfully stopped.", log);
        }
    }
}
