/*
 * Runs a real UMNode in-process and drives it through its net.tcp configuration and report
 * endpoints, checking that each change reaches the running worker. The settings object from the
 * static UmfConfiguration is shared, so the constructor saves the values the tests change and
 * points the working and cache directories at a temp root. Dispose disposes the node, restores
 * those values and the subscription mode, and deletes the root; without this, later tests would
 * see the changes. The private worker fields of UMNode and WorkerSubService are read by
 * reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core.BackEnd.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin;
using Xunit;
using CommunicationState = Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data.CommunicationState;

namespace Microsoft.UltraCam.UltraMap.Framework.Node.Tests
{
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// The node's own endpoints: this machine's host name at the configured node service port.
        /// </summary>
        private static readonly HostInfo NodeHost = new HostInfo(Dns.GetHostName(), UmfConfiguration.NodeSvcPortNumber);
        /// <summary>
        /// A reference to the shared settings, so assignments through it change the configuration
        /// the node reads.
        /// </summary>
        private readonly WorkerSettings m_Settings = UmfConfiguration.UmfSettings.WorkerSettings;
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "umnode-tests", Guid.NewGuid().ToString("N"));
        private readonly string m_Work, m_Cache;
        private readonly int m_CpuSlots, m_GpuSlots;
        private readonly bool m_Ri, m_Gpu;
        private readonly SubscriptionMode m_Mode = UmfConfiguration.SubscriptionMode;
        /// <summary>
        /// Null until StartNode is called; Dispose allows for that with ?.
        /// </summary>
        private UMNode m_Node;

        public ConfigurationTests()
        {
            m_Work = m_Settings.WorkingDirectory;
            m_Cache = m_Settings.ResourceCacheDirectory;
            m_CpuSlots = m_Settings.CpuProcessSlotConfig.Utilizable;
            m_GpuSlots = m_Settings.GpuProcessSlotConfig.Utilizable;
            m_Ri = m_Settings.RiTaskProcessingEnabled;
            m_Gpu = m_Settings.GpuProcessingEnabled;
            // Redirected before any node starts, so the node's work and cache folders fall under
            // m_Root.
            m_Settings.WorkingDirectory = Path.Combine(m_Root, "work");
            m_Settings.ResourceCacheDirectory = Path.Combine(m_Root, "cache");
        }

        public void Dispose()
        {
            m_Node?.Dispose();
            m_Settings.WorkingDirectory = m_Work;
            m_Settings.ResourceCacheDirectory = m_Cache;
            m_Settings.CpuProcessSlotConfig.Utilizable = m_CpuSlots;
            m_Settings.GpuProcessSlotConfig.Utilizable = m_GpuSlots;
            m_Settings.RiTaskProcessingEnabled = m_Ri;
            m_Settings.GpuProcessingEnabled = m_Gpu;
            UmfConfiguration.SubscriptionMode = m_Mode;
            try { Directory.Delete(m_Root, true); }
            catch (Exception) { }
        }

        /// <summary>
        /// Read afresh on each access, so after a worker restart it returns the new instance, which
        /// is what the Same/NotSame checks depend on.
        /// </summary>
        private WorkerSubService Worker
        {
            get { return (WorkerSubService)typeof(UMNode).GetField("m_WorkerSubService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Node); }
        }

        private void StartNode()
        {
            m_Node = new UMNode();
            Assert.True(m_Node.Initialize());
        }

        /// <summary>
        /// Creates the folder with one file whose content is the folder's name.
        /// </summary>
        private string Dir(string name, string file)
        {
            string path = Path.Combine(m_Root, name);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, file), name);
            return path;
        }

        /// <summary>
        /// Serializes a SampleTask with a target folder and a 600-second limit and returns whether
        /// the worker accepted it. runSeconds keeps the task, and so its slot, busy after its
        /// results are written.
        /// </summary>
        private bool StartTask(int taskId, int runSeconds)
        {
            TaskParams task = new Framework.SampleTask.SampleTask
            {
                InputDirectory = Dir("input", "a.txt"),
                ResourceDirectory = Dir("resource", "r.dat"),
                RunSeconds = runSeconds
            }.Serialize();
            task.TargetDir = Path.Combine(m_Root, "target");
            task.MaxExecutionTimeInSec = 600;
            return Worker.StartTask(TestNode.Descriptor(1, taskId), task);
        }

        [Fact]
        public void ConfigurationOverNetTcpSetsSubscriptionAndSlotsOfTheRunningWorker()
        {
            // The coordinator stays open for the whole test, so the node can register; its
            // registration answer is checked at the end.
            using (var coordinator = new TestCoordinator())
            {
                StartNode();
                var factory = new ChannelFactory<IWcfBackEndSvcConfiguration>(ConfigBackEndSvcConfiguration<NetTcpBinding>.GetBinding(),
                    ConfigBackEndSvcConfiguration<NetTcpBinding>.GetEndpointAddress(NodeHost));
                IWcfBackEndSvcConfiguration config = factory.CreateChannel();

                Assert.True(config.SetSubscriptionMode(SubscriptionMode.Never));
                // With subscription mode Never, the worker refuses the task.
                Assert.False(StartTask(1, 0));

                Assert.True(config.SetSubscriptionMode(SubscriptionMode.Always));
                Assert.True(config.SetProcessUtilization(false, false, 1, 0));
                // The third argument is expected to become the usable CPU slot count in the shared
                // settings.
                Assert.Equal(1, m_Settings.CpuProcessSlotConfig.Utilizable);
                Assert.True(StartTask(2, 30));
                // Task 2 fills the single CPU slot for 30 seconds, so task 3 is refused.
                Assert.False(StartTask(3, 0));
                factory.Close();

                // GetWorkerInfo in-process: Mono has no pipe client. TraceLevel Info is the coordinator's registration answer (the default is Off).
                Assert.True(Wait.Until(() => m_Node.GetWorkerInfo().CommState == CommunicationState.Opened));
                WorkerWinSvcInfo info = m_Node.GetWorkerInfo();
                Assert.Equal(TraceLevel.Info, info.NodeRegistrationInfo.TraceLevel);
                // Task 2 is still running, so the worker reports that it is working.
                Assert.True(info.IsWorking);
            }
        }

        [Fact]
        public void WorkingDirectoryChangeRestartsTheWorkerOnlyOnANewValue()
        {
            StartNode();
            WorkerSubService worker = Worker;
            // Setting the current directory returns true and setting null returns false; in
            // neither case is the worker replaced.
            Assert.True(m_Node.SetWorkingDirectory(m_Settings.WorkingDirectory));
            Assert.False(m_Node.SetWorkingDirectory(null));
            Assert.Same(worker, Worker);
            Assert.Equal(Path.Combine(m_Root, "work"), m_Settings.WorkingDirectory);

            string work = Path.Combine(m_Root, "work2");
            // A new directory replaces the worker, and the new worker holds the new path.
            Assert.True(m_Node.SetWorkingDirectory(work));
            Assert.NotSame(worker, Worker);
            Assert.Equal(work, typeof(WorkerSubService).GetField("m_WorkingDirectory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Worker));
        }

        [Fact]
        public void NodeReportOverNetTcpWritesTheNodeLog()
        {
            StartNode();
            var factory = new ChannelFactory<IWcfBackEndReport>(ConfigNodeBackEndReport<NetTcpBinding>.GetBinding(),
                ConfigNodeBackEndReport<NetTcpBinding>.GetEndpointAddress(NodeHost));
            string folder = factory.CreateChannel().CreateReport(m_Root);

            // The report folder is created directly inside the given root, with a name that starts
            // with _nodereport_.
            Assert.Equal(m_Root, Path.GetDirectoryName(folder));
            Assert.StartsWith("_nodereport_", Path.GetFileName(folder));
            Assert.Contains("ENVIRONMENT_NODE (coordinator_hostname=<localhost>", File.ReadAllText(Path.Combine(folder, "node_report.log")));

            // A disposed node must free the report port, or the next node cannot open its report host.
            m_Node.Dispose();
            Assert.ThrowsAny<Exception>(() => factory.CreateChannel().CreateReport(m_Root));
            // Abort rather than Close, because closing a factory after a failed call can throw.
            factory.Abort();
        }
    }
}
